/*
 * Holds the icon, zone button and two sublabel views of one wireless alarm sensor row, plus its
 * data item.
 */
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	public class SWASensorListItemHolder : AdvancedMenuListItemHolder
	{
		public ImageView IconView { get; set; }
		public Button ZoneButton { get; set; }
		public TextView SublabelView { get; set; }
		public TextView Sublabel2View { get; set; }
		public SWASensorListDataItem SwaSensorListDataItem { get; set; }
	}
}
