/*
 * Minimal stopwatch abstraction; PlatformStopWatch backs it with System.Diagnostics.Stopwatch.
 */
namespace Xamarin.InsightsCore
{
	internal interface IStopwatch
	{
		void Start ();
		void Stop ();
		void Restart ();

		long ElapsedMilliseconds { get; }
	}
}
