using System.Text.RegularExpressions;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Finds journals of an API key left on disk, oldest first.
	/// </summary>
	internal static class JournalManager
	{
		/// <summary>
		/// Returns null when no journal of apiKey is on disk.
		/// </summary>
		public static Journal GetOldestJournal (string apiKey)
		{
			var matcher = new Regex (Resources.JournalFilenameMatch);
			string oldestName = null;
			int oldestTimestamp = int.MaxValue;
			foreach (var name in Device.PlatformServices.GetDirectoryListing ()) {
				var match = matcher.Match (name);
				if (!match.Success || match.Groups ["apikey"].Value != apiKey)
					continue;
				int timestamp = int.Parse (match.Groups ["timestamp"].Value);
				if (timestamp < oldestTimestamp) {
					oldestTimestamp = timestamp;
					oldestName = name;
				}
			}
			return oldestName == null ? null : Journal.Load (oldestName, oldestTimestamp);
		}

		public static void DeleteJournal (string name)
		{
			Device.PlatformServices.DeleteFile (name);
		}
	}
}
