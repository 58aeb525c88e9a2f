using Android.App;
using Android.Widget;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using System.Collections.Generic;
using FenbeTra;

namespace BraleFen
{
	/// <summary>
	/// Adapter for one command page: a row per switch shows what the page's script does to it.
	/// The icon steps the level through no change, ON and OFF; the dimmer and delay buttons open
	/// the script dialogs. GenerateCommands writes the rows back as script text.
	/// </summary>
	public class SCommandListAdapter : AdvancedAdapter
	{
		public SCommandListAdapter(Activity context, CalvonexDevice device, IList<IAdvancedListComponent> items)
			: base(context, items)
		{
		}

		protected override View GetItemView(int position, View convertView, ViewGroup parent)
		{
			var data = items[position] as SScriptDataItem;
			// Section rows (one per smart switch) show only their label.
			if (data == null)
				return base.GetItemView(position, convertView, parent);

			if (convertView == null || convertView.FindViewById<ImageButton>(Resource.Id.DelayButton) == null)
			{
				convertView = inflater.Inflate(Resource.Layout.CommandListItem, parent, false);
			}
			using (var labelView = convertView.FindViewById<TextView>(Resource.Id.LabelView))
			using (var sublabelView = convertView.FindViewById<TextView>(Resource.Id.SublabelView))
			{
				var iconView = convertView.FindViewById<ImageButton>(Resource.Id.IconView);
				var dimmerButton = convertView.FindViewById<Button>(Resource.Id.DimmerButton);
				var delayButton = convertView.FindViewById<ImageButton>(Resource.Id.DelayButton);
				iconView.SetImageResource(data.Icon);
				labelView.Text = data.Label;
				sublabelView.Text = GetSummary(data);

				// Only dimmers (mode 1) get the dimmer button.
				dimmerButton.Visibility = data.SmartButton.SwitchMode == 1 ? ViewStates.Visible : ViewStates.Gone;
				dimmerButton.Text = data.Firelevel >= 0 ? string.Format("{0}%", data.Firelevel) : "-";
				delayButton.SetImageResource(data.IsDelayEnabled == EBooleanStatus.Yes ? Resource.Drawable.sw_delay_a : Resource.Drawable.sw_delay);

				SSwitchListAdapter.SetClick(iconView, position, IconViewOnClick);
				SSwitchListAdapter.SetClick(dimmerButton, position, DimmerButtonOnClick);
				SSwitchListAdapter.SetClick(delayButton, position, DelayButtonOnClick);
			}
			return convertView;
		}

		/// <summary>
		/// For example "ON, delay OFF in 1h 30m", "Level 40%" or "No change, cancel delay".
		/// </summary>
		static string GetSummary(SScriptDataItem data)
		{
			var text = data.Firelevel < 0 ? "No change"
				: data.Firelevel == 0 ? "OFF"
				: data.Firelevel == 100 || data.SmartButton.SwitchMode != 1 ? "ON"
				: string.Format("Level {0}%", data.Firelevel);
			if (data.IsDelayEnabled == EBooleanStatus.Yes && data.TotalMinutes.HasValue)
				text += string.Format(", delay {0} in {1}h {2}m", data.DelayOnOff == true ? "ON" : "OFF",
					data.TotalMinutes.Value / 60, data.TotalMinutes.Value % 60);
			else if (data.IsDelayEnabled == EBooleanStatus.No)
				text += ", cancel delay";
			return text;
		}

		/// <summary>
		/// Releases the row's views and click handlers, then clears the caller's reference.
		/// </summary>
		protected override void DisposeItemView(ref View convertView)
		{
			if (convertView == null) return;
			using (var iconView = convertView.FindViewById<ImageButton>(Resource.Id.IconView))
			using (var dimmerButton = convertView.FindViewById<Button>(Resource.Id.DimmerButton))
			using (var delayButton = convertView.FindViewById<ImageButton>(Resource.Id.DelayButton))
			{
				if (iconView != null) iconView.Click -= IconViewOnClick;
				if (dimmerButton != null) dimmerButton.Click -= DimmerButtonOnClick;
				if (delayButton != null) delayButton.Click -= DelayButtonOnClick;
			}
			convertView.Dispose();
			convertView = null;
		}

		SScriptDataItem GetClickedItem(object sender)
		{
			return SSwitchListAdapter.ClickedItem<SScriptDataItem>(items, sender);
		}

		void Refresh()
		{
			NotifyDataSetInvalidated();
			NotifyDataSetChanged();
		}

