using System.Collections.Generic;

namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Payload of the "identity" endpoint: the user id and its traits (see Insights.Traits).
	/// </summary>
	class Identity
	{
		public readonly string Uid;

		public readonly IDictionary<string, string> Traits;

		public Identity (string uid, IDictionary<string, string> traits)
		{
			Uid = uid;
			Traits = traits ?? new Dictionary<string, string> ();
		}

		[JsonIgnore]
		public int ApiRevision {
			get { return 1; }
		}

		public string GetRepresentation ()
		{
			return TinyJson.Serialize (this);
		}

		public override string ToString ()
		{
			return GetRepresentation ();
		}
	}
}
