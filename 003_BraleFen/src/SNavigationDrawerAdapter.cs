using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the drawer menu; each row shows an item's icon and label. Clicks are handled by
	/// the list's ItemClick in the activity.
	/// </summary>
	public class SNavigationDrawerAdapter : AdvancedAdapter
	{
		public SNavigationDrawerAdapter(Activity context, IList<IAdvancedListComponent> items)
			: base(context, items)
		{
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			var data = items[position] as AdvancedMenuItem;

			if (convertView == null)
			{
				convertView = inflater.Inflate(Resource.Layout.MenuListItem, parent, false);
			}
			using (var iconView = convertView.FindViewById<ImageView>(Resource.Id.IconView))
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			{
				if (data != null)
				{
					iconView.SetImageResource(data.Icon);
					labelView.Text = data.Label;
				}
			}
			return convertView;
		}
	}
}
