using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for text-only rows: sensor log entries (number, time, status, ambient light) and
	/// detail rows (label and value), as used by the sensor log and switch info dialogs.
	/// </summary>
	public class SSensorLogAdapter : AdvancedAdapter
	{
		public SSensorLogAdapter(Activity context, IList<IAdvancedListComponent> items)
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
			// Section rows show only their label.
			if (!(items[position] is SSensorLogItem) && !(items[position] is SListDetailItem))
				return base.GetItemView(position, convertView, parent);

			if (convertView == null || convertView.FindViewById<TextView>(Resource.Id.DateTimeLabelView) == null)
			{
				convertView = inflater.Inflate(Resource.Layout.SensorLogListItem, parent, false);
			}
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var dateTimeLabelView = convertView.FindViewById<TextView>(Resource.Id.DateTimeLabelView))
			using (var statusLabelView = convertView.FindViewById<TextView>(Resource.Id.StatusLabelView))
			using (var ambientLightLabelView = convertView.FindViewById<TextView>(Resource.Id.AmbientLightLabelView))
			{
				var holder = new SSensorLogItemHolder
				{
					LabelView = labelView,
					DateTimeLabelView = dateTimeLabelView,
					StatusLabelView = statusLabelView,
					AmbientLightLabelView = ambientLightLabelView
				};

				var logItem = items[position] as SSensorLogItem;
				var detailItem = items[position] as SListDetailItem;
				if (logItem != null)
				{
					holder.LabelView.Text = logItem.Label;
					holder.DateTimeLabelView.Text = logItem.DateTimeLabel;
					holder.StatusLabelView.Text = logItem.StatusLabel;
					holder.AmbientLightLabelView.Text = logItem.AmbientLightLabel;
					holder.StatusLabelView.Visibility = ViewStates.Visible;
					holder.AmbientLightLabelView.Visibility = ViewStates.Visible;
				}
				else if (detailItem != null)
				{
					// A detail row shows its value in the second column; the last two are hidden.
					holder.LabelView.Text = detailItem.Label;
					holder.DateTimeLabelView.Text = detailItem.Sublabel;
					holder.StatusLabelView.Visibility = ViewStates.Gone;
					holder.AmbientLightLabelView.Visibility = ViewStates.Gone;
				}
			}
			return convertView;
		}
	}
}
