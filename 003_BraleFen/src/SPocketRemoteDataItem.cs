using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// A menu item represenets variable list items that have several advanced features.
	/// See
	/// http://developer.android.com/reference/android/widget/Adapter.html is a generic collection to handle all types of data sets
	/// http://developer.android.com/reference/android/widget/BaseAdapter.html is a basic adapter for list or grid views
	/// http://developer.android.com/reference/android/widget/ListAdapter.html interface for list adapters
	/// </summary>
	public class SPocketRemoteDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a pocket remote.
		/// </summary>
		public CalvonexPocketRemote PocketRemote { get { return Value as CalvonexPocketRemote; } }
      
		/// <summary>
		/// Sets the gateway position and index on that gateway for the pocket remote.
		/// </summary>
		public int GatewayPosition { get; private set; }
		public int SensorIndex { get; private set; }
		public string StatusLabel { get; private set; }
		public int StatusIcon { get; private set; }

		/// <summary>
		/// Creates a new menu item for a pocket remote. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="pocketRemote">The pocket remote.</param>
		/// <param name="gatewayPosition">The position of the gateway.</param>
		/// <param name="pocketremoteIndex">The index of the pocket remote on that gateway.</param>
		/// <returns>A new data item.</returns>
		public static SPocketRemoteDataItem Create(CalvonexPocketRemote pocketRemote, int gatewayPosition, int pocketremoteIndex)
		{
			// pocketRemote must not be null; its name and enabled flag are read directly.
			var idx = new SPocketRemoteDataItem
			{
				Value = pocketRemote,
				Label = pocketRemote.Name,
				StatusLabel = pocketRemote.IsEnable ? "Enabled" : "Disabled",
				GatewayPosition = gatewayPosition,
				SensorIndex = pocketremoteIndex,
				Id = (gatewayPosition * 1000) + pocketremoteIndex,
				Icon = Resource.Drawable.pocket_remote,
				StatusIcon = GetSensorOnlineStatus(pocketRemote),
			};

			return idx;
		}

		/// <summary>
		/// A disabled remote shows the offline icon; an enabled one shows the online icon.
		/// </summary>
		public static int GetSensorOnlineStatus(CalvonexPocketRemote pocketRemote)
		{
			if (!pocketRemote.IsEnable)
				return Resource.Drawable.sensor_off_line;
			return Resource.Drawable.sensor_on_line;
		}
	}
}
