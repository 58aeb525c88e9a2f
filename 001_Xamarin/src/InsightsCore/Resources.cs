/*
 * Shared constants: journal file naming and size limit, names of cached state files, exception
 * notes, the journal deserialization regex, ping reply headers, API path segments and app-state
 * track strings. JsonDebug is a plain two-value switch.
 */
using System;

namespace Xamarin.InsightsCore
{
	enum JsonDebug
	{
		Enabled,
		Disabled
	}

	static class Resources
	{
		/// <summary>
		/// JournalFilenameMatch reads these three slots back as timestamp, apikey and uniquekey, in
		/// that order; the first must be digits, the other two letters and digits.
		/// </summary>
		public const string JournalFilename = "XamarinInsightsJournalv2-{0}-{1}-{2}.json.gz";
		public const string JournalFilenameMatch = "XamarinInsightsJournalv2-(?<timestamp>\\d+)-(?<apikey>[A-Za-z0-9]+)-(?<uniquekey>[A-Za-z0-9]+).json.gz";
		/// <summary>
		/// 256 * 1024 is 262,144 bytes.
		/// </summary>
		public const int MaxJournalSize = 256 * 1024;
		public const string StoredDeviceInfoHash = "xamInsightsDeviceInfo.hash";
		public const string StoredIdentityHash = "xamInsightsIdentity.hash";
		public const string StoredLastCommunicationTime = "xamInsightsLastCommunicationTime.cache";

		public const string UnhandledExceptionNote = "X-Unhandled-Exception";
		public const string HandledExceptionNote = "X-Handled-Exception";

		/// <summary>
		/// Matches one flat JSON object whose members are apiRevision, dataString, endpoint and
		/// getType in any order, each captured by name; dataString may hold backslash escapes such
		/// as an escaped quote.
		/// </summary>
		public const string JournalDeSerializeMatcher = @"\s*{(?:(?:\s*""apiRevision"":\s?(?<apiRevision>\d+),?)|(?:\s*""dataString"":\s?""(?<dataString>(?:[^""\\]|\\.)*)"",?)|(?:\s*""endpoint"":\s?""(?<endpoint>.*?)"",?)|(?:\s*""getType"":\s?""(?<getType>.*?)"",?))+\s*}";

		#region Web Responses
		public const string PingOkayReply = "X-Pong";
		public const string PingRequestDeviceInfoReply = "X-Request-DeviceInfo";
		#endregion

		internal static class Api
		{
			public const string Collected = "collected";
			public const string Crash = "crash";
			public const string CrashBlob = "crashblob";
			public const string Device = "device";
			public const string Identity = "identity";
			public const string Ping = "ping";
			public const string Session = "session";
			public const string Track = "track";
		}

		internal static class TrackStrings
		{
			public const string AppState = "X-App-State";
			public const string AppStatus = "Status";
			public const string AppTerminated = "Terminated";
			public const string AppStarted = "Started";
			public const string AppResumed = "Resumed";
			public const string AppBackgrounded = "Background";
			public const string AppCrashed = "Crashed";
		}
	}
}
