/*
 * Adds native crash information, read through the Android context, to the logs the default
 * processor gathers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Xamarin.InsightsCore
{
	class ExceptionProcessor : DefaultExceptionProcessor, IExceptionProcessor
	{
		readonly Context context;

		public ExceptionProcessor (Context context)
			: base ()
		{
			this.context = context;
		}

		/// <summary>
		/// Because the class lists IExceptionProcessor again, calls through the interface reach
		/// this method rather than the base one.
		/// </summary>
		public new IEnumerable<Json.Log> GatherLogs ()
		{
			var logs = base.GatherLogs ();
			return logs.Concat (NativeCrashManager.BuildCrashInfo (context));
		}
	}
}
