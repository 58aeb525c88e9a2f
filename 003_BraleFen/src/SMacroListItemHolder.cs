/*
 * Holds the activate button for one row of a macro list.
 */
using Newict.Xamarin.Android.v17.Widget;
using Android.Widget;

namespace BraleFen
{
	public class SMacroListItemHolder : AdvancedMenuListItemHolder
	{
		public Button ActivateMacroButton { get; set; }
	}
}
