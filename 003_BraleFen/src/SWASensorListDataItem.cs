using Newict.Xamarin.Android.v17.Widget;
using Android.Content;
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
	public class SWASensorListDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a wireless sensor.
		/// </summary>
		public CalvonexWirelessSensor Sensor { get { return Value as CalvonexWirelessSensor; } }
		/// <summary>
		/// Gets or sets the general information.
		/// </summary>
		public string Sublabel { get; set; }
		/// <summary>
		/// Gets or sets the general information.
		/// </summary>
		public string Sublabel2 { get; set; }
		/// <summary>
		/// Gets or sets the text of the zone button.
		/// </summary>
		public string ButtonLabel { get; set; }

		/// <summary>
		/// Creates a new menu item for a wireless sensor. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="sensor">The wireless sensor.</param>
		/// <param name="id">The item id.</param>
		/// <param name="label">The label.</param>
		/// <param name="sublabel">The information part for this row.</param>
		/// <param name="sublabel2">The second information part for this row.</param>
		/// <param name="buttonLabel">The text of the zone button.</param>
		/// <returns>A new data item.</returns>
		public static SWASensorListDataItem Create(CalvonexWirelessSensor sensor, int id, string label, string sublabel, string sublabel2, string buttonLabel, string icon, Context context)
		{
			// The icon and context parameters are not used; the icon comes from the sensor type.
			var idx = new SWASensorListDataItem
			{
				Label = label,
				Sublabel = sublabel,
				Sublabel2 = sublabel2,
				ButtonLabel = buttonLabel,
				Value = sensor,
				Id = id,
				Icon = GetSensorIcon(sensor)
			};

			return idx;
		}

		/// <summary>
		/// Returns the neutral (white) icon for the sensor type; unlisted types get the green icon.
		/// </summary>
		public static int GetSensorIcon(CalvonexWirelessSensor sensor)
		{
			// Sensor must not be null; it is read without a check.
			switch ((ESensorType)sensor.SensorType)
			{
				case ESensorType.FIRE:
					return Resource.Drawable.sensor_state_fa_white;
				case ESensorType.BUZZER:
					return Resource.Drawable.sensor_state_ba_off_white;
				case ESensorType.PIR:
					return Resource.Drawable.sensor_state_oa_white;
				case ESensorType.TAMPER:
					return Resource.Drawable.sensor_state_ta_white;
				case ESensorType.SOS:
					return Resource.Drawable.easy_sos_white;
				case ESensorType.DOORBELL:
				// Doorbell and chime share one icon.
				case ESensorType.CHIME:
					return Resource.Drawable.sensor_button_white;
				default:
					return Resource.Drawable.sensor_state_ga_green;
			}
		}
	}
}
