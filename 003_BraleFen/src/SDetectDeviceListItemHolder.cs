/*
 * Holds a row's sublabel text view and remove button for a detected-device list.
 */
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	public class SDetectDeviceListItemHolder : AdvancedMenuListItemHolder
	{
		public TextView SublabelView { get; set; }
		public ImageButton RemoveListButton { get; set; }
	}
}
