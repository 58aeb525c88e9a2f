/*
 * Holds the views of one switch list row: the icon, dimmer, 24-hour, delay and overflow buttons,
 * the multiway and serial labels, the lock image, and the SSwitchDataItem shown.
 */
using Newict.Xamarin.Android.v17.Widget;
using Android.Widget;

namespace BraleFen
{
	public class SSwitchListItemHolder : AdvancedMenuListItemHolder
	{
		public ImageButton IconView { get; set; }
		public Button DimmerButton { get; set; }
		public ImageButton H24Button { get; set; }
		public ImageButton DelayButton { get; set; }
		public ImageButton MoreOverflowButton { get; set; }
		public SSwitchDataItem SSwitchDataItem { get; set; }
		public TextView MultiwayLabel { get; set; }
		public TextView SwitchSerialNo { get; set; }
		public ImageView LockImageView { get; set; }
	}
}