		/// <summary>
		/// No change goes to ON (a dimmer to its previous level), ON to OFF, OFF back to no change.
		/// </summary>
		void IconViewOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			if (data.Firelevel < 0)
				data.Firelevel = data.SmartButton.SwitchMode == 1 && data.PrevFirelevel > 0 ? data.PrevFirelevel : 100;
			else if (data.Firelevel > 0)
			{
				data.PrevFirelevel = data.Firelevel;
				data.Firelevel = 0;
			}
			else
				data.Firelevel = -1;
			Refresh();
		}

		void DimmerButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			new SScriptDimmerControlDialog(data, (s, e) => Refresh())
				.Show((context as Activity).FragmentManager, string.Empty);
		}

		void DelayButtonOnClick(object sender, System.EventArgs eventArgs)
		{
			var data = GetClickedItem(sender);
			if (data == null) return;
			// The dialog refreshes this adapter when OK is accepted.
			new SScriptDelayDialog(data, this).Show((context as Activity).FragmentManager, string.Empty);
		}

		/// <summary>
		/// One script line per command, for each smart switch in row order: its level command
		/// (the alarm-trigger form with its beep flag if it was loaded that way) when any switch
		/// has a level, -1 standing for a switch left alone; a set or cancel delay line per switch
		/// that has one; then its other loaded commands (beep, toggles of switches left alone) as they were.
		/// </summary>
		public string GenerateCommands()
		{
			var lines = new List<string>();
			var group = new List<SScriptDataItem>();
			foreach (var component in items)
			{
				var data = component as SScriptDataItem;
				if (data == null) continue;
				if (group.Count > 0 && group[0].SmartButton.SmartSwitch != data.SmartButton.SmartSwitch)
				{
					AddGroupCommands(lines, group);
					group.Clear();
				}
				group.Add(data);
			}
			AddGroupCommands(lines, group);
			return string.Join("\n", lines);
		}

		static void AddGroupCommands(List<string> lines, List<SScriptDataItem> group)
		{
			if (group.Count == 0) return;
			var serialNo = group[0].SmartButton.SmartSwitch.SerialNo;

			var levels = new List<int>();
			foreach (var data in group)
				levels.Add(data.Firelevel);

			CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel alarmTrigger = null;
			foreach (var command in group[0].CommandList)
			{
				if (command is CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)
					alarmTrigger = (CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)command;
			}

			if (levels.Exists(level => level >= 0))
			{
				if (alarmTrigger != null)
				{
					lines.Add(new CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel
					{
						SerialNo = serialNo,
						TotalSwitch = levels.Count,
						Firelevels = levels,
						EnableBeep = alarmTrigger.EnableBeep
					}.ToScript());
				}
				else
				{
					var words = new List<string> { "setallfirelevel", serialNo, levels.Count.ToString() };
					levels.ForEach(level => words.Add(level.ToString()));
					lines.Add(ToScript(new CalvonexProgrammingMode_SetAllSwitch(), words));
				}
			}

			foreach (var data in group)
			{
				var switchNo = data.SmartButton.SwitchNo.ToString();
				if (data.IsDelayEnabled == EBooleanStatus.Yes && data.TotalMinutes.HasValue)
				{
					var action = data.DelayOnOff == true ? ETimerDelayAction.On : ETimerDelayAction.Off;
					lines.Add(ToScript(new CalvonexProgrammingMode_SetSwitchDelayTimer(),
						new List<string> { "setswitchdelaytimer", serialNo, switchNo, ((int)action).ToString(), data.TotalMinutes.Value.ToString() }));
				}
				else if (data.IsDelayEnabled == EBooleanStatus.No)
				{
					lines.Add(ToScript(new CalvonexProgrammingMode_CancelSwitchDelayTimer(),
						new List<string> { "cancelswitchdelaytimer", serialNo, switchNo }));
				}
			}

			// Level and delay commands were rebuilt above from the rows; a toggle of a switch whose
			// row sets a level is replaced by that level.
			foreach (var command in group[0].CommandList)
			{
				var toggle = command as CalvonexProgrammingMode_ToggleOneSwitch;
				if (command is CalvonexProgrammingMode_SetAllSwitch
					|| command is CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel
					|| command is CalvonexProgrammingMode_SetSwitchDelayTimer
					|| command is CalvonexProgrammingMode_CancelSwitchDelayTimer
					|| (toggle != null && group.Exists(data => data.SmartButton.SwitchNo == toggle.SwitchNo && data.Firelevel >= 0)))
					continue;
				lines.Add(command.ToScript());
			}
		}

		/// <summary>
		/// Builds the command from its script words, so the line is written by the command itself.
		/// </summary>
		static string ToScript(CalvonexProgrammingMode command, List<string> words)
		{
			command.Parse(words);
			return command.ToScript();
		}
	}
}
