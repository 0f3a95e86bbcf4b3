/*
 * Shares one app service connection among the background process's modules.
 * AppServiceConnectionHelper keeps every request and close handler it is given and attaches the
 * request handlers to each connection it opens. On a close it opens a new connection, then calls
 * the close handlers with the new status. OpenAsync must run before AddRequestHandler or
 * RemoveRequestHandler, which use AppServiceConnection directly. BaseEntry receives the helper as
 * initObj and copies its status and keys once; its lifecycle hooks only log unless overridden.
 */
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.BackgroundBasic
{
	/// <summary>
	/// A module that answers the desktop app's requests and follows the state of the connection.
	/// </summary>
	public interface IBackgroundAppService
	{
		/// <summary>
		/// Has the handler type that AppServiceConnectionHelper.AddRequestHandler takes, so an
		/// implementation can pass this method as a method group.
		/// </summary>
		void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args);

		/// <summary>
		/// Has the type AddCloseConnectionHandler takes; it receives the status of the connection
		/// that ServiceClosed reopened.
		/// </summary>
		void ConnectionCloseHandler(AppServiceConnectionStatus status);
	}

	/// <summary>
	/// Base of the modules that the background process loads; initObj is its shared
	/// AppServiceConnectionHelper.
	/// </summary>
	public abstract class BaseEntry
	{
		protected AppServiceConnectionHelper _connection;
		/// <summary>
		/// A copy taken at construction; it does not follow later reconnects, which update only
		/// _connection.ConnectionStatus.
		/// </summary>
		protected AppServiceConnectionStatus _connectionStatus;
		protected string _publicKey;
		protected string _privateKey;

		protected BaseEntry(object initObj)
		{
			// An initObj that is not an AppServiceConnectionHelper throws InvalidCastException
			// here; null passes the cast and fails on the next line.
			_connection = (AppServiceConnectionHelper)initObj;
			_connectionStatus = _connection.ConnectionStatus;
			_publicKey = _connection.PublicKey;
			_privateKey = _connection.PrivateKey;
		}

		public virtual void Terminated() => BgLoggingHelper.Log(nameof(Terminated), LoggingLevel.Information);

		public virtual void UserLogon() => BgLoggingHelper.Log(nameof(UserLogon), LoggingLevel.Information);

		public virtual void UserUnlock() => BgLoggingHelper.Log(nameof(UserUnlock), LoggingLevel.Information);

		public virtual void PowerResume() => BgLoggingHelper.Log(nameof(PowerResume), LoggingLevel.Information);

		public virtual void UserLogout() => BgLoggingHelper.Log(nameof(UserLogout), LoggingLevel.Information);

		public virtual void UserLock() => BgLoggingHelper.Log(nameof(UserLock), LoggingLevel.Information);

		public virtual void PowerSuspend() => BgLoggingHelper.Log(nameof(PowerSuspend), LoggingLevel.Information);

		public virtual void NetworkChanged() => BgLoggingHelper.Log(nameof(NetworkChanged), LoggingLevel.Information);
	}

	/// <summary>
	/// The one connection of the background process to the desktop app, shared by its modules:
	/// messages to the desktop app are encrypted with its PublicKey, those from it are read with
	/// PrivateKey.
	/// </summary>
	public class AppServiceConnectionHelper
	{
		private readonly string _appServiceName;
		private readonly string _packageFamilyName;
		/// <summary>
		/// Every added handler stays here so that each new connection from OpenAsync gets all of
		/// them again.
		/// </summary>
		private readonly List<TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs>> _requestHandlers = new List<TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs>>();
		private readonly List<Action<AppServiceConnectionStatus>> _closeHandlers = new List<Action<AppServiceConnectionStatus>>();

		public AppServiceConnectionHelper(string appServiceName, string packageFamilyName, string publicKey, string privateKey)
		{
			_appServiceName = appServiceName;
			_packageFamilyName = packageFamilyName;
			PublicKey = publicKey;
			PrivateKey = privateKey;
		}

		public string PublicKey { get; }

		public string PrivateKey { get; }

		public AppServiceConnection AppServiceConnection { get; private set; }

		public AppServiceConnectionStatus ConnectionStatus { get; private set; }

		public async Task OpenAsync()
		{
			var connection = new AppServiceConnection { AppServiceName = _appServiceName, PackageFamilyName = _packageFamilyName };
			// Attaching the list and publishing the new connection under AddRequestHandler's lock
			// means a handler added meanwhile lands either in the list copied here or on the new
			// connection, never on both or neither.
			lock (_requestHandlers)
			{
				_requestHandlers.ForEach(handler => connection.RequestReceived += handler);
				AppServiceConnection = connection;
			}

			connection.ServiceClosed += ServiceClosed;
			// AppServiceConnection already names the new connection while this await runs;
			// ConnectionStatus changes only when the open completes.
			ConnectionStatus = await connection.OpenAsync();
		}

		public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
		{
			lock (_requestHandlers)
			{
				_requestHandlers.Add(handler);
				AppServiceConnection.RequestReceived += handler;
			}
		}

		public void RemoveRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
		{
			lock (_requestHandlers)
			{
				_requestHandlers.Remove(handler);
				AppServiceConnection.RequestReceived -= handler;
			}
		}

		public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler)
		{
			lock (_closeHandlers)
			{
				_closeHandlers.Add(handler);
			}
		}

		public void RemoveCloseConnectionHandler(Action<AppServiceConnectionStatus> handler)
		{
			lock (_closeHandlers)
			{
				_closeHandlers.Remove(handler);
			}
		}

		/// <summary>Opens a new connection once, then tells each close handler its status.</summary>
		private async void ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
		{
			BgLoggingHelper.Log("app service connection closed", LoggingLevel.Information);
			await OpenAsync();
			List<Action<AppServiceConnectionStatus>> handlers;
			lock (_closeHandlers)
			{
				// Copied under the lock so the handlers run without holding it and may add or
				// remove close handlers without changing the list being walked.
				handlers = new List<Action<AppServiceConnectionStatus>>(_closeHandlers);
			}

			handlers.ForEach(handler => handler(ConnectionStatus));
		}
	}
}
