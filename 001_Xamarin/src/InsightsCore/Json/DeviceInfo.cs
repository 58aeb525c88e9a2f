/*
 * Pairs a user identity with the device description for the "device" endpoint, serialized to JSON
 * by ToString.
 */
namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// Payload of the "device" endpoint.
	/// </summary>
	class DeviceInfo
	{
		public readonly string Identity;

		public readonly DeviceInfoData Info;

		public DeviceInfo (string identity, DeviceInfoData info)
		{
			Identity = identity;
			Info = info;
		}

		/// <summary>
		/// Left out of the JSON.
		/// </summary>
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
