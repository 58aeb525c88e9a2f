/*
 * Holds the date-time, status and ambient-light text views of one sensor log row.
 */
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	public class SSensorLogItemHolder : AdvancedMenuListItemHolder
	{
		public TextView DateTimeLabelView { get; set; }
		public TextView StatusLabelView { get; set; }
		public TextView AmbientLightLabelView { get; set; }
	}
}
