using System.Collections.Generic;
using FenbeTra;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
	/// <summary>
	/// One switch row of a command page: the level and the delay timer that the page's script sets
	/// for this switch. The dialogs edit these values and the list adapter turns them back into
	/// script commands.
	/// </summary>
	public class SScriptDataItem : AdvancedMenuItem
	{
		/// <summary>
		/// Gets the value as a smart button.
		/// </summary>
		public CalvonexSmartButton SmartButton { get { return Value as CalvonexSmartButton; } }

		/// <summary>
		/// The page's commands for this switch's smart switch, as they were loaded.
		/// </summary>
		public List<CalvonexProgrammingMode> CommandList { get; private set; }

		/// <summary>
		/// None: the script leaves the delay timer alone; No: it cancels it; Yes: it sets it.
		/// </summary>
		public EBooleanStatus IsDelayEnabled { get; set; }
		/// <summary>
		/// The delayed action, true for ON; null when no delay is set.
		/// </summary>
		public bool? DelayOnOff { get; set; }
		public int? TotalMinutes { get; set; }

		/// <summary>
		/// The level the script sets (0 to 100, fan speeds above); -1 when the script sets no level
		/// for this switch.
		/// </summary>
		public int Firelevel { get; set; }
		/// <summary>
		/// The level before the last change; the dimmer dialog starts from it when Firelevel is not
		/// above 0.
		/// </summary>
		public int PrevFirelevel { get; set; }

		/// <summary>
		/// Creates the row of a smart button from the commands of its smart switch. The button's
		/// SmartSwitch must be set, since its place in SwitchList picks its level.
		/// </summary>
		public static SScriptDataItem Create(CalvonexSmartButton smartButton, List<CalvonexProgrammingMode> commandList)
		{
			var idx = new SScriptDataItem
			{
				Value = smartButton,
				Label = smartButton.Name,
				Id = smartButton.SwitchNo,
				Icon = SSwitchDataItem.GetCurrentIcon(smartButton),
				CommandList = commandList,
				IsDelayEnabled = EBooleanStatus.None,
				Firelevel = -1,
				PrevFirelevel = smartButton.FireLevel > 0 ? smartButton.FireLevel : 100
			};

			var buttonIndex = smartButton.SmartSwitch != null ? smartButton.SmartSwitch.SwitchList.IndexOf(smartButton) : -1;

			// Later commands override earlier ones, as they would when the script runs.
			foreach (var command in commandList)
			{
				List<int> levels = null;
				if (command is CalvonexProgrammingMode_SetAllSwitch)
				{
					levels = ((CalvonexProgrammingMode_SetAllSwitch)command).Firelevels;
				}
				else if (command is CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)
				{
					levels = ((CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)command).Firelevels;
				}
				else if (command is CalvonexProgrammingMode_SetSwitchDelayTimer)
				{
					var delay = (CalvonexProgrammingMode_SetSwitchDelayTimer)command;
					if (delay.SwitchNo == smartButton.SwitchNo)
					{
						idx.IsDelayEnabled = EBooleanStatus.Yes;
						idx.DelayOnOff = delay.Action == (int)ETimerDelayAction.On;
						idx.TotalMinutes = delay.Minutes;
					}
				}
				else if (command is CalvonexProgrammingMode_CancelSwitchDelayTimer)
				{
					if (((CalvonexProgrammingMode_CancelSwitchDelayTimer)command).SwitchNo == smartButton.SwitchNo)
					{
						idx.IsDelayEnabled = EBooleanStatus.No;
						idx.DelayOnOff = null;
						idx.TotalMinutes = null;
					}
				}

				// A level that did not parse (-1) is not a level.
				if (levels != null && buttonIndex >= 0 && buttonIndex < levels.Count && levels[buttonIndex] >= 0)
				{
					idx.Firelevel = levels[buttonIndex];
					if (idx.Firelevel > 0)
					{
						idx.PrevFirelevel = idx.Firelevel;
					}
				}
			}

			return idx;
		}
	}
}
