namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// What is known about the device and app. Its representation is hashed to tell whether it
	/// changed since it was last sent.
	/// </summary>
	class DeviceInfoData
	{
		[JsonFieldType (DataCollectionType.None)]
		public string DeviceId;

		[JsonFieldType (DataCollectionType.None)]
		public string AppVersion;

		[JsonFieldType (DataCollectionType.OSInfo)]
		public string Os;

		[JsonFieldType (DataCollectionType.OSInfo)]
		public string OsVersion;

		[JsonFieldType (DataCollectionType.OSInfo)]
		public int ApiLevel;

		[JsonFieldType (DataCollectionType.HardwareInfo)]
		public string Manufacturer;

		[JsonFieldType (DataCollectionType.HardwareInfo)]
		public string Model;

		[JsonFieldType (DataCollectionType.Locale)]
		public string Locale;

		public string GetRepresentation ()
		{
			return TinyJson.Serialize (this);
		}
	}
}
