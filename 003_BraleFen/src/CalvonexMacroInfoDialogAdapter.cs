using Android.App;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the macro info dialog's rows; they are drawn like the drawer menu rows.
	/// </summary>
	public class CalvonexMacroInfoDialogAdapter : SNavigationDrawerAdapter
	{
		public CalvonexMacroInfoDialogAdapter(Activity context, AdvancedMenuItem[] items)
			: base(context, new List<IAdvancedListComponent>(items))
		{
		}
	}
}
