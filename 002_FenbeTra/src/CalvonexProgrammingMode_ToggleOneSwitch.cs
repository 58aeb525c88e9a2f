/*
 * Parses a command that toggles one numbered switch on a smart switch and writes it back as a
 * "toggleoneswitch" script line. Its description names the switch when the registry finds its
 * serial number. Send does nothing, Clone throws, and Invert returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTra
{
	public class CalvonexProgrammingMode_ToggleOneSwitch : CalvonexProgrammingMode
	{
		public string SerialNo { get; private set; }
		public int SwitchNo { get; private set; }
		public CalvonexProgrammingMode_ToggleOneSwitch ()
		{
		}
		/// <summary>
		/// Token 1 is the serial number and token 2 the switch number. A switch number that is not
		/// a number makes int.Parse throw.
		/// </summary>
		public override bool Parse(List<string> commandParams ) {

			if (commandParams.Count < 3 )
				return false;
			SerialNo = commandParams[1];
			SwitchNo = int.Parse (commandParams[2]);
			return true;
		}
		public override string ToScript() {
			return string.Format("{0} {1} {2}", "toggleoneswitch", SerialNo, SwitchNo);
		}
		public override string ToDesc() {
			CalvonexSmartSwitch sw = CalvonexSmartSwitch.FindSmartSwitchBySerialNo (SerialNo);
			if (sw == null) {
				return string.Format("Toggle switch {0}", SwitchNo);
			}
			// SwitchNo is 1-based, so switch 1 reads SwitchList[0]. It must lie within the list's
			// range. The text shows the Name, ChannelNo and ZoneNo. When no switch or no entry is
			// found, it falls back to the bare switch number.
			CalvonexSmartButton sb = sw.SwitchList [SwitchNo - 1];
			if (sb != null) {
				return string.Format ("Toggle {0} (Channel {3}, Zone {4})", sb.Name, sb.LocationName, sb.FloorName, sb.ChannelNo, sb.ZoneNo);
			} else {
				return string.Format("Toggle switch {0}", SwitchNo);
			}
		}
		/// <summary>
		/// Gives the same text as ToDesc.
		/// </summary>
		public override string ToDescLess() {
			CalvonexSmartSwitch sw = CalvonexSmartSwitch.FindSmartSwitchBySerialNo (SerialNo);
			if (sw == null) {
				return string.Format("Toggle switch {0}", SwitchNo);
			}
			CalvonexSmartButton sb = sw.SwitchList [SwitchNo - 1];
			if (sb != null) {
				return string.Format ("Toggle {0} (Channel {3}, Zone {4})", sb.Name, sb.LocationName, sb.FloorName, sb.ChannelNo, sb.ZoneNo);
			} else {
				return string.Format("Toggle switch {0}", SwitchNo);
			}
		}
		public override bool Undo() {
			return false;
		}
		public override void Send() {
		}
		public override CalvonexProgrammingMode Clone() {
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Invert() {
			return null;
		}
	}
}
