/*
 * Builds the "crash" payload from an exception. GetRawException merges the exception's Data with
 * the platform processor's extra data, takes the stack trace and logs from the processor, samples
 * app and device state and stamps the Unix time. ToString serializes the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Payload of the "crash" endpoint. Source tells handled from unhandled exceptions; Data holds
	/// the exception's Data and the processor's extra data.
	/// </summary>
	class RawException
	{
		public string Identity;

		public string Source;

		public ReportSeverity Severity;

		public string ExceptionType;

		public string Message;

		public string StackTrace;

		public IDictionary<string, object> Data;

		public IEnumerable<Log> Logs;

		public AppState AppState;

		public DeviceState DeviceState;

		public int Timestamp;

		/// <summary>
		/// Left out of the JSON.
		/// </summary>
		[JsonIgnore]
		public int ApiRevision {
			get { return 1; }
		}

		public static RawException GetRawException (string identity, Exception exception, ReportSeverity severity)
		{
			var processor = Device.PlatformServices.GetExceptionProcessor ();
			var data = new Dictionary<string, object> ();
			// Keys become strings, and the processor's entries are copied second, so on a
			// duplicate key they replace the exception's own.
			foreach (DictionaryEntry entry in exception.Data)
				data [entry.Key.ToString ()] = entry.Value;
			foreach (DictionaryEntry entry in processor.GatherExtraDataForException (exception))
				data [entry.Key.ToString ()] = entry.Value;

			// The app and device state calls block until their values are gathered.
			return new RawException {
				Identity = identity,
				Severity = severity,
				ExceptionType = exception.GetType ().FullName,
				Message = exception.Message,
				StackTrace = processor.GetStackTrace (exception),
				Data = data,
				Logs = processor.GatherLogs (),
				AppState = Device.PlatformServices.GetAppStateBlocking (),
				DeviceState = Device.PlatformServices.GetDeviceStateBlocking (),
				Timestamp = Utilities.GetUnixTimestamp ()
			};
		}

		public override string ToString ()
		{
			return TinyJson.Serialize (this);
		}
	}
}
