using System.Collections.Generic;
using Android.Content;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Logs of native crashes to attach to exception reports. No native crash reporter writes
	/// any in this library, so there are none.
	/// </summary>
	static class NativeCrashManager
	{
		public static IEnumerable<Json.Log> BuildCrashInfo (Context context)
		{
			return new List<Json.Log> ();
		}
	}
}
