/*
 * Runs a worker thread that drains incoming messages from NetworkComponent.ReceiveQueueCommand and
 * turns each one into events or parsed commands. After a wake-up through threadResetEvent it keeps
 * dequeuing until the socket shuts down, and it blocks on ReceiveCommandQueueController whenever
 * the queue is empty. On a TLS relay link each message is split at the first brace into a text
 * header and a JSON body before decoding; otherwise the whole message is decoded. Decoding either
 * raises restart or disconnect events for matching words, or hands the JSON to
 * CalvonexCommands.Parse. When a paired reply arrives, it also clears the pending send command and
 * signals the timeout controller.
 */
using System;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

namespace FenbeTra
{
    public class ExecuteClientThreadController : ClientThreadController
    {
        protected string ExecuteData { get; set; }
        protected string HeaderData { get; set; }

        public ExecuteClientThreadController() : base("ExecuteClientThread")
        {
        }

        /// <summary>
        /// Only clears ExecuteData. Unlike the connect controller's Close, it does not abort the
        /// thread.
        /// </summary>
        public override void Close()
        {
            ExecuteData = string.Empty;
        }

        protected override void Main()
        {
            if (Thread.CurrentThread.Name != clientThread.Name)
                return;

            // Outer loop: wait for a start signal, then drain messages until the socket shuts
            // down. An exception ends that drain, and the thread goes back to waiting.
            while (isAlive)
            {
                try
                {
                    CalvonexLog.WriteLog(this, String.Format("{0} - Execute Ready to start", clientThread.Name), ELogType.Normal);

                    IsRunning = false;
                    threadResetEvent.WaitOne();
                    IsRunning = true;

                    CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) IsSocketShutDown? {1}", clientThread.Name, NetworkComponent.IsSocketShutDown), ELogType.Normal);

                    while (!NetworkComponent.IsSocketShutDown)
                    {
                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) NetworkComponent.ReceiveQueueCommand.Count? {1}", clientThread.Name, NetworkComponent.ReceiveQueueCommand.Count), ELogType.Normal);
                        if (NetworkComponent.ReceiveQueueCommand.Count <= 0)
                        {
                            ExecuteData = string.Empty;
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ReceiveCommandQueueController.WaitOne()", clientThread.Name), ELogType.Normal);
                            // Blocks until ReceiveCommandQueueController is signalled, then loops
                            // to recheck the shutdown flag and the count.
                            NetworkComponent.ReceiveCommandQueueController.WaitOne();
                        }
                        else
                        {
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ... ) ReceiveQueueCommand.Dequeue()", clientThread.Name), ELogType.Normal);
                            // Count is read outside the lock. Only the Dequeue itself takes a lock
                            // on the queue object.
                            lock (NetworkComponent.ReceiveQueueCommand) ExecuteData = NetworkComponent.ReceiveQueueCommand.Dequeue();

                            // The logged copy is cut to its first 200 characters.
                            CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) ExecuteData? {1}", clientThread.Name, ExecuteData.Length > 200 ? ExecuteData.Substring(0, 200) : ExecuteData), ELogType.Normal);
                            if (!String.IsNullOrEmpty(ExecuteData))
                            {
                                CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) NetworkComponent.IsUsingCloudServer? {1} ? NetworkComponent.ConnectionType? {2}", clientThread.Name, NetworkComponent.IsUsingCloudServer, NetworkComponent.ConnectionType), ELogType.Normal);
                                if (NetworkComponent.IsUsingCloudServer && NetworkComponent.ConnectionType == EGatewayConnectionType.Server)
                                {
                                    // A message that is exactly ServerPong is dropped. The
                                    // continue returns to the top of the drain loop.
                                    if (ExecuteData == "ServerPong")
                                    {
                                        continue;
                                    }
                                    // Splits at the first '{': the text before it is the header
                                    // and the rest is the JSON body. For Offline{"Message":"m"}
                                    // the header is Offline and the body is the JSON object. A
                                    // message with no brace becomes all header with an empty body.
                                    int braceIndex = ExecuteData.IndexOf('{');
                                    if (braceIndex < 0)
                                        braceIndex = ExecuteData.Length;
                                    HeaderData = ExecuteData.Substring(0, braceIndex);
                                    ExecuteData = ExecuteData.Substring(braceIndex);
                                    DecodeData(HeaderData, ExecuteData);
                                }
                                else
                                {
                                    // Direct links, and relay links without TLS, carry no header,
                                    // so the whole message is decoded as JSON.
                                    DecodeData(ExecuteData);
                                }
                            }
                        }
                        CalvonexLog.WriteLog(this, String.Format("<< {0} :: ( ? ) IsSocketShutDown? {1}", clientThread.Name, NetworkComponent.IsSocketShutDown), ELogType.Normal);
                    }
                }
                catch (Exception ex)
                {
                    CalvonexLog.WriteLog(this, String.Format("{0}: ExecuteClientThread Exception: {1}", DateTime.Now.ToString("T"), ex.Message), ELogType.Normal);
                }

                try
                {
                    CalvonexLog.WriteLog(this, String.Format(" (( {0} )) : Thread lifecycle has ended", clientThread.Name), ELogType.Normal);
                }
                catch { }
            }
        }

        /// <summary>
        /// Header words are tested in the order Restart, Disconnected, Offline, and only the first
        /// match acts. Any other header stores the body as CurrentReceiveCommand. Unless the header
        /// contains ServerPong, the body then goes to the one-argument overload, which checks the
        /// body again for the same words.
        /// </summary>
        private void DecodeData(string headerData, string receivedData)
        {
            if (NetworkComponent.IsSocketShutDown)
                return;

            try
            {
                if (!String.IsNullOrEmpty(headerData))
                {
                    if (headerData.Contains("Restart"))
                    {
                        NetworkComponent.EventManager.OnGatewayRestart(
                            EventArgs.Empty
                        );
                    }
                    else if (headerData.Contains("Disconnected"))
                    {
                        NetworkComponent.EventManager.OnDisconnected(
                            new DisconnectedHandlerArgs(
                            "Disconnected from server")
                        );
                    }
                    else if (headerData.Contains("Offline"))
                    {
                        // For an Offline header, the disconnect reason is the body's Message
                        // field.
                        NetworkComponent.EventManager.OnDisconnected(
                            new DisconnectedHandlerArgs(
                            JObject.Parse(receivedData)["Message"].ToObject<String>()));
                    }
                    else
                    {
                        CalvonexCommands.CurrentReceiveCommand = receivedData;

                        if (headerData.Contains("ServerPong"))
                            return;

                        DecodeData(receivedData);

                        CalvonexLog.WriteLog(this, "Parse Complete!", ELogType.Normal);
                    }
                }
                else
                {
                    DecodeData(receivedData);
                }
            }
            catch (Exception ex)
            {
                // Failures are ignored unless the body contains HTTP/1.1. In that case an
                // invalid-port event is raised with the exception text.
                if (!receivedData.Contains("HTTP/1.1"))
                    return;

                NetworkComponent.EventManager.OnInvalidPort(
                    new InvalidPortHandlerArgs(
                        "Invalid App Port! " + ex));
            }
        }

        /// <summary>
        /// A plain substring match on the whole text picks the action. A body containing the word
        /// Restart or Disconnected anywhere therefore raises that event instead of being parsed.
        /// </summary>
        private void DecodeData(string receivedData)
        {
            if (NetworkComponent.IsSocketShutDown)
                return;

            try
            {
                if (receivedData.Contains("Restart"))
                {
                    NetworkComponent.EventManager.OnGatewayRestart(
                        EventArgs.Empty
                    );
                }
                else if (receivedData.Contains("Disconnected"))
                {
                    NetworkComponent.EventManager.OnDisconnected(
                        new DisconnectedHandlerArgs(
                        "Disconnected from server")
                    );
                }
                else
                {
                    // CurrentReceiveCommand is set even for ServerPong messages, which return
                    // before parsing.
                    CalvonexCommands.CurrentReceiveCommand = receivedData;

                    if (receivedData.Contains("ServerPong"))
                        return;

                    CalvonexCommands.Parse(NetworkComponent, JObject.Parse(receivedData));

                    CalvonexLog.WriteLog(this, "Parse Complete!", ELogType.Normal);
                }
            }
            catch (Exception ex)
            {
                // Same rule as the two-argument overload. The return below also skips the pairing
                // check.
                if (!receivedData.Contains("HTTP/1.1"))
                    return;
                
                NetworkComponent.EventManager.OnInvalidPort(
                    new InvalidPortHandlerArgs(
                        "Invalid App Port! " + ex));
                return;
            }

            // Reached only after a successful parse. When the command set needs pairing and
            // IsCommandsPaired reports a match, the pending send command is cleared.
            if (CalvonexCommands.RequiresPairing && CalvonexCommands.IsCommandsPaired(NetworkComponent))
            {
                CalvonexCommands.CurrentSendCommand = String.Empty;

                // turn off timeout
                NetworkComponent.TimeoutThreadController.Set();
            }
        }

    }
}
