using System;
using System.Collections.Generic;

namespace FenbeTra
{
    /// <summary>
    /// A device's stored scripts as the gateway sends them (Get*Commands replies), one script per state.
    /// </summary>
    public class CalvonexProgrammingModeHandler
    {
        public List<string> States { get; set; }
    }

    /// <summary>Wireless sensor scripts.</summary>
    public class CalvonexProgrammingModeHandler_WS : CalvonexProgrammingModeHandler
    {
    }

    /// <summary>Wireless alarm (IO interface) scripts.</summary>
    public class CalvonexProgrammingModeHandler_WA : CalvonexProgrammingModeHandler
    {
    }

    /// <summary>
    /// Pocket remote scripts: PRStates holds 5 buttons, each [short press, long press].
    /// </summary>
    public class CalvonexProgrammingModeHandler_PR : CalvonexProgrammingModeHandler
    {
        public List<List<string>> PRStates { get; set; }
    }
}
