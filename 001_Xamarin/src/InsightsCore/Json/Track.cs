using System.Collections.Generic;

namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Payload of the "track" endpoint: an event of the linked user, with its values and the
	/// Unix time it happened.
	/// </summary>
	class Track
	{
		public readonly string Identity;

		public readonly string TrackIdentifier;

		public readonly IDictionary<string, string> Data;

		public readonly int Timestamp;

		public Track (string identity, string trackIdentifier, IDictionary<string, string> data)
		{
			Identity = identity;
			TrackIdentifier = trackIdentifier;
			Data = data ?? new Dictionary<string, string> ();
			Timestamp = Utilities.GetUnixTimestamp ();
		}

		[JsonIgnore]
		public int ApiRevision {
			get { return 1; }
		}

		public override string ToString ()
		{
			return TinyJson.Serialize (this);
		}
	}
}
