/*
 * Runs work in the background without awaiting it while still observing its failures. The
 * continuation options let the continuation fire only when the task faults. It then either
 * swallows the exception or passes the base exception to a handler supplied by the caller.
 */
using System;
using System.Threading.Tasks;

namespace TelmeLix.Helpers
{
	public static class Tasks
	{
		private static readonly Action<Task> DefaultErrorContinuation = t =>
		{
			try
			{
				// Wait rethrows the fault, and catching it marks the exception as observed.
				t.Wait();
			}
			catch
			{
			}
		};

		public static void Run(Action action, Action<Exception> handler = null)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			Task.Run(action).ToBackground(handler);
		}

		public static void ToBackground(this Task task, Action<Exception> handler = null)
		{
			if (task == null)
			{
				throw new ArgumentNullException(nameof(task));
			}

			if (handler == null)
			{
				task.ContinueWith(DefaultErrorContinuation, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
			}
			else
			{
				task.ContinueWith(t =>
				{
					handler(t.Exception.GetBaseException());
				}, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
			}
		}
	}
}
