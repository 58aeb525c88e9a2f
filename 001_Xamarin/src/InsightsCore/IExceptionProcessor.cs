/*
 * Contract for turning an exception into a stack trace string and extra data, and for collecting
 * logs to attach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{

	internal interface IExceptionProcessor
	{
		string GetStackTrace(Exception exception);

		IDictionary GatherExtraDataForException (Exception exception);

		IEnumerable<Log> GatherLogs ();
	}
}
