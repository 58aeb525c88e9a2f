/*
 * Implements IStopwatch by forwarding every call to one System.Diagnostics.Stopwatch created with
 * the instance.
 */
namespace Xamarin.InsightsCore
{
	internal class PlatformStopWatch : IStopwatch
	{
		readonly System.Diagnostics.Stopwatch stopwatch;
		public PlatformStopWatch ()
		{
			this.stopwatch = new System.Diagnostics.Stopwatch ();
		}

		public void Start ()
		{
			stopwatch.Start ();
		}

		public void Stop ()
		{
			stopwatch.Stop ();
		}

		public void Restart ()
		{
			// Restart zeroes the elapsed time and starts timing again, whether or not it was
			// running.
			stopwatch.Restart ();
		}

		public long ElapsedMilliseconds {
			get {
				return stopwatch.ElapsedMilliseconds;
			}
		}
	}
}
