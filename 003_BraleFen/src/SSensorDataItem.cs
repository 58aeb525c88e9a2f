/*
 * Builds list rows for wireless sensors. Create keeps the sensor as the item's value and derives
 * the row id from the gateway position and sensor index. It then fills the main icon and the
 * online, tamper, battery and no-report badge icons through the static helpers, which also work on
 * their own for any sensor. Each helper maps one integer field of the sensor to an Android
 * resource id. A value with no matching case throws ArgumentOutOfRangeException, so building the
 * item fails with it.
 */
using System;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Newtonsoft.Json;

namespace BraleFen
{
	/// <summary>
	/// A menu item represenets variable list items that have several advanced features.
	/// See
	/// http://developer.android.com/reference/android/widget/Adapter.html is a generic collection to handle all types of data sets
	/// http://developer.android.com/reference/android/widget/BaseAdapter.html is a basic adapter for list or grid views
	/// http://developer.android.com/reference/android/widget/ListAdapter.html interface for list adapters
	/// </summary>
	public class SSensorDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a wireless sensor.
		/// </summary>
		public CalvonexWirelessSensor WirelessSensor { get { return Value as CalvonexWirelessSensor; } }
      
		/// <summary>
		/// Sets the gateway position and index on that gateway for the sensor.
		/// </summary>
		public int GatewayPosition { get; private set; }
		public int SensorIndex { get; private set; }
		public int StatusIcon { get; private set; }
		public int TamperIcon { get; private set; }
		public int BatteryIcon { get; private set; }
		public int NoReportIcon { get; set; }
		public string StatusLabel { get; private set; }

		/// <summary>
		/// Creates a new menu item for a wireless sensor. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="sensor">The wireless sensor.</param>
		/// <param name="gatewayPosition">The position of the gateway.</param>
		/// <param name="sensorIndex">The index of the sensor on that gateway.</param>
		/// <returns>A new data item.</returns>
		public static SSensorDataItem Create(
			CalvonexWirelessSensor sensor,
			int gatewayPosition,
			int sensorIndex)
		{
			// The id packs the gateway into the thousands, e.g. gateway 2 and sensor index 7 give
			// 2007, so ids stay distinct only while sensor indexes per gateway stay below 1000.
			var idx = new SSensorDataItem
			{
				Value = sensor,
				Label = sensor.Name,
				GatewayPosition = gatewayPosition,
				SensorIndex = sensorIndex,
				Id = (gatewayPosition * 1000) + sensorIndex,
				Icon = GetSensorStatus(sensor),
				StatusIcon = GetSensorOnlineStatus(sensor),
				TamperIcon = GetSensorTamper(sensor),
				BatteryIcon = GetSensorBattery(sensor),
				NoReportIcon = GetNoReport(sensor),
			};

			return idx;
		}

		/// <summary>
		/// Unknown and False both return the transparent color resource, so the badge draws
		/// nothing; only True returns the no-report drawable.
		/// </summary>
		public static int GetNoReport(CalvonexWirelessSensor sensor)
		{
			switch ((EBooleanStatus)sensor.IsNoReport)
			{
				case EBooleanStatus.Unknown:
				case EBooleanStatus.False:
					return Android.Resource.Color.Transparent;
				case EBooleanStatus.True:
					return Resource.Drawable.sensor_no_report;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Order matters: a SensorStatus of -1 is checked first, so such a sensor shows offline
		/// even when it is in setup mode. Otherwise setup mode gives the payout drawable, and
		/// anything else shows online.
		/// </summary>
		public static int GetSensorOnlineStatus(CalvonexWirelessSensor sensor)
		{
			if (sensor.SensorStatus == -1)
				return Resource.Drawable.sensor_off_line;
			if (!sensor.IsInSetupMode)
				return Resource.Drawable.sensor_on_line;
			return Resource.Drawable.sensor_status_payout;
		}

		/// <summary>
		/// Same pattern as GetNoReport: only a True low-battery flag yields a visible drawable;
		/// Unknown and False give the transparent color resource.
		/// </summary>
		public static int GetSensorBattery(CalvonexWirelessSensor sensor)
		{
			switch ((EBooleanStatus)sensor.IsBatteryLow)
			{
				case EBooleanStatus.Unknown:
				case EBooleanStatus.False:
					return Android.Resource.Color.Transparent;
				case EBooleanStatus.True:
					return Resource.Drawable.sensor_low_battery;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Same pattern for the cover tamper flag: only True shows the tamper drawable.
		/// </summary>
		public static int GetSensorTamper(CalvonexWirelessSensor sensor)
		{
			switch ((EBooleanStatus)sensor.IsCoverTamper)
			{
				case EBooleanStatus.Unknown:
				case EBooleanStatus.False:
					return Android.Resource.Color.Transparent;
				case EBooleanStatus.True:
					return Resource.Drawable.sensor_tamper;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// The outer switch on sensor type picks the icon family, and the inner switch on
		/// SensorStatus picks its variant. Unknown returns the green ga icon for every type, False
		/// the white or off variant, and True the red one. For example, a PIR sensor with status
		/// True returns sensor_state_oa_red.
		/// </summary>
		public static int GetSensorStatus(CalvonexWirelessSensor sensor)
		{
			switch ((ESensorType)sensor.SensorType)
			{
				case ESensorType.FIRE:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_state_fa_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_state_fa_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				case ESensorType.BUZZER:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_state_ba_off_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_state_ba_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				case ESensorType.PIR:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_state_oa_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_state_oa_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				case ESensorType.TAMPER:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_state_ta_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_state_ta_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				case ESensorType.SOS:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.easy_sos_white;
						case EBooleanStatus.True:
							return Resource.Drawable.easy_sos_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				// DOORBELL and CHIME share one case, so both use the button icons.
				case ESensorType.DOORBELL:
				case ESensorType.CHIME:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_button_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_button_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
				// Any type not listed above falls back to the general ga icons.
				default:
					switch ((EBooleanStatus)sensor.SensorStatus)
					{
						case EBooleanStatus.Unknown:
							return Resource.Drawable.sensor_state_ga_green;
						case EBooleanStatus.False:
							return Resource.Drawable.sensor_state_ga_white;
						case EBooleanStatus.True:
							return Resource.Drawable.sensor_state_ga_red;
						default:
							throw new ArgumentOutOfRangeException();
					}
			}
		}
	}
}
