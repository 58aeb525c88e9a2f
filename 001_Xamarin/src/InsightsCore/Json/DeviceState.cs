namespace Xamarin.InsightsCore.Json
{
	/// <summary>
	/// State of the device when an exception is reported; Network is one of States.Network.
	/// </summary>
	class DeviceState
	{
		[JsonFieldType (DataCollectionType.NetworkInfo)]
		public string Network;
	}
}
