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
	public class SDetectWirelessSensorDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a wireless sensor.
		/// </summary>
		public CalvonexWirelessSensor WirelessSensor { get { return Value as CalvonexWirelessSensor; } }
      
		/// <summary>
		/// Creates a new menu item for a detected wireless sensor. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="wirelessSensor">The detected wireless sensor.</param>
		/// <returns>A new data item.</returns>
		public static SDetectWirelessSensorDataItem Create(CalvonexWirelessSensor wirelessSensor)
		{
			// The id is the sensor model, so two detected sensors of the same model share an id.
			var idx = new SDetectWirelessSensorDataItem
			{
				Label = wirelessSensor.Name,
				Id = wirelessSensor.Model,
				Value = wirelessSensor
			};

			return idx;
		}
	}
}
