/*
 * Holds one pocket remote row's status image, sublabel view, overflow button and the data item
 * shown in it.
 */
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	public class SPocketRemoteListItemHolder : AdvancedMenuListItemHolder
	{
		public ImageView StatusImageView { get; set; }
		public SPocketRemoteDataItem SPocketRemoteDataItem { get; set; }
		public TextView SublabelView { get; set; }
		public ImageButton MoreOverflowButton { get; set; }
	}
}
