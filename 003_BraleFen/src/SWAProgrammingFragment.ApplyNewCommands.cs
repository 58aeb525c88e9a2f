using FenbeTra;

namespace BraleFen
{
    public partial class SWAProgrammingFragment
    {
        /// <summary>
        /// Sends every page's script (SProgrammingAdapter.GenerateCommands). The same payload is kept
        /// in retryCommand for the Retry buttons.
        /// </summary>
        private void ApplyNewCommands()
        {
            // No pages until the gateway's states have arrived, and nothing to send then.
            if (cachedAdapter == null || cachedAdapter.Count == 0)
                return;

            retryCommand = CalvonexCommands.SetIOInterfaceCommands_Command(WirelessAlarm.SerialNo, cachedAdapter.GenerateCommands());
            CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
        }
    }
}
