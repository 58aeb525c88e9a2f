using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;
using System.Linq;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the smart switch list. The icon of a button row switches it on or off; its
	/// buttons open the dimmer, 24-hour timer, delay timer and details dialogs of that button.
	/// </summary>
	public class SSwitchListAdapter : AdvancedAdapter
	{
		public SSwitchListAdapter(Activity context, IList<IAdvancedListComponent> items)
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
			var data = items[position] as SSwitchDataItem;
			// Section rows (one per smart switch) show only their label.
			if (data == null)
				return base.GetItemView(position, convertView, parent);

			// A recycled row of another layout (a section, or a macro row in the favourites list)
			// is replaced.
			if (convertView == null || convertView.FindViewById<ImageButton>(Resource.Id.H24Button) == null)
			{
				convertView = inflater.Inflate(Resource.Layout.SwitchListItem, parent, false);
			}
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var serialNoView = convertView.FindViewById<TextView>(Resource.Id.SwitchSerialNo))
			using (var multiwayLabel = convertView.FindViewById<TextView>(Resource.Id.MultiwayLabel))
			using (var lockImageView = convertView.FindViewById<ImageView>(Resource.Id.LockImageView))
			{
				var iconView = convertView.FindViewById<ImageButton>(Resource.Id.IconView);
				var dimmerButton = convertView.FindViewById<Button>(Resource.Id.DimmerButton);
				var h24Button = convertView.FindViewById<ImageButton>(Resource.Id.H24Button);
				var delayButton = convertView.FindViewById<ImageButton>(Resource.Id.DelayButton);
				var moreButton = convertView.FindViewById<ImageButton>(Resource.Id.MoreOverflowButton);
				var holder = new SSwitchListItemHolder
				{
					IconView = iconView,
					LabelView = labelView,
					SwitchSerialNo = serialNoView,
					MultiwayLabel = multiwayLabel,
					LockImageView = lockImageView,
					DimmerButton = dimmerButton,
					H24Button = h24Button,
					DelayButton = delayButton,
					MoreOverflowButton = moreButton,
					SSwitchDataItem = data
				};
				holder.LabelView.Text = data.Label;
				holder.SwitchSerialNo.Text = data.SmartButton.UserSerialNo;
				holder.MultiwayLabel.Text = data.MultiwayLabel;
				holder.IconView.SetImageResource(data.Icon);
				holder.LockImageView.SetImageResource(data.LockIcon);
				holder.H24Button.SetImageResource(data.H24Icon);
				holder.DelayButton.SetImageResource(data.DelayIcon);

				// Only dimmers (mode 1) get the dimmer button, showing the current level.
				holder.DimmerButton.Visibility = data.SmartButton.SwitchMode == 1 ? ViewStates.Visible : ViewStates.Gone;
				holder.DimmerButton.Text = string.Format("{0}%", data.SmartButton.FireLevel);

				// Each control carries the row position so the shared handlers find its item;
				// the handler is removed first so a recycled row holds one subscription.
				SetClick(holder.IconView, position, IconViewOnClick);
				SetClick(holder.DimmerButton, position, DimmerButtonOnClick);
				SetClick(holder.H24Button, position, H24ButtonOnClick);
				SetClick(holder.DelayButton, position, DelayButtonOnClick);
				SetClick(holder.MoreOverflowButton, position, MoreOverflowButtonOnClick);
			}
			return convertView;
		}

		/// <summary>
		/// Stores the row position on the control for ClickedItem and subscribes the handler once.
		/// SCommandListAdapter's rows use it too.
		/// </summary>
		internal static void SetClick(View view, int position, System.EventHandler handler)
		{
			view.Click -= handler;
			using (var tag = new Java.Lang.Integer(position))
				view.Tag = tag;
			view.Click += handler;
		}

		/// <summary>
		/// Releases the row's views and click handlers, then clears the caller's reference.
		/// </summary>
		protected override void DisposeItemView(ref View convertView)
		{
			if (convertView == null) return;
			using (var iconView = convertView.FindViewById<ImageButton>(Resource.Id.IconView))
			using (var dimmerButton = convertView.FindViewById<Button>(Resource.Id.DimmerButton))
			using (var h24Button = convertView.FindViewById<ImageButton>(Resource.Id.H24Button))
			using (var delayButton = convertView.FindViewById<ImageButton>(Resource.Id.DelayButton))
			using (var moreButton = convertView.FindViewById<ImageButton>(Resource.Id.MoreOverflowButton))
			{
				if (iconView != null) iconView.Click -= IconViewOnClick;
				if (dimmerButton != null) dimmerButton.Click -= DimmerButtonOnClick;
				if (h24Button != null) h24Button.Click -= H24ButtonOnClick;
				if (delayButton != null) delayButton.Click -= DelayButtonOnClick;
				if (moreButton != null) moreButton.Click -= MoreOverflowButtonOnClick;
			}
			convertView.Dispose();
			convertView = null;
		}

		SSwitchDataItem GetClickedItem(object sender)
		{
			return ClickedItem<SSwitchDataItem>(items, sender);
		}

		/// <summary>
		/// Reads back the row position stored by SetClick; repeated taps give null.
		/// </summary>
		internal static T ClickedItem<T>(IList<IAdvancedListComponent> items, object sender) where T : class
		{
			var view = sender as View;
			if (view == null || AndroidModalHandler.HasMultiClick(view)) return null;
			return items[(int)view.Tag] as T;
		}

		void ShowDialog(DialogFragment dialog)
		{
			dialog.Show((context as Activity).FragmentManager, string.Empty);
		}

		/// <summary>
		/// A switch that is on goes to 0; one that is off goes to 100, or a dimmer back to its
		/// previous level, as the library's current device list holds it (else as the row does).
		/// The list follows the gateway's UpdateData reply.
		/// </summary>
		void IconViewOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			var smartButton = data.SmartButton;
			var smartData = CalvonexGlobalComponents.Client.SmartData;
			if (smartData != null)
				smartButton = smartData.SmartSwitchList.Where(s => s.SerialNo == smartButton.SerialNo).SelectMany(s => s.SwitchList)
					.FirstOrDefault(b => b.SwitchNo == smartButton.SwitchNo) ?? smartButton;
			var level = smartButton.FireLevel > 0
				? 0
				: (smartButton.SwitchMode == 1 && smartButton.PrevFireLevel > 0 ? smartButton.PrevFireLevel : 100);
			CalvonexGlobalComponents.Client.SendCommand(
				CalvonexCommands.SetFireLevelCommand(smartButton.SerialNo, smartButton.SwitchNo, level), true, 15000, 0);
		}

		void DimmerButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			ShowDialog(new SDimmerControlDialog(data.GatewayPosition, data.SmartButton));
		}

		void H24ButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			ShowDialog(new SSwitchControlDialog(data.GatewayPosition, data.SmartButton));
		}

		void DelayButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			ShowDialog(new SDelayDialog(data.SmartButton));
		}

		void MoreOverflowButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			ShowDialog(new SSwitchInfoDialog(data.GatewayPosition, data.SmartButton));
		}
	}
}
