/*
 * Holds the views of one sensor list row: tamper, battery and no-report badges, sublabel, serial
 * number text and overflow button, plus the SSensorDataItem shown.
 */
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	public class SSensorListItemHolder : AdvancedMenuListItemHolder
	{
		public ImageView TamperImageView { get; set; }
		public ImageView BatteryImageView { get; set; }
		public ImageView NoReportImageView { get; set; }
		public SSensorDataItem SSensorDataItem { get; set; }
		public TextView SublabelView { get; set; }
		public TextView SensorSerialNo { get; set; }
		public ImageButton MoreOverflowButton { get; set; }
	}
}
