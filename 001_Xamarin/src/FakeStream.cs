using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

/// <summary>
/// Raised from Dispose with the bytes read from the stream's current position, before the base
/// stream is disposed.
/// </summary>
internal delegate void IsDisposingEventHandler (object sender, FakeStreamDisposingEventArgs eventArgs);

/// <summary>
/// MemoryStream that hands its remaining contents to IsDisposing subscribers when disposed.
/// </summary>
internal class FakeStream : MemoryStream {
	#pragma warning disable 0169
	public event IsDisposingEventHandler IsDisposing;
	#pragma warning restore 0169

	protected override void Dispose (bool disposing)
	{
		// The copy is only made when someone is subscribed.
		if (IsDisposing != null) {
			var list = new List<byte[]> ();
			byte[] buffer = new byte[4096];
			int readBytes = Read (buffer, 0, 4096);
			// Every chunk is trimmed to the number of bytes Read returned.
			Array.Resize (ref buffer, readBytes);
			list.Add (buffer);
			while (readBytes > 0) {
				buffer = new byte[4096];
				readBytes = Read (buffer, 0, 4096);
				Array.Resize (ref buffer, readBytes);
				list.Add (buffer);
			}

			// The total is the sum of the bytes read. For example, 5000 readable bytes give
			// chunks of 4096, 904 and 0 bytes read, so the buffer is 5000 bytes.
			int bufferLength = list.Sum (p => p.Length);
			byte[] finalList = new byte[bufferLength];
			int indx = 0;
			foreach (var buff in list) {
				Buffer.BlockCopy (buff, 0, finalList, indx, buff.Length);
				indx += buff.Length;
			}

			try {
				IsDisposing (this, new FakeStreamDisposingEventArgs {
				ReadBuffer = finalList
				});
			} catch (NullReferenceException) {
			}
		}

		// Runs last so that Read above still works on an open stream.
		base.Dispose (disposing);
	}
}
