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
	public class SSensorLogItem : AdvancedMenuItem
	{
		/// <summary>
		/// Get the information part of the menu item.
		/// </summary>
		public string DateTimeLabel { get; set; }

		/// <summary>
		/// Status text shown in the log row.
		/// </summary>
		public string StatusLabel { get; set; }

		/// <summary>
		/// Ambient light text shown in the log row.
		/// </summary>
		public string AmbientLightLabel { get; set; }
      
		/// <summary>
		/// Creates a new menu item for a sensor log entry. Used to create a data set that can be navigated in list views.
		/// </summary>
		/// <param name="id">The item id.</param>
		/// <param name="label">The label.</param>
		/// <param name="dateTimeLabel">The date and time of the entry.</param>
		/// <param name="statusLabel">The status of the entry.</param>
		/// <param name="ambientLightLabel">The ambient light of the entry.</param>
		/// <param name="icon">The name of the drawable for this row.</param>
		/// <param name="context">The context to look the drawable up in.</param>
		/// <returns>A new data item.</returns>
		public static SSensorLogItem Create(int id, string label, string dateTimeLabel, string statusLabel, string ambientLightLabel, string icon, Context context)
		{
			// The icon is looked up by drawable name and gives 0 when the name is not found.
			var idx = new SSensorLogItem
			{
				Label = label,
				DateTimeLabel = dateTimeLabel,
				StatusLabel = statusLabel,
				AmbientLightLabel = ambientLightLabel,
				Id = id,
				Icon = context.Resources.GetIdentifier(icon, "drawable", context.PackageName)
			};

			return idx;
		}
	}
}
