/*
 * Script command that makes one smart switch beep. Parse takes the serial from the second word,
 * and ToScript writes "beep SERIAL" back. ToDesc looks that serial up among the smart switches to
 * show the switch's name. The command has no undo or inverse, and Send throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace FenbeTra
{
	/// <summary>
	/// Script form is beep, then the serial of the smart switch that beeps.
	/// </summary>
	public class CalvonexProgrammingMode_Beep : CalvonexProgrammingMode
	{
		public string SerialNo { get; private set; }
		public CalvonexProgrammingMode_Beep ()
		{
		}
		public override bool Parse(List<string> commandParams) {
			if (commandParams.Count < 2)
				return false;
			SerialNo = commandParams[1];
			return true;
		}
		public override string ToScript() {
			return string.Format("{0} {1}", "beep", SerialNo);
		}
		public override string ToDesc() {
			// When no smart switch has this serial, the description falls back to plain "Beep".
			CalvonexSmartSwitch sw = CalvonexSmartSwitch.FindSmartSwitchBySerialNo (SerialNo);
			return sw == null ? "Beep" : string.Format("Beep {0}", sw.Name);
		}
		public override string ToDescLess() {
			return "Beep";
		}
		public override bool Undo() {
			return false;
		}
		public override void Send() {
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Clone() {
			return new CalvonexProgrammingMode_Beep { SerialNo = this.SerialNo };
		}
		public override CalvonexProgrammingMode Invert() {
			return null;
		}
	}
}
