// Stand-in for the Windows Runtime's Windows.Foundation (async operations, typed events), its
// ValueSet, and the .NET extensions that await an async operation; Mono has none of them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

	public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

	public enum AsyncStatus { Started, Completed, Canceled, Error }

	public interface IAsyncOperation<TResult>
	{
		AsyncOperationCompletedHandler<TResult> Completed { get; set; }

		TResult GetResults();
	}

	internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
	{
		internal readonly Task<TResult> Task;
		private AsyncOperationCompletedHandler<TResult> _completed;

		internal TaskOperation(Task<TResult> task)
		{
			Task = task;
		}

		/// <summary>Set after completion, the handler is called at once.</summary>
		public AsyncOperationCompletedHandler<TResult> Completed
		{
			get => _completed;
			set
			{
				_completed = value;
				Task.ContinueWith(
					t => value?.Invoke(this, t.IsFaulted ? AsyncStatus.Error : t.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed),
					TaskContinuationOptions.ExecuteSynchronously);
			}
		}

		/// <summary>
		/// Here GetResults blocks until the task ends; the Windows Runtime throws when it is called
		/// before the operation completes.
		/// </summary>
		public TResult GetResults() => Task.Result;
	}
}

namespace Windows.Foundation.Collections
{
	public sealed class ValueSet : Dictionary<string, object>
	{
	}
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		/// <summary>
		/// Only operations from AsAsyncOperation convert here; the .NET extension accepts any
		/// IAsyncOperation.
		/// </summary>
		public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((TaskOperation<TResult>)source).Task;

		public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

		internal static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskOperation<TResult>(source);
	}
}
