using FenbeTra;
using Newict.Xamarin.Android.v17.Widget;
using Android.Graphics;
using Android.Views;

namespace BraleFen
{
	/// <summary>
	/// A menu item represenets variable list items that have several advanced features.
	/// See
	/// http://developer.android.com/reference/android/widget/Adapter.html is a generic collection to handle all types of data sets
	/// http://developer.android.com/reference/android/widget/BaseAdapter.html is a basic adapter for list or grid views
	/// http://developer.android.com/reference/android/widget/ListAdapter.html interface for list adapters
	/// </summary>
	public class SSwitchDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a smart button.
		/// </summary>
		public CalvonexSmartButton SmartButton { get { return Value as CalvonexSmartButton; } }

		/// <summary>
		/// The gateway this switch belongs to.
		/// </summary>
		public int GatewayPosition { get; set; }

		/// <summary>
		/// Index of the switch on its gateway; it is part of the item id.
		/// </summary>
		public int SwitchIndex { get; private set; }
		/// <summary>
		/// Index of the button on its switch; it is part of the item id.
		/// </summary>
		public int ButtonIndex { get; private set; }
		public int DelayIcon { get; set; }
		public int H24Icon { get; set; }
		public int StatusIcon { get; private set; }
		public string MultiwayLabel { get; private set; }
		public int LockIcon { get; private set; }

		/// <summary>
		/// Creates a new menu item for a smart button. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="smartButton">The smart button.</param>
		/// <param name="gateWayPosition">The position of the gateway.</param>
		/// <param name="switchIndex">The index of the switch on that gateway.</param>
		/// <param name="buttonIndex">The index of the button on that switch.</param>
		/// <returns>A new data item.</returns>
		public static SSwitchDataItem Create(CalvonexSmartButton smartButton, int gateWayPosition, int switchIndex, int buttonIndex)
		{
			// smartButton must not be null; every field below reads from it.
			var idx = new SSwitchDataItem
			{
				Value = smartButton,
				Label = smartButton.Name,
				SwitchIndex = switchIndex,
				ButtonIndex = buttonIndex,
				GatewayPosition = gateWayPosition,
				Id = (gateWayPosition * 1000) + (switchIndex * 10) + buttonIndex,
				Icon = GetCurrentIcon(smartButton),
				DelayIcon = GetCurrentDelayIcon(smartButton),
				H24Icon = GetCurrent24HourIcon(smartButton),
				StatusIcon = GetSwitchOnlineStatus(smartButton),
				MultiwayLabel = string.Format("M{0}", smartButton.MultiwayNo),
				LockIcon = GetSwitchLockIcon(smartButton)
			};

			return idx;
		}

		/// <summary>
		/// Locked buttons show the platform lock icon; unlocked ones show nothing.
		/// </summary>
		private static int GetSwitchLockIcon(CalvonexSmartButton smartButton)
		{
			if (!smartButton.Locked)
				return Android.Resource.Color.Transparent;
			return Android.Resource.Drawable.IcLockLock;
		}

		/// <summary>
		/// A timed-out button is shown as offline.
		/// </summary>
		private static int GetSwitchOnlineStatus(CalvonexSmartButton smartButton)
		{
			if (!smartButton.Timeout)
				return Resource.Drawable.sensor_on_line;
			return Resource.Drawable.sensor_off_line;
		}

		private static int GetCurrent24HourIcon(CalvonexSmartButton smartButton)
		{
			if (!smartButton.Timer24H_Enabled)
				return Resource.Drawable.sw_timer;
			return Resource.Drawable.sw_timer_a;
		}

		private static int GetCurrentDelayIcon(CalvonexSmartButton smartButton)
		{
			if (!smartButton.TimerDelay_Enabled)
				return Resource.Drawable.sw_delay;
			return Resource.Drawable.sw_delay_a;
		}

		/// <summary>
		/// Gets the current status icon for the switch item.
		/// </summary>
		/// <param name="smartButton">The object that holds timer and other operational mode data.</param>
		/// <returns>The resource id for the image to display for the switch list item.</returns>
		public static int GetCurrentIcon(CalvonexSmartButton smartButton)
		{
			int switchResourceId;
			switch (smartButton.SwitchMode)
			{
				case 1:
					if (smartButton.FireLevel > 0)
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_dimmer_rec_error;
						else
							switchResourceId = Resource.Drawable.sw_dimmer_rec_idle;
					}
					else
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_dimmer_idle_error;
						else
							switchResourceId = Resource.Drawable.sw_dimmer_idle;
					}
					break;
				case 4:
					if (smartButton.FireLevel > 0)
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_shade_in_idle_error;
						else
							switchResourceId = Resource.Drawable.sw_shade_in_idle;
					}
					else
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_shade_out_idle_error;
						else
							switchResourceId = Resource.Drawable.sw_shade_out_idle;
					}
					break;
				default:
					if (smartButton.FireLevel > 0)
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_output_rec_error;
						else
							switchResourceId = Resource.Drawable.sw_output_rec_idle;
					}
					else
					{
						if (smartButton.Timeout)
							switchResourceId = Resource.Drawable.sw_output_idle_error;
						else
							switchResourceId = Resource.Drawable.sw_output_idle;
					}
					break;
			}
			return switchResourceId;
		}

		/// <summary>
		/// Like GetCurrentIcon but with timer variants; a timeout always overrides the icon with
		/// the error timer icon of its mode.
		/// </summary>
		public static int GetTimerIcon(CalvonexSmartButton smartButton)
		{
			int switchResourceId;
			switch (smartButton.SwitchMode)
			{
				case 1:
					if (smartButton.FireLevel > 0)
					{
						if (smartButton.Timer24H_Enabled || smartButton.TimerDelay_Enabled)
							switchResourceId = Resource.Drawable.sw_dimmer_rec_idle_timer;
						else
							switchResourceId = Resource.Drawable.sw_dimmer_rec_idle;
					}
					else
					{
						if (smartButton.Timer24H_Enabled || smartButton.TimerDelay_Enabled)
							switchResourceId = Resource.Drawable.sw_dimmer_idle_timer;
						else
							switchResourceId = Resource.Drawable.sw_dimmer_idle;
					}
					if (smartButton.Timeout)
						switchResourceId = Resource.Drawable.sw_dimmer_idle_error_timer;
					break;
				// Shade icons have no timer variant except for the error case.
				case 4:
					if (smartButton.FireLevel > 0)
						switchResourceId = Resource.Drawable.sw_shade_in_idle;
					else
						switchResourceId = Resource.Drawable.sw_shade_out_idle;
					if (smartButton.Timeout)
						switchResourceId = Resource.Drawable.sw_shade_out_idle_error_timer;
					break;
				default:
					if (smartButton.FireLevel > 0)
					{
						if (smartButton.Timer24H_Enabled || smartButton.TimerDelay_Enabled)
							switchResourceId = Resource.Drawable.sw_output_rec_idle_timer;
						else
							switchResourceId = Resource.Drawable.sw_output_rec_idle;
					}
					else
					{
						if (smartButton.Timer24H_Enabled || smartButton.TimerDelay_Enabled)
							switchResourceId = Resource.Drawable.sw_output_idle_timer;
						else
							switchResourceId = Resource.Drawable.sw_output_idle;
					}
					if (smartButton.Timeout)
						switchResourceId = Resource.Drawable.sw_output_idle_error_timer;
					break;
			}
			return switchResourceId;
		}
	}
}
