/*
 * Names of crash blob formats; PLCrashReporter is the only one defined.
 */
namespace Xamarin.InsightsCore.Json
{
	static class CrashBlobTypes
	{
		public const string PLCrashReporter = "plcrashreporter";
	}
}
