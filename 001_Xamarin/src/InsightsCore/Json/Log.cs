namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// A log attached to a crash report; none are gathered on this platform.
	/// </summary>
	class Log
	{
	}
}
