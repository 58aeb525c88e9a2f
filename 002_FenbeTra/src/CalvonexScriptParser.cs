/*
 * Turns a stored script into command objects, one entry per line that has words. ParseScript
 * splits the lines, SplitWords breaks each line into words, Create picks a command class by the
 * first word, and that object's Parse reads the words. Entries keep line order, with null for an
 * unknown word or a failed parse.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FenbeTra
{
    /// <summary>
    /// Reads a stored script: one command per line, words split on spaces, a word in double quotes may hold spaces
    /// (inside it \r and \n stand for CR and LF, as CalvonexProgrammingMode_SMS writes them). The first word picks the
    /// programming mode. A line with an unknown word or bad parameters gives a null entry.
    /// </summary>
    public static class CalvonexScriptParser
    {
        public static List<CalvonexProgrammingMode> ParseScript(string script)
        {
            var modes = new List<CalvonexProgrammingMode>();
            // A null or empty script gives an empty list, not null.
            if (string.IsNullOrEmpty(script))
            {
                return modes;
            }

            // Both CR and LF split lines and empty entries are dropped, so CRLF, LF and blank
            // lines all work and a CRLF pair yields one line.
            foreach (string line in script.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> words = SplitWords(line);
                // A line of only spaces or tabs has no words and adds no entry.
                if (words.Count == 0)
                {
                    continue;
                }

                CalvonexProgrammingMode mode = Create(words[0]);
                // An exception from a command's Parse is caught, so one bad line gives a null
                // entry instead of ending the whole parse.
                try
                {
                    if (mode != null && !mode.Parse(words))
                    {
                        mode = null;
                    }
                }
                catch (Exception)
                {
                    mode = null;
                }
                modes.Add(mode);
            }
            return modes;
        }

        private static CalvonexProgrammingMode Create(string word)
        {
            // Matching ignores case, so "Beep" and "BEEP" both create a Beep command.
            switch (word.ToLowerInvariant())
            {
                case "toggleoneswitch": return new CalvonexProgrammingMode_Set1Switch();
                case "toggleallswitches": return new CalvonexProgrammingMode_ToggleAllSwitches();
                case "setallfirelevel": return new CalvonexProgrammingMode_SetAllSwitch();
                case "setallalarmtriggerfirelevel": return new CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel();
                case "sms": return new CalvonexProgrammingMode_SMS();
                case "beep": return new CalvonexProgrammingMode_Beep();
                case "setswitchdelaytimer": return new CalvonexProgrammingMode_SetSwitchDelayTimer();
                case "cancelswitchdelaytimer": return new CalvonexProgrammingMode_CancelSwitchDelayTimer();
                default: return null;
            }
        }

        private static List<string> SplitWords(string line)
        {
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                // Spaces and tabs separate words, and runs of them give no empty words.
                if (line[i] == ' ' || line[i] == '\t')
                {
                    i++;
                    continue;
                }
                var word = new StringBuilder();
                if (line[i] == '"')
                {
                    // Reads a quoted word up to the closing quote or the line's end. Backslash-r
                    // and backslash-n become CR and LF, and any other backslash stays as it is. An
                    // empty pair of quotes gives an empty word.
                    for (i++; i < line.Length && line[i] != '"'; i++)
                    {
                        if (line[i] == '\\' && i + 1 < line.Length && (line[i + 1] == 'r' || line[i + 1] == 'n'))
                        {
                            word.Append(line[++i] == 'r' ? '\r' : '\n');
                        }
                        else
                        {
                            word.Append(line[i]);
                        }
                    }
                    // Steps past the closing quote; an unterminated quote simply ends at the
                    // line's end.
                    i++;
                }
                else
                {
                    for (; i < line.Length && line[i] != ' ' && line[i] != '\t'; i++)
                    {
                        word.Append(line[i]);
                    }
                }
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
