/*
 * Holds a per-switch state for every switch of one smart switch, found by serial number. Parse
 * fills the states from command tokens, and ToScript writes them back in decimal. ToDesc and
 * ToDescLess turn them into text, using the switch registry when the serial number is found. Clone
 * makes a copy with its own state list, and Invert flips on and off in such a copy, so the
 * original stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTra
{
	public class CalvonexProgrammingMode_ToggleAllSwitches : CalvonexProgrammingMode
	{
		public string SerialNo { get; set;}
		public int TotalSwitch { get; set; }
		/// <summary>
		/// One entry per switch, at index 0 to TotalSwitch - 1. The descriptions read 1 as on, 2 as
		/// off and 255 as ignore. The value 0 marks a token that was missing, and -1 marks one that
		/// could not be parsed.
		/// </summary>
		public List<int> FirelevelStates { get; set; }
		public CalvonexProgrammingMode_ToggleAllSwitches ()
		{
		}
		/// <summary>
		/// Token 1 is the serial number, token 2 the switch count, and tokens 3 onward the states.
		/// A count that is not a number makes int.Parse throw. A count larger than the number of
		/// state tokens fills the remaining switches with 0. A count of zero or less leaves the
		/// list empty.
		/// </summary>
		public override bool Parse(List<string> commandParams ) {
			if (commandParams.Count < 4 )
				return false;

			SerialNo = commandParams[1];
			TotalSwitch = int.Parse (commandParams[2]);
			FirelevelStates = new List<int>();
			FirelevelStates.Clear();
			for (int i = 0 ; i < TotalSwitch; i++) {
				FirelevelStates.Add (-1);
				if (commandParams.Count <= 3 + i) {
					FirelevelStates[i] = 0;
				}else {
					try {
						FirelevelStates[i] = int.Parse (commandParams [3 + i]);
					}catch {
						FirelevelStates[i] = -1;
					}
					// A token that fails as a decimal is retried as hex. For example, "FF" fails
					// as a decimal, then parses as hex to 255. A token that fails both ways stays
					// -1.
					if (FirelevelStates[i] == -1) {
						try {
							FirelevelStates[i] = int.Parse (commandParams [3 + i],System.Globalization.NumberStyles.AllowHexSpecifier);
						}catch {
							FirelevelStates[i] = -1;
						}
					}
				}
			}
			return true;
		}
		public override string ToScript() {
			// For example, states [1, 2, 255] give "toggleallswitches SN 3 1 2 255". Parse reads
			// these numbers back as decimal.
			string result = string.Format ("{0} {1} {2}", "toggleallswitches", SerialNo, TotalSwitch );
			for (int i = 0; i < TotalSwitch; i++) {
				result += string.Format(" {0}", FirelevelStates[i]);
			}
			return result;
		}
		public override string ToDesc() {
			string switchOnList = string.Empty;
			string switchOffList = string.Empty;
			string switchIgnoreList = string.Empty;

			// Builds comma lists of 1-based switch numbers for each state. For example, states [1,
			// 1, 2] give on "1, 2" and off "3". These lists are used only in the two fallback
			// branches below.
			for (int i = 0; i < TotalSwitch; i++) {
				if (FirelevelStates[i] == 1) {
					switchOnList = string.IsNullOrEmpty(switchOnList)? (i+1).ToString() : string.Format("{0}, {1}", switchOnList, (i+1));
				}
				else if (FirelevelStates[i] == 2) {
					switchOffList = string.IsNullOrEmpty(switchOffList)? (i+1).ToString() : string.Format("{0}, {1}", switchOffList, (i+1));
				}
				else if (FirelevelStates[i] == 255) {
					switchIgnoreList = string.IsNullOrEmpty(switchIgnoreList)? (i+1).ToString() : string.Format("{0}, {1}", switchIgnoreList, (i+1));
				}
			}

			string result = string.Empty;
			CalvonexSmartSwitch sw = CalvonexSmartSwitch.FindSmartSwitchBySerialNo (SerialNo);
			// The serial number is unknown, so the text comes from the number lists. When several
			// assignments apply, the last one wins, and " (!)" is appended.
			if (sw == null) {
				result = string.Format("Toggle Smart Switch for");
				if (string.IsNullOrEmpty(switchIgnoreList)) {
					result = string.Format("Switch: {0} Remain Unchanged", switchIgnoreList);
				} else {
					if (!string.IsNullOrEmpty(switchOnList)) {
						result = string.Format("Switch : {0} to On",switchOnList);
					}
					if (!string.IsNullOrEmpty(switchOffList)) {
						result = string.Format("Switch : {0} to Off", switchOffList);
					}
				} 
				return string.Format("{0} (!)", result);
			}
			List<CalvonexSmartButton> swList = sw.SwitchList;
			// The switch was found, but its first entry is null, so the number lists are used
			// again, without the " (!)" marker.
			if (swList[0] == null) {
				result = string.Format ("Toggle Smart Switch of Serial Number {0} for", sw.UserSerialNo);
				if (string.IsNullOrEmpty(switchIgnoreList)) {
					result = string.Format("Switch: {0} Remain Unchanged", switchIgnoreList);
				} else {
					if (!string.IsNullOrEmpty(switchOnList)) {
						result = string.Format("Switch : {0} to On",switchOnList);
					}
					if (!string.IsNullOrEmpty(switchOffList)) {
						result = string.Format("Switch : {0} to Off", switchOffList);
					}
				} 
				return result;
			}

			// From here on, SwitchList must hold at least TotalSwitch non-null entries. The on and
			// off variables are reused as the words "on" and "off". Only Name, ChannelNo and
			// ZoneNo appear in the text, for example "Toggle on Lamp (Channel 3, Zone 1)", with
			// entries joined by ", ".
			for (int i = 0; i < TotalSwitch; i++) {
				if ( !string.IsNullOrEmpty(result))
					result += ", ";
				switch (FirelevelStates [i]) {
				case 1: 
					switchOnList = "on";
					result += string.Format ("Toggle {0} {1} (Channel {4}, Zone {5})", switchOnList ,  swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				case 2:
					switchOffList = "off";
					result += string.Format ("Toggle {0} {1} (Channel {4}, Zone {5})", switchOffList ,  swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				case 255:
					result += string.Format ("Ignore {0} (Channel {3}, Zone {4})", swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				default:
					// Any state other than 1, 2 or 255 lands here, including the 0 for a missing
					// token and the -1 for a failed parse.
					result += string.Format ("Unknown Toggle Mode for Switch {0}({1}).", (i + 1), swList [i].Name);
					break;
				}
			}

			return result;
		}
		/// <summary>
		/// Builds the same text as ToDesc, step for step.
		/// </summary>
		public override string ToDescLess() {
			string switchOnList = string.Empty;
			string switchOffList = string.Empty;
			string switchIgnoreList = string.Empty;

			for (int i = 0; i < TotalSwitch; i++) {
				if (FirelevelStates[i] == 1) {
					switchOnList = string.IsNullOrEmpty(switchOnList)? (i+1).ToString() : string.Format("{0}, {1}", switchOnList, (i+1));
				}
				else if (FirelevelStates[i] == 2) {
					switchOffList = string.IsNullOrEmpty(switchOffList)? (i+1).ToString() : string.Format("{0}, {1}", switchOffList, (i+1));
				}
				else if (FirelevelStates[i] == 255) {
					switchIgnoreList = string.IsNullOrEmpty(switchIgnoreList)? (i+1).ToString() : string.Format("{0}, {1}", switchIgnoreList, (i+1));
				}
			}

			string result = string.Empty;
			CalvonexSmartSwitch sw = CalvonexSmartSwitch.FindSmartSwitchBySerialNo (SerialNo);
			if (sw == null) {
				result = string.Format("Toggle Smart Switch for");
				if (string.IsNullOrEmpty(switchIgnoreList)) {
					result = string.Format("Switch: {0} Remain Unchanged", switchIgnoreList);
				} else {
					if (!string.IsNullOrEmpty(switchOnList)) {
						result = string.Format("Switch : {0} to On",switchOnList);
					}
					if (!string.IsNullOrEmpty(switchOffList)) {
						result = string.Format("Switch : {0} to Off", switchOffList);
					}
				} 
				return string.Format("{0} (!)", result);
			}
			List<CalvonexSmartButton> swList = sw.SwitchList;
			if (swList[0] == null) {
				result = string.Format ("Toggle Smart Switch of Serial Number {0} for", sw.UserSerialNo);
				if (string.IsNullOrEmpty(switchIgnoreList)) {
					result = string.Format("Switch: {0} Remain Unchanged", switchIgnoreList);
				} else {
					if (!string.IsNullOrEmpty(switchOnList)) {
						result = string.Format("Switch : {0} to On",switchOnList);
					}
					if (!string.IsNullOrEmpty(switchOffList)) {
						result = string.Format("Switch : {0} to Off", switchOffList);
					}
				} 
				return result;
			}

			for (int i = 0; i < TotalSwitch; i++) {
				if ( !string.IsNullOrEmpty(result))
					result += ", ";
				switch (FirelevelStates [i]) {
				case 1: 
					switchOnList = "on";
					result += string.Format ("Toggle {0} {1} (Channel {4}, Zone {5})", switchOnList ,  swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				case 2:
					switchOffList = "off";
					result += string.Format ("Toggle {0} {1} (Channel {4}, Zone {5})", switchOffList ,  swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				case 255:
					result += string.Format ("Ignore {0} (Channel {3}, Zone {4})", swList[i].Name , swList[i].FloorName, swList[i].LocationName , swList[i].ChannelNo, swList[i].ZoneNo);
					break;
				default:
					result += string.Format ("Unknown Toggle Mode for Switch {0}({1}).", (i + 1), swList [i].Name);
					break;
				}
			}

			return result;
		}
		public override bool Undo() {
			return false;
		}
		public override void Send() {
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Clone() {
			// The state list is copied into a new List, so Invert can change the clone without
			// touching this instance.
			return new CalvonexProgrammingMode_ToggleAllSwitches () {
				SerialNo = this.SerialNo,
				TotalSwitch = this.TotalSwitch,
				FirelevelStates = this.FirelevelStates == null ? null : new List<int> (this.FirelevelStates)
			};
		}
		/// <summary>
		/// Maps 1 to 2, 2 to 1, and every other state to 255. For example, [1, 2, 0] becomes [2, 1,
		/// 255]. It reads this instance's states and writes only the clone's.
		/// </summary>
		public override CalvonexProgrammingMode Invert() {
			CalvonexProgrammingMode_ToggleAllSwitches s = this.Clone () as CalvonexProgrammingMode_ToggleAllSwitches;
			if (s == null)
				return null;
			for (int i = 0; i < TotalSwitch; i++) {
				switch (FirelevelStates[i]) {
				case 1 : s.FirelevelStates[i] = 2; break;
				case 2 : s.FirelevelStates [i] = 1; break;
				default : s.FirelevelStates[i] = 255; break;
				}
			}
			return s;
		}
	}
}
