#region

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion


namespace Xamarin.InsightsCore
{
	internal static class Utilities
	{

		public static int GetUnixTimestamp ()
		{
			// Truncated to whole seconds as an int, which overflows in 2038.
			return (int)(DateTime.UtcNow.Subtract (new DateTime (1970, 01, 01))).TotalSeconds;
		}

		public static int GetUnixTimestamp(DateTime forTime)
        {
            return (int)(forTime.ToUniversalTime().Subtract(new DateTime(1970, 01, 01))).TotalSeconds;
        }

		public static long GetMillisecondsSinceEpoch ()
		{
			return (long)(DateTime.UtcNow.Subtract (new DateTime (1970, 01, 01))).TotalMilliseconds;
		}
		
		/// <summary>
		/// Holds timers until they fire so the garbage collector cannot reclaim them early.
		/// </summary>
		private static readonly HashSet<object> TimersHashSet = new HashSet<object>();
		
		//System.Timers.Timer cannot be used on Xamarin iOS
		//System.Threading.Timer instead, which is actually portable does not save a reference so it gets GC'ed and never runs
		//Workaround is to manually save a reference
		public static Task Delay(int milliseconds)
		{
			var tcs = new TaskCompletionSource<object>();
			System.Threading.Timer timer = null;
			timer = new System.Threading.Timer(obj => 
			                                   {
			    tcs.SetResult(null);
			    // The HashSet is not thread-safe, and callbacks remove entries on pool threads
			    // while other callers add them.
			    TimersHashSet.Remove(timer);
			}, null, milliseconds, Timeout.Infinite);
			TimersHashSet.Add(timer);
			return tcs.Task;
		}
		
		/// <summary>
		/// Cancellation completes the task as cancelled; the timer is kept alive by the set until it fires.
		/// </summary>
		public static Task Delay(int milliseconds, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<object>();
			System.Threading.Timer registration = null;
			registration = new System.Threading.Timer(obj => 
			                                              {
			    if(!cancellationToken.IsCancellationRequested)
			        tcs.TrySetResult(null);
			    else
			        tcs.TrySetCanceled();
			    TimersHashSet.Remove(registration);
			}, null, Timeout.Infinite, Timeout.Infinite);
			TimersHashSet.Add(registration);
			cancellationToken.Register(() => tcs.TrySetCanceled());
			registration.Change(milliseconds, Timeout.Infinite);
			return tcs.Task;
		}

		public static void Sleep(int milliseconds)
		{
			// Blocks the current thread; the event is never signalled, so the call always waits
			// the full time.
			new ManualResetEvent(false).WaitOne(milliseconds);
		}

	}
}
