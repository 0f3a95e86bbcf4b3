// Stand-in for the Windows Runtime's Windows.ApplicationModel.AppService: both ends of a
// connection live in this process, and the providing app is registered in Providers, as its
// package manifest declares it on Windows.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
	public enum AppServiceConnectionStatus { Success, AppUnavailable }

	public enum AppServiceResponseStatus { Success, Failure }

	public sealed class AppServiceClosedEventArgs
	{
	}

	public sealed class AppServiceResponse
	{
		public ValueSet Message { get; internal set; }

		public AppServiceResponseStatus Status { get; internal set; }
	}

	public sealed class AppServiceRequest
	{
		internal readonly TaskCompletionSource<ValueSet> Response = new TaskCompletionSource<ValueSet>();

		public ValueSet Message { get; internal set; }

		public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message) =>
			Task.FromResult(Response.TrySetResult(message) ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure).AsAsyncOperation();
	}

	public sealed class AppServiceRequestReceivedEventArgs
	{
		public AppServiceRequest Request { get; internal set; }
	}

	public sealed class AppServiceConnection : IDisposable
	{
		/// <summary>Stand-in only: what the providing app does with each new connection, by app service name.</summary>
		public static readonly ConcurrentDictionary<string, Action<AppServiceConnection>> Providers = new ConcurrentDictionary<string, Action<AppServiceConnection>>();
		private AppServiceConnection _other;

		public string AppServiceName { get; set; }

		public string PackageFamilyName { get; set; }

		public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

		public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

		public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
		{
			var status = AppServiceConnectionStatus.AppUnavailable;
			if (Providers.TryGetValue(AppServiceName, out var provider))
			{
				_other = new AppServiceConnection { AppServiceName = AppServiceName, PackageFamilyName = PackageFamilyName, _other = this };
				provider(_other);
				status = AppServiceConnectionStatus.Success;
			}

			return Task.FromResult(status).AsAsyncOperation();
		}

		/// <summary>Raises RequestReceived on the other end and completes with its response, empty when it sends none.</summary>
		public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
		{
			var other = _other;
			return Task.Run(() =>
			{
				if (other == null)
				{
					return new AppServiceResponse { Status = AppServiceResponseStatus.Failure };
				}

				var request = new AppServiceRequest { Message = message };
				other.RequestReceived?.Invoke(other, new AppServiceRequestReceivedEventArgs { Request = request });
				request.Response.TrySetResult(new ValueSet());
				return new AppServiceResponse { Message = request.Response.Task.Result };
			}).AsAsyncOperation();
		}

		public void Dispose()
		{
			var other = _other;
			_other = null;
			if (other?._other == this)
			{
				other._other = null;
				other.ServiceClosed?.Invoke(other, new AppServiceClosedEventArgs());
			}
		}
	}
}
