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
	public class SDetectSmartSwitchDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as device information.
		/// </summary>
		public CalvonexDeviceInfo DeviceInfo { get { return Value as CalvonexDeviceInfo; } }
      
		/// <summary>
		/// Creates a new menu item for a detected smart switch. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="deviceInfo">The information of the detected device.</param>
		/// <returns>A new data item.</returns>
		public static SDetectSmartSwitchDataItem Create(CalvonexDeviceInfo deviceInfo)
		{
			// The id is the switch count reported by the device, so it need not be unique in the
			// list.
			var idx = new SDetectSmartSwitchDataItem
			{
				Label = deviceInfo.ModelName,
				Id = deviceInfo.TotalSW,
				Value = deviceInfo
			};

			return idx;
		}
	}
}
