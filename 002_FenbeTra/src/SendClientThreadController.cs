/*
 * Runs a background send loop that writes queued commands to the gateway. After threadResetEvent
 * is signalled, it repeatedly takes a SendPairCommand from NetworkComponent.SendQueueCommand, or
 * sleeps on SendCommandQueueController while the queue is empty. Each command is recorded in
 * CalvonexCommands, encoded as UTF-8 with a line ending and written through the SSL stream or the
 * raw socket. For commands that need pairing, it waits on TimeoutThreadController up to
 * TimeoutThreshold. On success it stops the timing stopwatches and closes the progress dialog. On
 * timeout HandleTimeout reports the failure. The loop ends when NetworkComponent reports the
 * socket shut down, and the thread then waits for the next reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenbeTra
{
	public class SendClientThreadController : ClientThreadController
	{
		/// <summary>
		/// Set by the BeginWrite callback after EndWrite, or by ResetThread, to release the send
		/// loop.
		/// </summary>
		private AutoResetEvent asyncWaitEvent;

		protected List<byte> SendBuffer { get; set; }

		protected string SendData { get; set; }

		public SendClientThreadController() : base("SendClientThread")
		{
			this.asyncWaitEvent = new AutoResetEvent(false);
			this.SendBuffer = new List<byte>();
		}

		public override void ResetThread()
		{
			// Releases a loop blocked on a cloud write, then runs the base reset.
			this.asyncWaitEvent.Set();
			base.ResetThread();
		}

		public override void Close()
		{
			// Setting the queue event wakes a loop sleeping on an empty queue, so it can check
			// IsSocketShutDown again.
			this.NetworkComponent.SendCommandQueueController.Set();
			this.NetworkComponent.SendQueueCommand.Clear();
			this.SendData = string.Empty;
			if (this.SendBuffer == null)
				return;
			this.SendBuffer.Clear();
		}

		protected override void Main()
		{
			// The loop runs only on the thread whose name matches clientThread.
			if (Thread.CurrentThread.Name != this.clientThread.Name)
				return;
			while (this.isAlive)
			{
				try
				{
					CalvonexLog.WriteLog(this, string.Format("{0} - Send Ready to start", this.clientThread.Name), ELogType.Normal);
					this.IsRunning = false;
					// Blocks until threadResetEvent is signalled; each pass of the outer loop
					// serves one connection until IsSocketShutDown.
					this.threadResetEvent.WaitOne();
					this.IsRunning = true;
					CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) IsSocketShutDown? {1}", this.clientThread.Name, this.NetworkComponent.IsSocketShutDown), ELogType.Normal);
					while (!this.NetworkComponent.IsSocketShutDown)
					{
						CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) NetworkComponent.SendQueueCommand.Count? {1}", this.clientThread.Name, this.NetworkComponent.SendQueueCommand.Count), ELogType.Normal);
						// With nothing queued, the loop sleeps on SendCommandQueueController and
						// rechecks the queue and the shutdown flag when woken.
						if (this.NetworkComponent.SendQueueCommand.Count <= 0)
						{
							this.SendData = string.Empty;
							CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) SendCommandQueueController.WaitOne()", this.clientThread.Name), ELogType.Normal);
							this.NetworkComponent.SendCommandQueueController.WaitOne();
						}
						else
						{
							Console.WriteLine("<< Dequeing Send Command");
							CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) SendQueueCommand.Dequeue()", this.clientThread.Name), ELogType.Normal);
							CalvonexNetworkHandler2.SendPairCommand commandPair;
							lock (this.NetworkComponent.SendQueueCommand) commandPair = this.NetworkComponent.SendQueueCommand.Dequeue();
							// The command and its pairing flag are stored in CalvonexCommands'
							// static state, so other code can see which command is in flight.
							CalvonexCommands.CurrentSendCommand = commandPair.command;
							CalvonexCommands.RequiresPairing = commandPair.needsPairing;
							this.SendData = commandPair.command;
							CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) SendData? {1}", this.clientThread.Name, this.SendData), ELogType.Normal);
							// A null command is dequeued, but nothing is sent and no reply is
							// awaited.
							if (this.SendData != null)
							{
								// Each command goes out as UTF-8 text followed by \r\n; e.g. "ABC"
								// becomes 5 bytes.
								this.SendBuffer = new List<byte>(Encoding.UTF8.GetBytes(this.SendData + "\r\n"));
								CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) SendBuffer.count? {1}", this.clientThread.Name, this.SendBuffer.Count), ELogType.Normal);
								CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) NetworkComponent.IsUsingCloudServer? {1} ? NetworkComponent.ConnectionType? {2}", this.clientThread.Name, this.NetworkComponent.IsUsingCloudServer, this.NetworkComponent.ConnectionType), ELogType.Normal);
								SocketError errorCode;
								// The reply event is cleared just before the send: a signal left over
								// from an earlier reply cannot end this wait early, and a fast reply
								// to this command is not lost.
								this.NetworkComponent.TimeoutThreadController.Reset();
								// The SSL stream is used only on the cloud server with a Server
								// connection type; every other case writes straight to the socket.
								if (this.NetworkComponent.IsUsingCloudServer && this.NetworkComponent.ConnectionType == EGatewayConnectionType.Server)
								{
									try
									{
										CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) ClientStream.BeginWrite()", this.clientThread.Name), ELogType.Normal);
										this.NetworkComponent.ClientStream.BeginWrite(this.SendBuffer.ToArray(), 0, this.SendBuffer.Count, ar =>
										{
											this.NetworkComponent.ClientStream.EndWrite(ar);
											this.asyncWaitEvent.Set();
										}, null);
										// Blocks until the write callback or ResetThread sets the
										// event.
										this.asyncWaitEvent.WaitOne();
									}
									catch (Exception)
									{
										errorCode = SocketError.Interrupted;
										// A failed write drops this command, which has already
										// left the queue, and moves on to the next one without
										// waiting for a reply.
										continue;
									}
									errorCode = SocketError.Success;
									CalvonexLog.WriteLog(this, string.Format(">> SENDING >> {0}", this.SendData), ELogType.Normal);
								}
								else
								{
									try
									{
										CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) AppClient.Client.Send()", this.clientThread.Name), ELogType.Normal);
										this.NetworkComponent.AppClient.Client.Send(this.SendBuffer.ToArray(), 0, this.SendBuffer.Count, SocketFlags.None, out errorCode);
										errorCode = SocketError.Success;
									}
									catch (Exception)
									{
										// As with the stream write, a throwing socket send skips
										// the reply wait and goes back to the queue.
										continue;
									}
								}
								CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) commandPair.needsPairing? {1}", this.clientThread.Name, commandPair.needsPairing), ELogType.Normal);
								// Only commands flagged for pairing wait for a reply; others move
								// straight to the next queue item.
								if (commandPair.needsPairing)
								{
									CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) NetworkComponent.TimeoutThreshold? {1}", this.clientThread.Name, this.NetworkComponent.TimeoutThreshold), ELogType.Normal);
									// A threshold of -1 makes WaitOne wait with no limit, so the
									// stopwatch is started to measure how long the reply takes.
									if (this.NetworkComponent.TimeoutThreshold == -1)
									{
										if (this.NetworkComponent.TimeoutStopwatch == null)
											this.NetworkComponent.TimeoutStopwatch = new Stopwatch();
										CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) TimeoutStopwatch.Start()", this.clientThread.Name), ELogType.Normal);
										this.NetworkComponent.TimeoutStopwatch.Start();
									}
									// False means TimeoutThreadController was not signalled within
									// TimeoutThreshold milliseconds.
									if (!this.NetworkComponent.TimeoutThreadController.WaitOne(this.NetworkComponent.TimeoutThreshold, true))
									{
										CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ... ) HandleTimeout()", this.clientThread.Name), ELogType.Normal);
										this.HandleTimeout(commandPair.command);
									}
									else
									{
										CalvonexLog.WriteLog(this, string.Format("<< {0} :: ( ? ) NetworkComponent.TimeoutThreshold? {1}", this.clientThread.Name, this.NetworkComponent.TimeoutThreshold), ELogType.Normal);
										if (this.NetworkComponent.TimeoutThreshold == -1 && this.NetworkComponent.TimeoutStopwatch != null)
										{
											this.NetworkComponent.TimeoutStopwatch.Stop();
											this.NetworkComponent.TimeoutStopwatch.Reset();
										}
										if (this.NetworkComponent.ProgressStopwatch != null)
										{
											// The progress dialog stays up at least 250 ms: if 90
											// ms have elapsed, the thread sleeps 160 ms before
											// closing it.
											if (this.NetworkComponent.ProgressStopwatch.IsRunning && this.NetworkComponent.ProgressStopwatch.ElapsedMilliseconds < 250L)
												Thread.Sleep(250 - (int)this.NetworkComponent.ProgressStopwatch.ElapsedMilliseconds);
											if (this.NetworkComponent.ProgressStopwatch != null)
											{
												this.NetworkComponent.ProgressStopwatch.Stop();
												this.NetworkComponent.ProgressStopwatch.Reset();
											}
											// ServerIdentity commands leave the progress dialog
											// open.
											if (!commandPair.command.Contains("ServerIdentity"))
												this.NetworkComponent.EventManager.OnStopCommandProgressDialog();
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// An exception ends this connection's loop; after logging, the thread returns
					// to wait for the next reset.
					CalvonexLog.WriteLog(this, string.Format("{0}: SendClientThread Exception: {1}", DateTime.Now.ToString("T"), ex.Message), ELogType.Normal);
				}
				try
				{
					CalvonexLog.WriteLog(this, string.Format(" (( {0} )) : Thread lifecycle has ended", this.clientThread.Name), ELogType.Normal);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Reports a command whose reply did not arrive in time: it stops the progress stopwatch,
		/// closes the progress dialog and raises OnDeviceTimedOut.
		/// </summary>
		private void HandleTimeout(string commandName = "")
		{
			if (this.NetworkComponent.ProgressStopwatch != null)
			{
				this.NetworkComponent.ProgressStopwatch.Stop();
				this.NetworkComponent.ProgressStopwatch.Reset();
			}
			this.NetworkComponent.EventManager.OnStopCommandProgressDialog();
			// Without a progress stopwatch, the timeout is raised and the method returns, skipping
			// the ServerIdentity follow-up below.
			if (this.NetworkComponent.ProgressStopwatch == null)
			{
				this.NetworkComponent.EventManager.OnDeviceTimedOut(new DeviceTimedOutHandlerArgs());
				return;
			}
			else
			{
				while (this.NetworkComponent.ProgressStopwatch.IsRunning && this.NetworkComponent.ProgressStopwatch.ElapsedMilliseconds < 250L)
					Thread.Sleep(250 - (int)this.NetworkComponent.ProgressStopwatch.ElapsedMilliseconds);
				this.NetworkComponent.EventManager.OnDeviceTimedOut(new DeviceTimedOutHandlerArgs());
			}
			// Only a timed-out ServerIdentity command on the cloud server leads to a follow-up
			// ServerInfoCommand sent through SendCommand; an empty name or any other command stops
			// here.
			if (string.IsNullOrEmpty(commandName) || !commandName.Contains("ServerIdentity") || !this.NetworkComponent.IsUsingCloudServer)
				return;
			this.NetworkComponent.SendCommand(CalvonexCommands.ServerInfoCommand(), false, 15000, 0);
		}
	}
}
