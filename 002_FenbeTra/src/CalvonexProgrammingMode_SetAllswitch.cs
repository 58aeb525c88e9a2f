/*
 * Represents a scripted command that sets a level for every switch of a smart switch, without a
 * beep flag. Parse fills SerialNo, TotalSwitch and Firelevels from tokens, recovering from missing
 * or non-decimal level tokens, and ToScript writes them back in decimal. ToDesc and ToDescLess
 * describe the levels, naming each button through the smart switch found by SerialNo; ToDesc adds
 * floor and location names, ToDescLess leaves them out. Clone copies the level list and Invert
 * swaps on and off levels in that copy. The setters are private, so only Parse and Clone assign
 * the properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenbeTra
{
    public class CalvonexProgrammingMode_SetAllSwitch : CalvonexProgrammingMode
    {
        public string SerialNo { get; private set; } // serial no for reserved for future console

        public int TotalSwitch { get; private set; } // number of switch
        /// <summary>
        /// One level per switch, Firelevels[i] for switch i + 1; -1 marks a token that parsed
        /// neither as decimal nor as hex.
        /// </summary>
        public List<int> Firelevels { get; private set; } // a list of firelevels for a module existing

        public CalvonexProgrammingMode_SetAllSwitch() : base()
        {
 
        }
        /// <summary>
        /// Token layout: index 0 command word (not read), 1 serial, 2 switch count, then levels.
        /// Each level token is recovered rather than rejected: a missing token gives 0, a decimal
        /// token its value, otherwise its hex reading or -1. Example: [cmd, "S1", "4", "100", "ff",
        /// "x"] gives [100, 255, -1, 0]. Returns false only for fewer than four tokens.
        /// </summary>
        public override bool Parse(List<string> commandParams)
        {
            // invalid number of params
            if (commandParams.Count < 4)
                return false;

            SerialNo = commandParams[1];
            // A non-integer count still throws from int.Parse; only the level tokens are guarded.
            TotalSwitch = int.Parse(commandParams[2]);
            Firelevels = new List<int>();
            Firelevels.Clear();

            for (int i = 0; i < TotalSwitch; i++)
            {
                Firelevels.Add(-1);

                // Counts above the number of level tokens are allowed here; switches without a
                // token are set to 0, which the descriptions treat as off.
                if (commandParams.Count <= (3 + i))
                {
                    Firelevels[i] = 0;
                }
                else
                {
                    try
                    {
                        // Decimal is tried first, so a token such as "10" means ten, never
                        // sixteen.
                        Firelevels[i] = int.Parse(commandParams[3 + i]); // assume doesn't have thousand separator. So, the comma can be used as separator later
                    }
                    catch { Firelevels[i] = -1; }

                    // -1 doubles as the failure marker, so a literal "-1" token also gets a hex
                    // attempt, which fails and leaves -1.
                    if(Firelevels[i] == -1)
                    {
                       try
                        {
                            // AllowHexSpecifier takes bare hex digits, e.g. "ff" gives 255 and
                            // "1A" gives 26; a value with the top bit set, such as "FFFFFFFF",
                            // reads as a negative int.
                            Firelevels[i] = int.Parse(commandParams[3 + i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture); // assume is neutral
                        }
                        catch { Firelevels[i] = -1; }

                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Writes "setallfirelevel", serial, count and each level in decimal, e.g. "setallfirelevel
        /// S1 4 100 255 -1 0"; hex input comes back as decimal and failed tokens as -1.
        /// </summary>
        public override string ToScript()
        {
            string retval = string.Format("{0} {1} {2}", "setallfirelevel", SerialNo, TotalSwitch);

            for (int i = 0; i < TotalSwitch; i++)
            {
                retval += string.Format(" {0}", Firelevels[i]);
            }

            return retval;
        }
        /// <summary>
        /// Groups switches by level, then returns grouped text when the smart switch or its first
        /// button is missing, and otherwise lists each switch with its mode wording, name, floor,
        /// location, channel and zone.
        /// </summary>
        public override string ToDesc()
        {
            string switchOn = string.Empty;
            string switchOff = string.Empty;
            string dim = string.Empty;
            string fanAccel = string.Empty;
            
            for (int i = 0; i < TotalSwitch; i++)
            {
                // Levels above 100 are gathered apart from the on, off and dim groups.
                if (Firelevels[i] > 100)
                {
                    fanAccel = string.IsNullOrEmpty(fanAccel) ? (i + 1).ToString() : string.Format("{0}, {1}", fanAccel, i + 1);
                }
                else if (Firelevels[i] > 0)
                {
                    // Levels 1 to 99 go to dim with their percent and exactly 100 to on; 0 and
                    // negatives, including the -1 parse marker, fall to off below.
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
            
            // Unlike CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel, the grouped text
            // returned here carries no " (!)" suffix.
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
                return retval;
            }

            // SwitchList must hold at least TotalSwitch buttons, since the loop indexes it with
            // the same i as Firelevels.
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
                // Only levels 0 to 100 produce an entry; -1 markers and values above 100 are
                // skipped, and entries are joined by ", ".
                if (Firelevels[i] >= 0 && Firelevels[i] <= 100)
                {
                    if (!string.IsNullOrEmpty(retval))
                        retval += ", ";

                    // Mode values map to wording: 4 autogate, 0 or 128 on or off, 1 dimmer, 2
                    // speed, anything else an unknown-mode entry with switch number and name.
                    switch (ssButtons[i].SwitchMode)
                    {
                        case 4:
                            retval += string.Format("Autogate ON {0} ({1}, {2}, Channel {3}, Zone {4})"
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
                                // Example: level 100 on a mode 0 button Fan on floor Floor1,
                                // location Hall, channel 3, zone 2 gives "Turn on Fan (Floor1,
                                // Hall, Channel 3, Zone 2)"; level 0 gives "Turn off" instead.
                                retval += string.Format("Turn {0} {1} ({2}, {3}, Channel {4}, Zone {5})"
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
                                retval += string.Format("Dimmer {0} to {1}% brightness {2} ({3}, {4}, Channel {5}, Zone {6})"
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
                            // The button name leads and the raw level is shown as the speed
                            // number.
                            retval += string.Format("Turn {0} to speed {1} ({2}, {3}, Channel {4}, Zone {5})"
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
        /// Same grouping and fallbacks as ToDesc, but each per-switch entry keeps only channel and
        /// zone in parentheses; the format indices skip the floor and location arguments.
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
                return retval;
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
        /// Copies every field; the private setters are reachable because the initializer runs
        /// inside this class. Firelevels gets a new list, so Invert can change the copy without
        /// touching this command.
        /// </summary>
        public override CalvonexProgrammingMode Clone() 
        {
            return new CalvonexProgrammingMode_SetAllSwitch()
            {
                SerialNo = this.SerialNo,
                TotalSwitch = this.TotalSwitch,
                Firelevels = this.Firelevels == null ? null : new List<int>(this.Firelevels)
            };
        }
        /// <summary>
        /// Returns a copy with on and off swapped: levels above 100 keep their value, 1 to 100
        /// become 0, and 0 or less, including -1, become 100. Example: [100, 255, -1, 40] gives [0,
        /// 255, 100, 0].
        /// </summary>
        public override CalvonexProgrammingMode Invert()
        {
            CalvonexProgrammingMode_SetAllSwitch inv = Clone() as CalvonexProgrammingMode_SetAllSwitch; // already checked for class type

            if(inv == null)
                return null;

            for (int i = 0; i < TotalSwitch; i++)
            {
                // The copy's levels still equal the original's when tested, so checking inv or
                // this gives the same branch.
                if (inv.Firelevels[i] > 100)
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
