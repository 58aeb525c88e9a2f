/*
 * Turns an exception into report data. It returns the plain managed stack trace, plus an
 * extra-data dictionary under "X-Xamarin-StackTrace" holding a recursive tree of the exception
 * type, per-frame method metadata and inner exceptions. It gathers no logs of its own and returns
 * an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Exception = System.Exception;

namespace Xamarin.InsightsCore
{
	class DefaultExceptionProcessor : IExceptionProcessor
	{
		public string GetStackTrace (Exception exception)
		{
			var stackTrace = exception.StackTrace;
			var iex = exception.InnerException;
			return stackTrace;
		}

		public IDictionary GatherExtraDataForException (Exception exception)
		{
			var data = new Dictionary<string, object> ();
			data ["X-Xamarin-StackTrace"] = GetExtendedStackTrace (exception);
			return data;
		}

		public IEnumerable<Json.Log> GatherLogs ()
		{
			return new List<Json.Log> ();
		}

		IEnumerable GatherFrameData (Exception exception)
		{
			var frames = new List<IDictionary> ();

			// Frames are built from the exception's own trace, so FrameCount is zero for an
			// exception that was never thrown and the list comes back empty.
			var st = new StackTrace (exception);

			for (var n = 0; n < st.FrameCount; n ++) {
				var sf = st.GetFrame (n);

				var method = sf.GetMethod ();

				var frame = new Dictionary<string, object> ();

				if (method.DeclaringType != null) {
					frame ["methodNamespace"] = method.DeclaringType.FullName;
				}

				frame ["method"] = method.ToString ();
				frame ["metadataToken"] = method.MetadataToken;
				frame ["ilOffset"] = sf.GetILOffset ();
				frame ["nativeOffset"] = sf.GetNativeOffset ();
				frame ["mvid"] = method.Module.ModuleVersionId.ToString ();

				frames.Add (frame);
			}

			return frames;
		}

		IDictionary GetExtendedStackTrace (Exception exception)
		{
			var result = new Dictionary<string, object> ();

			result ["type"] = exception.GetType ().Name;
			result ["frames"] = GatherFrameData (exception);

			var aex = exception as AggregateException;
			// For an AggregateException, each entry of InnerExceptions becomes a child and
			// InnerException is not followed separately, and zero inner exceptions writes no
			// "inner" key. For example, an aggregate of two failures yields "inner" holding two
			// nested dictionaries.
			if (aex != null) {
				var aexInner = new List<IDictionary> ();

				foreach (var ex in aex.InnerExceptions) {
					aexInner.Add (GetExtendedStackTrace (ex));
				}

				if (aexInner.Count > 0) {
					result ["inner"] = aexInner;
				}
			} else if (exception.InnerException != null) {
				var inner = new List<IDictionary> ();
				inner.Add (GetExtendedStackTrace (exception.InnerException));
				result ["inner"] = inner;
			}

			return result;
		}
	}
}
