/*
 * Represents one scripted command that sets an alarm-trigger fire level for every switch of a
 * smart switch, plus an optional beep flag. Parse fills SerialNo, TotalSwitch, Firelevels and
 * EnableBeep from a token list, and ToScript writes them back in the same order. ToDesc and
 * ToDescLess turn the levels into readable text, naming each button through the smart switch that
 * CalvonexSmartSwitch.FindSmartSwitchBySerialNo returns for SerialNo. Clone copies the level list,
 * and Invert builds on Clone to swap on and off levels. Parse must run before the other methods,
 * since they index Firelevels up to TotalSwitch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTra
{
    public class CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel : CalvonexProgrammingMode
    {
        public string SerialNo { get; set; } // serial no for reserved for future console

        public int TotalSwitch { get; set; } // number of switch
        /// <summary>
        /// Holds one level per switch, Firelevels[i] for switch i + 1. The description methods read
        /// 1 to 99 as dimmed, 100 as on, 0 or less as off, and above 100 as a group left out of the
        /// per-switch text and kept as is by Invert.
        /// </summary>
        public List<int> Firelevels { get; set; } // a list of firelevels for a module existing
        /// <summary>
        /// Set from the optional token after the levels; any nonzero integer gives true, and it is
        /// false when that token is absent.
        /// </summary>
        public bool EnableBeep { get; set; }

        public CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel()
        {
            
        }

        /// <summary>
        /// Reads tokens laid out as: index 0 the command word (not read), 1 the serial number, 2
        /// the switch count, then one level per switch, then an optional beep flag. Example: [cmd,
        /// "S1", "3", "100", "0", "50", "1"] gives TotalSwitch 3, Firelevels [100, 0, 50] and
        /// EnableBeep true.
        /// </summary>
        public override bool Parse(List<string> commandParams)
        {
            // invalid number of params
            if (commandParams.Count < 4)
                return false;

            SerialNo = commandParams[1];
            // int.Parse throws for a non-integer count, and Parse does not catch it, so the caller
            // gets the exception rather than false.
            TotalSwitch = int.Parse(commandParams[2]);
            // A fresh list on each call means parsing again does not append to an earlier result.
            Firelevels = new List<int>();
            Firelevels.Clear();

            for (int i = 0; i < TotalSwitch; i++)
            {
                // Adds a placeholder slot so index i exists before it is assigned on the next
                // line.
                Firelevels.Add(-1);
                Firelevels[i] = int.Parse(commandParams[3 + i]); // assume doesn't have thousand separator. So, the comma can be used as separator later
            }

            // The beep flag is read only when a token remains after the TotalSwitch levels, e.g.
            // index 6 when TotalSwitch is 3.
            if (commandParams.Count > (3 + TotalSwitch))
            {
                string beepStr = commandParams[3 + TotalSwitch];

                // The flag is written as an integer, so "0" gives false and "1" or any other
                // nonzero value gives true; a non-integer throws.
                EnableBeep = Convert.ToBoolean(int.Parse(beepStr));
            }
            else
                EnableBeep = false;

            return true;
        }
        /// <summary>
        /// Emits command word, serial, count, each level and the beep flag as 0 or 1, separated by
        /// single spaces, e.g. "setallalarmtriggerfirelevel S1 3 100 0 50 1". The flag is always
        /// written, so a command parsed without one comes back with a trailing 0.
        /// </summary>
        public override string ToScript()
        {
            string retval = string.Empty;

            retval = string.Format("{0} {1} {2}", "setallalarmtriggerfirelevel", SerialNo, TotalSwitch);

            for (int i = 0; i < TotalSwitch; i++)
            {
                retval += string.Format(" {0}", Firelevels[i]);
            }

            retval += string.Format(" {0}", Convert.ToInt32(EnableBeep));

            return retval;
        }
        /// <summary>
        /// Sorts switches into groups by level, then returns grouped text when the smart switch or
        /// its first button is missing, and otherwise describes each switch by its button's mode
        /// and names.
        /// </summary>
        public override string ToDesc()
        {
            string switchOn = string.Empty;
            string switchOff = string.Empty;
            string dim = string.Empty;
            string fanAccel = string.Empty;

            // Switch numbers here are i + 1. Example with levels [100, 0, 50]: switchOn becomes
            // "1", switchOff "2" and dim "Switch : 3 to 50%"; later dimmed switches are appended
            // as ", n to x%".
            for (int i = 0; i < TotalSwitch; i++)
            {
                if (Firelevels[i] > 100)
                {
                    fanAccel = string.IsNullOrEmpty(fanAccel) ? (i + 1).ToString() : string.Format("{0}, {1}", fanAccel, i + 1);
                }
                else if (Firelevels[i] > 0)
                {
                    if (Firelevels[i] < 100)
                        dim = string.IsNullOrEmpty(dim) ? string.Format("Switch : {0} to {1}%", (i + 1), Firelevels[i]) : string.Format("{0}, {1} to {2}%", dim, (i + 1), Firelevels[i]);
                    else
                        switchOn = string.IsNullOrEmpty(switchOn) ? (i + 1).ToString() : string.Format("{0}, {1}", switchOn, i + 1);

                }
                else
                {
                    // Zero and negative levels both land in the off group.
                    switchOff = string.IsNullOrEmpty(switchOff) ? (i + 1).ToString() : string.Format("{0}, {1}", switchOff, i + 1);
                }
            }

            string retval = string.Empty;
            // The lookup by SerialNo decides which of three outputs is built; null means no known
            // smart switch carries this serial.
            CalvonexSmartSwitch ss = CalvonexSmartSwitch.FindSmartSwitchBySerialNo(SerialNo);

            // Without a smart switch only the grouped switch numbers are available, and the result
            // gets a trailing " (!)".
            if (ss == null)
            {
                retval = string.Format("Turn Smart Switch for");
                if (!string.IsNullOrEmpty(switchOn))
                {
                    retval = string.Format("Switch : {0} to 100%", switchOn);
                }
                if (!string.IsNullOrEmpty(switchOff))
                {
                    retval = string.Format("Switch : {0} to 0%", switchOff);
                }
                if (!string.IsNullOrEmpty(dim))
                {
                    retval += dim;
                }
                return string.Format("{0} (!)", retval);
            }

            // SwitchList is indexed with the same i as Firelevels, so it must hold at least
            // TotalSwitch entries for the loop below.
            List<CalvonexSmartButton> ssButtons = ss.SwitchList;

            // A null first button takes the grouped-text path, which names the switch by its
            // UserSerialNo instead of per-button names.
            if (ssButtons[0] == null)
            {
                retval = string.Format("Turn Smart Switch of Serial Number {0} for", ss.UserSerialNo);
                if (!string.IsNullOrEmpty(switchOn))
                {
                    retval = string.Format("Switch : {0} to 100%", switchOn);
                }
                if (!string.IsNullOrEmpty(switchOff))
                {
                    retval = string.Format("Switch : {0} to 0%", switchOff);
                }
                if (!string.IsNullOrEmpty(dim))
                {
                    retval += dim;
                }
                return retval;
            }

            // Each switch whose level is 0 to 100 adds one entry, joined by ", "; levels above 100
            // or below 0 add nothing.
            for (int i = 0; i < TotalSwitch; i++)
            {
                if (Firelevels[i] >= 0 && Firelevels[i] <= 100)
                {
                    if (!string.IsNullOrEmpty(retval))
                        retval += ", ";

                    // SwitchMode picks the wording: 4 autogate, 0 and 128 on or off, 1 dimmer with
                    // percent, 2 speed; any other value gives an unknown-mode entry with the
                    // switch number and button name.
                    switch (ssButtons[i].SwitchMode)
                    {
                        case 4:
                            // The format skips indices 1 and 2, so floor and location names are
                            // passed but only name, channel and zone appear.
                            retval += string.Format("Autogate ON {0} (Channel {3}, Zone {4})"
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                            break;
                        case 0:
                        case 128:
                            {
                                // Any level from 1 to 100 is reported as on; only 0 is off, since
                                // negatives never reach this loop.
                                string switchLevel = Firelevels[i] > 0 ? "on" : "off";
                                retval += string.Format("Turn {0} {1} (Channel {4}, Zone {5})"
                                                    , switchLevel
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                                break;
                            }
                        case 1:
                            {
                                string switchLevel = Firelevels[i] > 0 ? "on" : "off";
                                // Example: level 40 on a dimmer named Lamp, channel 2, zone 1
                                // gives "Dimmer on to 40% brightness Lamp (Channel 2, Zone 1)".
                                retval += string.Format("Dimmer {0} to {1}% brightness {2} (Channel {5}, Zone {6})"
                                                    , switchLevel
                                                    , Firelevels[i]
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                                break;
                            }
                        case 2:
                            retval += string.Format("Turn {0} to speed {1} (Channel {4}, Zone {5})"
                                                    , ssButtons[i].Name
                                                    , Firelevels[i]
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                            break;
                        default:
                            retval += string.Format("Unknown switch mode for Switch {0}({1}).", (i + 1), ssButtons[i].Name);
                            break;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Produces the same text as ToDesc for every input, including the " (!)" suffix when no
        /// smart switch is found.
        /// </summary>
        public override string ToDescLess()
        {
            string switchOn = string.Empty;
            string switchOff = string.Empty;
            string dim = string.Empty;
            string fanAccel = string.Empty;

            for (int i = 0; i < TotalSwitch; i++)
            {
                if (Firelevels[i] > 100)
                {
                    fanAccel = string.IsNullOrEmpty(fanAccel) ? (i + 1).ToString() : string.Format("{0}, {1}", fanAccel, i + 1);
                }
                else if (Firelevels[i] > 0)
                {
                    if (Firelevels[i] < 100)
                        dim = string.IsNullOrEmpty(dim) ? string.Format("Switch : {0} to {1}%", (i + 1), Firelevels[i]) : string.Format("{0}, {1} to {2}%", dim, (i + 1), Firelevels[i]);
                    else
                        switchOn = string.IsNullOrEmpty(switchOn) ? (i + 1).ToString() : string.Format("{0}, {1}", switchOn, i + 1);

                }
                else
                {
                    switchOff = string.IsNullOrEmpty(switchOff) ? (i + 1).ToString() : string.Format("{0}, {1}", switchOff, i + 1);
                }
            }

            string retval = string.Empty;
            CalvonexSmartSwitch ss = CalvonexSmartSwitch.FindSmartSwitchBySerialNo(SerialNo);

            if (ss == null)
            {
                retval = string.Format("Turn Smart Switch for");
                if (!string.IsNullOrEmpty(switchOn))
                {
                    retval = string.Format("Switch : {0} to 100%", switchOn);
                }
                if (!string.IsNullOrEmpty(switchOff))
                {
                    retval = string.Format("Switch : {0} to 0%", switchOff);
                }
                if (!string.IsNullOrEmpty(dim))
                {
                    retval += dim;
                }
                return string.Format("{0} (!)", retval);
            }

            List<CalvonexSmartButton> ssButtons = ss.SwitchList;

            if (ssButtons[0] == null)
            {
                retval = string.Format("Turn Smart Switch of Serial Number {0} for", ss.UserSerialNo);
                if (!string.IsNullOrEmpty(switchOn))
                {
                    retval = string.Format("Switch : {0} to 100%", switchOn);
                }
                if (!string.IsNullOrEmpty(switchOff))
                {
                    retval = string.Format("Switch : {0} to 0%", switchOff);
                }
                if (!string.IsNullOrEmpty(dim))
                {
                    retval += dim;
                }
                return retval;
            }

            for (int i = 0; i < TotalSwitch; i++)
            {
                if (Firelevels[i] >= 0 && Firelevels[i] <= 100)
                {
                    if (!string.IsNullOrEmpty(retval))
                        retval += ", ";

                    switch (ssButtons[i].SwitchMode)
                    {
                        case 4:
                            retval += string.Format("Autogate ON {0} (Channel {3}, Zone {4})"
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                            break;
                        case 0:
                        case 128:
                            {
                                string switchLevel = Firelevels[i] > 0 ? "on" : "off";
                                retval += string.Format("Turn {0} {1} (Channel {4}, Zone {5})"
                                                    , switchLevel
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                                break;
                            }
                        case 1:
                            {
                                string switchLevel = Firelevels[i] > 0 ? "on" : "off";
                                retval += string.Format("Dimmer {0} to {1}% brightness {2} (Channel {5}, Zone {6})"
                                                    , switchLevel
                                                    , Firelevels[i]
                                                    , ssButtons[i].Name
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                                break;
                            }
                        case 2:
                            retval += string.Format("Turn {0} to speed {1} (Channel {4}, Zone {5})"
                                                    , ssButtons[i].Name
                                                    , Firelevels[i]
                                                    , ssButtons[i].FloorName
                                                    , ssButtons[i].LocationName
                                                    , ssButtons[i].ChannelNo
                                                    , ssButtons[i].ZoneNo);
                            break;
                        default:
                            retval += string.Format("Unknown switch mode for Switch {0}({1}).", (i + 1), ssButtons[i].Name);
                            break;
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Stil not implement Undo
        /// </summary>
        /// <returns></returns>
        public override bool Undo()
        {
            return false;

        }
        public override void Send()
        {
        }
        /// <summary>
        /// Copies every field; Firelevels gets its own list, so changing the copy's levels, as
        /// Invert does, leaves this command unchanged.
        /// </summary>
        public override CalvonexProgrammingMode Clone()
        {
            return new CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel()
            {
                SerialNo = this.SerialNo,
                TotalSwitch = this.TotalSwitch,
                Firelevels = this.Firelevels == null ? null : new List<int>(this.Firelevels),
                EnableBeep = this.EnableBeep
            };
        }
        /// <summary>
        /// Returns a copy with on and off swapped: above 100 is kept, 1 to 100 becomes 0, and 0 or
        /// less becomes 100. Example: [150, 60, 0, -1] gives [150, 0, 100, 100]. SerialNo and
        /// EnableBeep carry over unchanged.
        /// </summary>
        public override CalvonexProgrammingMode Invert()
        {
            CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel inv = Clone() as CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel; // already checked for class type

            for (int i = 0; i < TotalSwitch; i++)
            {
                if (inv == null)
                    return null;

                // Reads this command's levels and writes into the copy's separate list, so the
                // original keeps its values.
                if (Firelevels[i] > 100)
                {
                    inv.Firelevels[i] = Firelevels[i];
                }
                else
                {
                    inv.Firelevels[i] = Firelevels[i] > 0 ? 0 : 100;
                }
            }
            return inv;
        }
    }
}
