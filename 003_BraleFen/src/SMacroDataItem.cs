using FenbeTra;
using Newict.Xamarin.Android.v17.Widget;
using Newtonsoft.Json;

namespace BraleFen
{
	/// <summary>
	/// A menu item represenets variable list items that have several advanced features.
	/// See
	/// http://developer.android.com/reference/android/widget/Adapter.html is a generic collection to handle all types of data sets
	/// http://developer.android.com/reference/android/widget/BaseAdapter.html is a basic adapter for list or grid views
	/// http://developer.android.com/reference/android/widget/ListAdapter.html interface for list adapters
	/// </summary>
	public class SMacroDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// The gateway this macro belongs to.
		/// </summary>
		public int GatewayPosition { get; set; }
		/// <summary>
		/// The macro's position on the gateway.
		/// </summary>
		public int MacroIndex { get; private set; }

		/// <summary>
		/// Creates a new menu item for a macro. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="gatewayPosition">The position of the gateway.</param>
		/// <param name="macroIndex">The index of the macro on that gateway.</param>
		/// <param name="label">The label; a default one is used when empty.</param>
		/// <returns>A new data item.</returns>
		public static SMacroDataItem Create(int gatewayPosition, int macroIndex, string label = null)
		{
			// Value holds the gateway position, not a macro object.
			var idx = new SMacroDataItem
			{
				GatewayPosition = gatewayPosition,
				MacroIndex = macroIndex,
				Value = gatewayPosition,
				Id = (gatewayPosition * 1000) + macroIndex,
				Label = string.IsNullOrEmpty(label) ? string.Format("Macro {0}", macroIndex) : label
			};

			return idx;
		}
	}
}
