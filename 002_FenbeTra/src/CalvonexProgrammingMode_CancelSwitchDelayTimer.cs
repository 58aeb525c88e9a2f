/*
 * Script command that cancels the delay timer of one switch, stored as "cancelswitchdelaytimer
 * SERIAL N". Parse and ToScript convert between the word list and that line. The command has no
 * undo or inverse, and Send throws NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace FenbeTra
{
	/// <summary>
	/// Script form is cancelswitchdelaytimer, then serial and switch number.
	/// </summary>
	public class CalvonexProgrammingMode_CancelSwitchDelayTimer : CalvonexProgrammingMode
	{
		public string SerialNo { get; private set; }
		public int SwitchNo { get; private set; }
		public CalvonexProgrammingMode_CancelSwitchDelayTimer ()
		{
		}
		public override bool Parse(List<string> commandParams) {
			int switchNo;
			// A line with fewer than three words, or with a switch number that is not an integer,
			// is rejected and the properties keep their earlier values. For example,
			// "cancelswitchdelaytimer X1 two" gives false.
			if (commandParams.Count < 3 || !int.TryParse(commandParams[2], out switchNo))
				return false;
			SerialNo = commandParams[1];
			SwitchNo = switchNo;
			return true;
		}
		public override string ToScript() {
			return string.Format("{0} {1} {2}", "cancelswitchdelaytimer", SerialNo, SwitchNo);
		}
		public override string ToDesc() {
			return string.Format("Cancel delay timer on switch {0}", SwitchNo);
		}
		public override string ToDescLess() {
			return ToDesc();
		}
		public override bool Undo() {
			return false;
		}
		public override void Send() {
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Clone() {
			return new CalvonexProgrammingMode_CancelSwitchDelayTimer { SerialNo = this.SerialNo, SwitchNo = this.SwitchNo };
		}
		public override CalvonexProgrammingMode Invert() {
			return null;
		}
	}
}
