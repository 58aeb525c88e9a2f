using Android.App;
using Android.Content;
using Newtonsoft.Json;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the wireless sensor list; each row shows the sensor's state icons and a button
	/// that opens the sensor's menu (log, commands, properties).
	/// </summary>
	public class SSensorListAdapter : AdvancedAdapter
	{
		public SSensorListAdapter(Activity context, IList<IAdvancedListComponent> items)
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
			var data = items[position] as SSensorDataItem;

			if (convertView == null)
			{
				convertView = inflater.Inflate(Resource.Layout.SensorListItem, parent, false);
			}
			using (var iconView = convertView.FindViewById<ImageView>(Resource.Id.IconView))
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var sublabelView = convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			using (var serialNoView = convertView.FindViewById<TextView>(Resource.Id.SensorSerialNo))
			using (var tamperImageView = convertView.FindViewById<ImageView>(Resource.Id.TamperImageView))
			using (var batteryImageView = convertView.FindViewById<ImageView>(Resource.Id.BatteryImageView))
			using (var noReportImageView = convertView.FindViewById<ImageView>(Resource.Id.NoReportImageView))
			{
				var moreButton = convertView.FindViewById<ImageButton>(Resource.Id.MoreOverflowButton);
				var holder = new SSensorListItemHolder
				{
					LabelView = labelView,
					SublabelView = sublabelView,
					SensorSerialNo = serialNoView,
					TamperImageView = tamperImageView,
					BatteryImageView = batteryImageView,
					NoReportImageView = noReportImageView,
					MoreOverflowButton = moreButton,
					SSensorDataItem = data
				};
				if (data != null)
				{
					iconView.SetImageResource(data.Icon);
					holder.LabelView.Text = data.Label;
					holder.SublabelView.Text = data.WirelessSensor.ModelName;
					holder.SensorSerialNo.Text = data.WirelessSensor.UserSerialNo;
					// A transparent colour id stands for "no icon" in the three flags below.
					holder.TamperImageView.SetImageResource(data.TamperIcon);
					holder.BatteryImageView.SetImageResource(data.BatteryIcon);
					holder.NoReportImageView.SetImageResource(data.NoReportIcon);

					// The tag stores the row position for the shared click handler; the handler
					// is removed first so a recycled row holds one subscription.
					holder.MoreOverflowButton.Click -= MoreOverflowButtonOnClick;
					using (var tag = new Java.Lang.Integer(position))
						holder.MoreOverflowButton.Tag = tag;
					holder.MoreOverflowButton.Click += MoreOverflowButtonOnClick;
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
			using (var moreButton = convertView.FindViewById<ImageButton>(Resource.Id.MoreOverflowButton))
			{
				if (moreButton != null)
					moreButton.Click -= MoreOverflowButtonOnClick;
			}
			convertView.Dispose();
			convertView = null;
		}

		/// <summary>
		/// The tapped row's menu: its log, its command builder or its properties; the last two get
		/// the sensor as JSON under "jsonData", as the siren page does.
		/// </summary>
		void MoreOverflowButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var btn = sender as ImageButton;
			if (btn == null || AndroidModalHandler.HasMultiClick(btn)) return;
			var data = items[(int)btn.Tag] as SSensorDataItem;
			if (data == null) return;

			var activity = context as Activity;
			var popupMenu = new PopupMenu(activity, btn);
			popupMenu.Menu.Add("Sensor Log");
			popupMenu.Menu.Add("Commands");
			popupMenu.Menu.Add("Properties");
			popupMenu.MenuItemClick += (o, args) =>
			{
				switch (args.Item.TitleFormatted.ToString())
				{
					case "Sensor Log":
						new SSensorLogDialog(data.GatewayPosition, data.WirelessSensor)
							.Show(activity.FragmentManager, string.Empty);
						break;
					case "Commands":
					case "Properties":
						var intent = new Intent(activity, args.Item.TitleFormatted.ToString() == "Commands"
							? typeof(SCommandBuilderActivity) : typeof(SWSPropPreferenceActivity));
						intent.PutExtra("jsonData", JsonConvert.SerializeObject(data.WirelessSensor));
						activity.StartActivity(intent);
						break;
				}
			};
			popupMenu.Show();
		}
	}
}
