using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Queue of ApiBlobs waiting to be posted, named after Resources.JournalFilename so that a
	/// journal written to disk can be found again by JournalManager.
	/// </summary>
	internal class Journal
	{
		readonly ConcurrentQueue<ApiBlob> blobs;

		public readonly string JournalName;

		public readonly int Timestamp;

		public Journal (string key)
			: this (key, null)
		{
		}

		/// <summary>
		/// Entries still left in the old journal are carried over into the new one.
		/// </summary>
		public Journal (string key, Journal old)
		{
			Timestamp = Utilities.GetUnixTimestamp ();
			JournalName = string.Format (Resources.JournalFilename, Timestamp, key, Guid.NewGuid ().ToString ("N"));
			blobs = old == null ? new ConcurrentQueue<ApiBlob> () : new ConcurrentQueue<ApiBlob> (old.blobs);
		}

		Journal (string journalName, int timestamp, IEnumerable<ApiBlob> stored)
		{
			JournalName = journalName;
			Timestamp = timestamp;
			blobs = new ConcurrentQueue<ApiBlob> (stored);
		}

		/// <summary>
		/// Reads a journal that was written to disk by Close or WebApi.Save.
		/// </summary>
		internal static Journal Load (string journalName, int timestamp)
		{
			return new Journal (journalName, timestamp, IOWriter.ReadBlobImage (journalName));
		}

		public int Count {
			get { return blobs.Count; }
		}

		public int ApproximateJournalSizeInBytes {
			get { return blobs.Sum (blob => blob.Endpoint.Length + blob.DataString.Length); }
		}

		/// <summary>
		/// A JSON array of the queued ApiBlobs, the body posted to "collected".
		/// </summary>
		public string JsonRepresentation {
			get { return TinyJson.Serialize (blobs.ToArray ()); }
		}

		public void Enqueue (ApiBlob blob)
		{
			blobs.Enqueue (blob);
		}

		public ApiBlob Dequeue ()
		{
			ApiBlob blob;
			if (!blobs.TryDequeue (out blob))
				throw new InvalidOperationException ("Journal is empty");
			return blob;
		}

		/// <summary>
		/// Writes a detached journal to disk, where SendOldJournals picks it up.
		/// </summary>
		public void Close ()
		{
			IOWriter.WriteDiskImage (JournalName, JsonRepresentation);
		}
	}
}
