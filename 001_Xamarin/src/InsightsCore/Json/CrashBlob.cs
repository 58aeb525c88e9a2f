namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Payload of the "crashblob" endpoint: a native crash dump of a CrashBlobTypes type, sent as
	/// base64.
	/// </summary>
	class CrashBlob
	{
		public readonly string Identity;

		public readonly byte[] Blob;

		public readonly string Type;

		public readonly int Timestamp;

		public CrashBlob (string identity, byte[] blob, string type)
		{
			Identity = identity;
			Blob = blob;
			Type = type;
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
