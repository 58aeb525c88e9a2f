/*
 * Runs a background receive loop for the gateway connection. It waits for threadResetEvent, then
 * reads either from the SSL ClientStream (cloud server) or straight from the TCP socket until
 * NetworkComponent reports the socket shut down. The bytes are decoded as UTF-8 into RawData and
 * split on the command terminator. Each non-empty command is put on
 * NetworkComponent.ReceiveQueueCommand, and ReceiveCommandQueueController is signalled for the
 * consumer. A read with no data, or an error, clears the partial text and may stop the connection
 * and raise OnDisconnected. Close empties the queue and buffers, and ResetThread releases a
 * pending cloud read before the base reset.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenbeTra
{
	public class ReceiveClientThreadController : ClientThreadController
	{
		/// <summary>
		/// Marks the end of one command in the incoming text; whatever follows it stays in RawData
		/// as the start of the next command.
		/// </summary>
		private const string CommandTerminator = "\n\r\n";

		/// <summary>
		/// Set by the BeginRead callback when a cloud read ends, or by ResetThread; the receive
		/// loop blocks on it after each BeginRead.
		/// </summary>
		private AutoResetEvent asyncWaitEvent;

		// Keeps the bytes of a character split between two reads until the rest arrives.
		private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

		protected byte[] ReceiveBuffer { get; set; }

		protected string ReceivedData { get; set; }

		/// <summary>
		/// Decoded text not yet split into commands; it carries a partial command from one read to
		/// the next.
		/// </summary>
		protected string RawData { get; set; }

		/// <summary>
		/// Byte count of the last read; zero or less is treated as no data.
		/// </summary>
		protected int ReceiveByteCount { get; set; }

		public ReceiveClientThreadController() : base("ReceiveClientThread")
		{
			this.asyncWaitEvent = new AutoResetEvent(false);
			// Each read takes at most 4096 bytes, so a longer command builds up in RawData over
			// several reads.
			this.ReceiveBuffer = new byte[4096];
		}

		public override void Close()
		{
			// Setting the queue event before clearing lets a consumer blocked on it wake up.
			NetworkComponent.ReceiveCommandQueueController.Set();
			NetworkComponent.ReceiveQueueCommand.Clear();
			this.ReceiveByteCount = 0;
			this.ReceivedData = string.Empty;
			this.RawData = string.Empty;
			this.utf8Decoder.Reset();
			if (this.ReceiveBuffer != null)
			{
				this.ReceiveBuffer = (byte[])null;
				this.ReceiveBuffer = new byte[4096];
			}
		}

		public override void ResetThread()
		{
			// Releases a loop blocked on a cloud read of the old stream, then runs the base reset.
			this.asyncWaitEvent.Set();
			base.ResetThread();
		}

		protected override void Main()
		{
			// The loop runs only on the thread whose name matches clientThread; any other caller
			// returns at once.
			if (Thread.CurrentThread.Name != this.clientThread.Name)
				return;
			int num = 0;
			this.ReceivedData = string.Empty;
			this.ReceiveByteCount = 0;
			while (this.isAlive)
			{
				try
				{
					CalvonexLog.WriteLog(this, string.Format("{0} - Receive Ready to start", this.clientThread.Name), ELogType.Normal);
					this.IsRunning = false;
					// Each connection is served only after threadResetEvent is signalled; when the
					// inner loop ends on shutdown or an exception, the outer loop comes back here
					// to wait.
					this.threadResetEvent.WaitOne();
					this.IsRunning = true;
					CalvonexLog.WriteLog(this, string.Format("<< {0} :: NetworkComponent.IsSocketShutDown? {1}", this.clientThread.Name, this.NetworkComponent.IsSocketShutDown), ELogType.Normal);
					while (!this.NetworkComponent.IsSocketShutDown)
					{
						SocketError errorCode;
						if (this.NetworkComponent.IsUsingCloudServer)
						{
							try
							{
								// A Set left by ResetThread or a late callback of the last connection must not end this wait.
								this.asyncWaitEvent.Reset();
								// Woken by ResetThread before the read ends, the last read's count must not be taken again.
								this.ReceiveByteCount = 0;
								this.NetworkComponent.ClientStream.BeginRead(this.ReceiveBuffer, 0, this.ReceiveBuffer.Length, ar =>
								{
									// A read ended by StopConnect (stream closed or cleared) counts as 0 bytes; thrown here it would end the process.
									try { this.ReceiveByteCount = this.NetworkComponent.ClientStream.EndRead(ar); }
									catch (Exception) { this.ReceiveByteCount = 0; }
									this.asyncWaitEvent.Set();
								}, null);
								this.asyncWaitEvent.WaitOne();
								// A count of zero or less becomes NoData, which falls through to
								// the disconnect branch below.
								errorCode = this.ReceiveByteCount <= 0 ? SocketError.NoData : SocketError.Success;
							}
							catch (Exception ex)
							{
								CalvonexLog.WriteLog(this, string.Format("{0}: Error SSL Receive: {1}", this.clientThread.Name, ex.Message), ELogType.Normal);
								CalvonexLog.WriteLog(this, string.Format("{0}: Error SSL Receive: {1}", this.clientThread.Name, (ex.InnerException != null ? ex.InnerException.Message : string.Empty)), ELogType.Normal);
								this.ReceiveByteCount = 0;
								errorCode = SocketError.Interrupted;
								// Rethrowing leaves the inner loop; the outer catch clears the
								// partial data and the thread waits for the next reset.
								throw;
							}
						}
						else
						{
							try
							{
								// This Socket.Receive overload reports socket errors through
								// errorCode instead of throwing them, so the branches below choose
								// on that code.
								this.ReceiveByteCount = this.NetworkComponent.AppClient.Client.Receive(this.ReceiveBuffer, 0, this.ReceiveBuffer.Length, SocketFlags.None, out errorCode);
							}
							catch (Exception ex)
							{
								CalvonexLog.WriteLog(this, string.Format("{0}: Error TCP Receive: {1}", this.clientThread.Name, ex.Message), ELogType.Normal);
								CalvonexLog.WriteLog(this, string.Format("{0}: Error TCP Receive: {1}", this.clientThread.Name, (ex.InnerException != null ? ex.InnerException.Message : string.Empty)), ELogType.Normal);
								errorCode = SocketError.Interrupted;
								this.ReceiveByteCount = 0;
								throw;
							}
						}
						Console.WriteLine("Encoding.UTF8.GetString ( ReceiveBuffer , 0 , ReceiveByteCount )? {0}", Encoding.UTF8.GetString(this.ReceiveBuffer, 0, this.ReceiveByteCount));
						// A multi-byte UTF-8 character split across two reads is completed by the next one.
						char[] chars = new char[Encoding.UTF8.GetMaxCharCount(this.ReceiveByteCount)];
						this.RawData += new string(chars, 0, this.utf8Decoder.GetChars(this.ReceiveBuffer, 0, this.ReceiveByteCount, chars, 0));
						if (this.ReceiveByteCount > 0 && errorCode == SocketError.Success)
						{
							while (this.RawData.Contains(CommandTerminator) && !this.NetworkComponent.IsSocketShutDown)
							{
								// E.g. RawData "A\n\r\nB\n\r\nC" yields "A", then "B" on the next
								// pass, and "C" stays in RawData for the next read.
								this.ReceivedData = this.RawData.Substring(0, this.RawData.IndexOf(CommandTerminator, StringComparison.Ordinal));
								// num counts the UTF-8 bytes of commands taken since RawData was
								// last empty.
								num += Encoding.UTF8.GetBytes(this.ReceivedData).Length;
								if (!string.IsNullOrEmpty(this.ReceivedData))
									lock (this.NetworkComponent.ReceiveQueueCommand) this.NetworkComponent.ReceiveQueueCommand.Enqueue(this.ReceivedData);
								// Set even for an empty command, so the consumer is woken after
								// every terminator.
								this.NetworkComponent.ReceiveCommandQueueController.Set();
								if (!string.IsNullOrEmpty(this.RawData))
									this.RawData = this.RawData.Substring(this.RawData.IndexOf(CommandTerminator, StringComparison.Ordinal) + CommandTerminator.Length);
								// Once every complete command has been taken and nothing is left
								// over, the byte count starts again from zero.
								if (string.IsNullOrEmpty(this.RawData))
									num = 0;
							}
						}
						else if (errorCode == SocketError.Interrupted)
						{
							// An interrupted read throws away any partial command, so it cannot
							// be joined to data from a later connection.
							this.RawData = string.Empty;
							this.utf8Decoder.Reset();
							this.ReceiveByteCount = 0;
							num = 0;
						}
						else if (errorCode != SocketError.NotConnected && errorCode != SocketError.Success && errorCode == SocketError.TimedOut)
						{
							Console.WriteLine("Error Code? " + errorCode);
							if (!this.NetworkComponent.SocketIsStillConnected())
								this.NetworkComponent.StopConnect();
						}
						else if (!this.NetworkComponent.IsSocketShutDown)
						{
							// Any other read without data (zero bytes, a reset) means the gateway
							// closed the connection: it is stopped and reported.
							this.RawData = string.Empty;
							this.utf8Decoder.Reset();
							this.NetworkComponent.StopConnect();
							this.NetworkComponent.EventManager.OnDisconnected(new DisconnectedHandlerArgs("Disconnection-type: " + errorCode));
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception clears the partial command and the decoder state, so the next
					// connection starts from a fresh text stream.
					this.RawData = string.Empty;
					this.utf8Decoder.Reset();
					this.ReceiveByteCount = 0;
					num = 0;
					CalvonexLog.WriteLog(this, string.Format("{0}: ReceiveClientThread Exception: {1}", DateTime.Now.ToString("T"), ex.Message), ELogType.Normal);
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
	}
}
