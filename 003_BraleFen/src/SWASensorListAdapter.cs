/*
 * Shows wireless alarm sensors as rows with an icon, a label, one or two sublabels and a zone
 * button. GetItemView fills an inflated or recycled row from the SWASensorListDataItem at its
 * position. It also stores that position as a Java Integer tag on the zone button. The click
 * handler reads the tag back to find the item and opens a zone picker that depends on the alarm
 * model. A picked value sends a command, updates the sensor's Area and relabels every row with the
 * same serial number, then notifies the list. DisposeItemView releases the Java objects a row
 * holds.
 */
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;
using FenbeTra;
using Android.Content;
using Java.Lang;
using Newtonsoft.Json;

namespace BraleFen
{
	public class SWASensorListAdapter : AdvancedAdapter
	{
		CalvonexWirelessAlarm WirelessAlarm { get; set; }

		public SWASensorListAdapter(Context context, IList<IAdvancedListComponent> items, CalvonexWirelessAlarm wirelessAlarm)
			: base(context, items)
		{
			WirelessAlarm = wirelessAlarm;
		}

		public void UpdateData(IList<IAdvancedListComponent> newItem)
		{
			// Only swaps the list; nothing here notifies the view, so rows refresh only when the
			// adapter is next notified.
			base.items = newItem;
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			var data = items[position] as SWASensorListDataItem;

			if (convertView == null)
			{
				convertView = inflater.Inflate(Resource.Layout.CalvonexWASensorListItem, parent, false);
			}
			// The Java peers found here, except the zone button, are disposed at the end of this
			// block, so the holder is only valid inside it.
			using (var iconView = convertView.FindViewById<ImageView>(Resource.Id.IconView))
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var sublabelView = convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			using (var sublabel2View = convertView.FindViewById<TextView>(Resource.Id.SublabelView2))

			{
				var zoneButton = convertView.FindViewById<Button>(Resource.Id.ZoneButton);
				var holder = new SWASensorListItemHolder
				{
					IconView = iconView,
					LabelView = labelView,
					SublabelView = sublabelView,
					Sublabel2View = sublabel2View,
					ZoneButton = zoneButton
				};
				if (data != null)
				{
					holder.LabelView.Text = data.Label;
					holder.IconView.SetImageResource(SWASensorListDataItem.GetSensorIcon(data.Sensor));
					holder.SublabelView.Text = data.Sublabel;

					if (!string.IsNullOrWhiteSpace(data.Sublabel2))
					{
						holder.Sublabel2View.Visibility = ViewStates.Visible;
						holder.Sublabel2View.Text = data.Sublabel2;
					}
					else
						holder.Sublabel2View.Visibility = ViewStates.Gone;

					//Now setup the button
					holder.ZoneButton.Click -= this.ZoneButtonOnClick;
					// A recycled row still carries the previous position's Integer tag, so that
					// Java object is released before a new tag is set.
					if (holder.ZoneButton.Tag != null)
					{
						holder.ZoneButton.Tag.Class.Dispose();
						holder.ZoneButton.Tag.Dispose();
						holder.ZoneButton.Tag = null;
					}

					// The managed wrapper is disposed right after assignment. The button keeps the
					// Java Integer, which the click handler casts back to the position.
					using (var tag = new Integer(position))
						holder.ZoneButton.Tag = tag;

					// Enabled is reset for every row because a recycled view may come from a model
					// 133 row that disabled its button.
					holder.ZoneButton.Enabled = true;
					holder.ZoneButton.Text = data.ButtonLabel;
					// Sensors of model 133 show N/A on a disabled button, so no zone picker can be
					// opened for them.
					if (data.Sensor.Model == 133)
					{
						holder.ZoneButton.Text = "N/A";
						holder.ZoneButton.Enabled = false;
					}

					// Paired with the removal above, so a reused row never holds the handler twice
					// and one click opens one picker.
					holder.ZoneButton.Click += this.ZoneButtonOnClick;
				}
			}
			return convertView;
		}

		/// <summary>
		/// Looks up the same child views as GetItemView. It disposes the icon's drawable, detaches
		/// the click handler and frees the tag, then disposes the row. Through ref, it sets the
		/// caller's reference to null.
		/// </summary>
		protected override void DisposeItemView(ref View convertView)
		{
			if (convertView == null) return;
			using (var iconView = convertView.FindViewById<ImageView>(Resource.Id.IconView))
			using (convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			using (convertView.FindViewById<TextView>(Resource.Id.SublabelView2))
			using (var zoneButton = convertView.FindViewById<Button>(Resource.Id.ZoneButton))
			{
				if (iconView != null && iconView.Drawable != null)
					iconView.Drawable.Dispose();

				if (zoneButton != null)
				{
					zoneButton.Click -= this.ZoneButtonOnClick;
					if (zoneButton.Tag != null)
					{
						zoneButton.Tag.Class.Dispose();
						zoneButton.Tag.Dispose();
						zoneButton.Tag = null;
					}
				}
			}
			convertView.Dispose();
			convertView = null;
		}

		void ZoneButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var btn = sender as Button;
			if (btn == null) return;
			if (AndroidModalHandler.HasMultiClick(btn)) return;
			int position = (int)btn.Tag;
			var data = items[position] as SWASensorListDataItem;
			if (data == null)
				return;

			SPickerDialog pickerDialog;
			// Only alarm models 136 and 144 open a picker, passing 0 and 8 or 0 and 16 as its
			// first two arguments together with the sensor and its current Area. Any other model
			// returns without a dialog.
			if (WirelessAlarm.Model == 136)
			{
				pickerDialog = new SPickerDialog(
					0,
					8,
					data.Sensor,
					data.Sensor.Area,
					SetSensorZoneCommand);
				pickerDialog.SetTitle("SELECT ZONE");
			}
			else if (WirelessAlarm.Model == 144)
			{
				pickerDialog = new SPickerDialog(
					0,
					16,
					data.Sensor,
					data.Sensor.Area,
					SetSensorZoneCommand);
				pickerDialog.SetTitle("SELECT ZONE");
			}
			else
				return;

			// The adapter's context must be an Activity; otherwise the cast yields null here.
			pickerDialog.Show((context as Android.App.Activity).FragmentManager, string.Empty);
		}

		/// <summary>
		/// The command carries the sensor's serial number and the picked value, and the sensor's
		/// Area is set locally to match. The loop relabels every item whose sensor has that serial
		/// number, e.g. picking 3 gives "Zone 3". Both notifications then make the list redraw the
		/// new button labels.
		/// </summary>
		void SetSensorZoneCommand(object sender, NumberValueSetEventArgs numberValueSetEventArgs)
		{
			CalvonexGlobalComponents.Client.SendCommand(
				CalvonexCommands.SetIOInterfacePropSensorListCommand(
					numberValueSetEventArgs.Sensor.SerialNo,
					numberValueSetEventArgs.NumberPicker.Value),
				true);
			numberValueSetEventArgs.Sensor.Area = numberValueSetEventArgs.NumberPicker.Value;

			//Now loop through everything
			for (var idx = 0; idx < items.Count; idx++)
			{
				var data = items[idx] as SWASensorListDataItem;
				if (data != null && data.Sensor.SerialNo == numberValueSetEventArgs.Sensor.SerialNo)
					data.ButtonLabel = string.Format("Zone {0}", numberValueSetEventArgs.NumberPicker.Value);
			}
			this.NotifyDataSetInvalidated();
			this.NotifyDataSetChanged();
		}
	}
}
