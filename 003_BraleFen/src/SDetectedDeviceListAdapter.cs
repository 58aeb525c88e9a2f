using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the devices found while detecting; each row shows the model and serial number
	/// and a button that takes the device off the list.
	/// </summary>
	public class SDetectedDeviceListAdapter : AdvancedAdapter
	{
		public SDetectedDeviceListAdapter(Activity context, IList<IAdvancedListComponent> items)
			: base(context, items)
		{
		}

		/// <summary>
		/// Replaces the item list but does not notify the view; callers refresh the list
		/// themselves.
		/// </summary>
		public void UpdateData(IList<IAdvancedListComponent> newItem)
		{
			base.items = newItem;
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			var data = items[position] as SDetectSmartSwitchDataItem;

			if (convertView == null)
			{
				convertView = inflater.Inflate(Resource.Layout.DetectedDeviceListItem, parent, false);
			}
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var sublabelView = convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			{
				var removeButton = convertView.FindViewById<ImageButton>(Resource.Id.RemoveListButton);
				var holder = new SDetectDeviceListItemHolder
				{
					LabelView = labelView,
					SublabelView = sublabelView,
					RemoveListButton = removeButton
				};
				if (data != null)
				{
					holder.LabelView.Text = data.Label;
					holder.SublabelView.Text = data.DeviceInfo != null ? data.DeviceInfo.UserSerialNo : string.Empty;

					holder.RemoveListButton.Click -= RemoveListButtonOnClick;
					using (var tag = new Java.Lang.Integer(position))
						holder.RemoveListButton.Tag = tag;
					holder.RemoveListButton.Click += RemoveListButtonOnClick;
				}
			}
			return convertView;
		}

		/// <summary>
		/// Releases the row's views and click handler, then clears the caller's reference.
		/// </summary>
		protected override void DisposeItemView(ref View convertView)
		{
			if (convertView == null) return;
			using (var removeButton = convertView.FindViewById<ImageButton>(Resource.Id.RemoveListButton))
			{
				if (removeButton != null)
					removeButton.Click -= RemoveListButtonOnClick;
			}
			convertView.Dispose();
			convertView = null;
		}

		/// <summary>
		/// The item list is the activity's own detected list, so the device is no longer added
		/// either.
		/// </summary>
		void RemoveListButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var btn = sender as ImageButton;
			if (btn == null || AndroidModalHandler.HasMultiClick(btn)) return;
			var position = (int)btn.Tag;
			if (position < 0 || position >= items.Count) return;

			items.RemoveAt(position);
			this.NotifyDataSetInvalidated();
			this.NotifyDataSetChanged();
		}
	}
}
