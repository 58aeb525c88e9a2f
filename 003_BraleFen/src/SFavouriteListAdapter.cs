using Android.App;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the favourites list, which mixes macro rows and switch rows: switch rows behave
	/// as in the switch list, macro rows as in the macro list.
	/// </summary>
	public class SFavouriteListAdapter : SSwitchListAdapter
	{
		readonly SMacroListAdapter macroAdapter;

		public SFavouriteListAdapter(Activity context, IList<IAdvancedListComponent> items)
			: base(context, items)
		{
			// Shares the same list, so positions match.
			macroAdapter = new SMacroListAdapter(context, items);
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			if (items[position] is SMacroDataItem)
				return macroAdapter.GetMacroView(position, convertView, parent);
			return base.GetItemView(position, convertView, parent);
		}
	}
}
