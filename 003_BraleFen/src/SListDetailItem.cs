using Newict.Xamarin.Android.v17.Widget;
using Android.Content;

namespace BraleFen
{
	/// <summary>
	/// A menu item represenets variable list items that have several advanced features.
	/// See
	/// http://developer.android.com/reference/android/widget/Adapter.html is a generic collection to handle all types of data sets
	/// http://developer.android.com/reference/android/widget/BaseAdapter.html is a basic adapter for list or grid views
	/// http://developer.android.com/reference/android/widget/ListAdapter.html interface for list adapters
	/// </summary>
	public class SListDetailItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as the information part of the row.
		/// </summary>
		public string Sublabel { get { return Value as string; } }
      
		/// <summary>
		/// Creates a new menu item. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="id">The item id.</param>
		/// <param name="label">The label.</param>
		/// <param name="sublabel">The information part for this row.</param>
		/// <param name="icon">The name of the drawable for this row.</param>
		/// <param name="context">The context to look the drawable up in.</param>
		/// <returns>A new data item.</returns>
		public static SListDetailItem Create(int id, string label, string sublabel, string icon, Context context)
		{
			// The icon is looked up by drawable name; an unknown name gives 0, which is not a
			// valid resource.
			var idx = new SListDetailItem
			{
				Label = label,
				Value = sublabel,
				Id = id,
				Icon = context.Resources.GetIdentifier(icon, "drawable", context.PackageName),
			};

			return idx;
		}
	}
}
