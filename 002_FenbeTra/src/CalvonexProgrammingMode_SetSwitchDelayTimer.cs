/*
 * Script command that sets a delay timer on one switch, holding an action value and a time in
 * minutes. Parse reads the four words after the script word, and ToScript writes them back in the
 * same order. Both descriptions show the action by its ETimerDelayAction name. The command has no
 * undo or inverse, and Send throws NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace FenbeTra
{
	/// <summary>
	/// Script form is setswitchdelaytimer, then serial, switch number, action (as SetDelayTimerCommand's, an
	/// ETimerDelayAction value) and minutes.
	/// </summary>
	public class CalvonexProgrammingMode_SetSwitchDelayTimer : CalvonexProgrammingMode
	{
		public string SerialNo { get; private set; }
		public int SwitchNo { get; private set; }
		public int Action { get; private set; }
		public int Minutes { get; private set; }
		public CalvonexProgrammingMode_SetSwitchDelayTimer ()
		{
		}
		public override bool Parse(List<string> commandParams) {
			int switchNo, action, minutes;
			// All three numbers must parse as integers. On any failure false is returned and no
			// property is changed.
			if (commandParams.Count < 5 || !int.TryParse(commandParams[2], out switchNo)
				|| !int.TryParse(commandParams[3], out action) || !int.TryParse(commandParams[4], out minutes))
				return false;
			SerialNo = commandParams[1];
			SwitchNo = switchNo;
			Action = action;
			Minutes = minutes;
			return true;
		}
		public override string ToScript() {
			return string.Format("{0} {1} {2} {3} {4}", "setswitchdelaytimer", SerialNo, SwitchNo, Action, Minutes);
		}
		public override string ToDesc() {
			// Minutes is split into whole hours and the remainder, so 135 shows as "2h 15m".
			return string.Format("{0} in {1}h {2}m", ToDescLess(), Minutes / 60, Minutes % 60);
		}
		public override string ToDescLess() {
			// Action is cast to ETimerDelayAction, so a value with no named member prints as its
			// number.
			return string.Format("Delay timer {0} on switch {1}", (ETimerDelayAction)Action, SwitchNo);
		}
		public override bool Undo() {
			return false;
		}
		public override void Send() {
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Clone() {
			return new CalvonexProgrammingMode_SetSwitchDelayTimer { SerialNo = this.SerialNo, SwitchNo = this.SwitchNo, Action = this.Action, Minutes = this.Minutes };
		}
		public override CalvonexProgrammingMode Invert() {
			return null;
		}
	}
}
