using System.Collections.Generic;
using FenbeTra;

namespace BraleFen
{
    public partial class SWAProgrammingFragment
    {
        /// <summary>
        /// Sends every page's script, in page order, which is the order of the states the gateway
        /// sent. The same payload is kept in retryCommand for the Retry buttons.
        /// </summary>
        private void ApplyNewCommands()
        {
            // No pages until the gateway's states have arrived, and nothing to send then.
            if (cachedAdapter == null || cachedAdapter.Count == 0)
                return;

            var states = new List<string>();
            for (var i = 0; i < cachedAdapter.Count; i++)
            {
                states.Add(cachedAdapter.GenerateCommands(i));
            }

            retryCommand = CalvonexCommands.SetIOInterfaceCommands_Command(WirelessAlarm.SerialNo, states);
            CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
        }
    }
}
