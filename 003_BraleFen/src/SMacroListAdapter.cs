using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// Adapter for the macro list; a row's button runs its macro (all switches on or all off) and
	/// its label opens the macro's info.
	/// </summary>
	public class SMacroListAdapter : AdvancedAdapter
	{
		public SMacroListAdapter(Activity context, IList<IAdvancedListComponent> items)
			: base(context, items)
		{
		}

		/// <summary>
		/// Lets the favourites adapter draw its macro rows with this adapter.
		/// </summary>
		internal View GetMacroView(int position, View convertView, ViewGroup parent)
		{
			return GetItemView(position, convertView, parent);
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			var data = items[position] as SMacroDataItem;

			// A recycled row of another layout (the favourites list mixes switch rows in) is
			// replaced.
			if (convertView == null || convertView.FindViewById<Button>(Resource.Id.ActivateMacroButton) == null)
			{
				convertView = inflater.Inflate(Resource.Layout.MacroListItem, parent, false);
			}
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			{
				var activateButton = convertView.FindViewById<Button>(Resource.Id.ActivateMacroButton);
				var holder = new SMacroListItemHolder
				{
					LabelView = labelView,
					ActivateMacroButton = activateButton
				};
				if (data != null)
				{
					holder.LabelView.Text = data.Label;
					holder.ActivateMacroButton.Text = "Activate";

					// Both controls carry the row position for the shared handlers; each handler
					// is removed first so a recycled row holds one subscription.
					holder.ActivateMacroButton.Click -= ActivateMacroButtonOnClick;
					holder.LabelView.Click -= LabelViewOnClick;
					using (var tag = new Java.Lang.Integer(position))
					{
						holder.ActivateMacroButton.Tag = tag;
						holder.LabelView.Tag = tag;
					}
					holder.ActivateMacroButton.Click += ActivateMacroButtonOnClick;
					holder.LabelView.Click += LabelViewOnClick;
				}
			}
			return convertView;
		}

		/// <summary>
		/// Releases the row's views and click handlers, then clears the caller's reference.
		/// </summary>
		protected override void DisposeItemView(ref View convertView)
		{
			if (convertView == null) return;
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var activateButton = convertView.FindViewById<Button>(Resource.Id.ActivateMacroButton))
			{
				if (labelView != null) labelView.Click -= LabelViewOnClick;
				if (activateButton != null) activateButton.Click -= ActivateMacroButtonOnClick;
			}
			convertView.Dispose();
			convertView = null;
		}

		/// <summary>
		/// The all-on macro sets every button of every smart switch to 100, any other macro (all
		/// off) to 0, one SetFireLevel command per button.
		/// </summary>
		void ActivateMacroButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var btn = sender as Button;
			if (btn == null || AndroidModalHandler.HasMultiClick(btn)) return;
			var data = items[(int)btn.Tag] as SMacroDataItem;
			var smartData = CalvonexGlobalComponents.SmartDataHandler;
			if (data == null || smartData == null) return;

			var level = data.MacroIndex == SMacroCommand.Config.ALLON ? 100 : 0;
			foreach (var smartSwitch in smartData.SmartSwitchList)
			{
				foreach (var smartButton in smartSwitch.SwitchList)
				{
					CalvonexGlobalComponents.Client.SendCommand(
						CalvonexCommands.SetFireLevelCommand(smartButton.SerialNo, smartButton.SwitchNo, level), true, 15000, 0);
				}
			}
		}

		void LabelViewOnClick(object sender, System.EventArgs eventArgs)
		{
			var view = sender as TextView;
			if (view == null || AndroidModalHandler.HasMultiClick(view)) return;
			new SMacroInfoDialog().Show((context as Activity).FragmentManager, string.Empty);
		}
	}
}
