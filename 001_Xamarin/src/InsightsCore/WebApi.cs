/*
 * Collects analytics payloads into a journal and uploads them in batches. Each Submit method
 * builds a JSON payload and calls LazyPost, which schedules an upload attempt five seconds later
 * and, on a background task, appends the payload to the current Journal. AttemptCommunication
 * probes the host, posts the whole journal gzip-compressed, dequeues the posted entries, replaces
 * the journal and then drains older journals still on disk. A failed post marks the network
 * inactive, and QueueCommunication schedules nothing while it stays inactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Xamarin.InsightsCore.States;
using System.IO.Compression;
using Xamarin.InsightsCore.Json;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	internal class WebApi
	{
		#region Constants

		const string API_HOST = "https://collector.example/api";
		/// <summary>
		/// 256 KiB; CachePost starts a new journal once the current one's approximate size reaches
		/// this.
		/// </summary>
		const int MAX_JOURNAL_FILE_SIZE_IN_BYTES = 262144;
		#endregion

		#region Private Instance Vars

		readonly string apiHost;
		readonly string apiKey;

		readonly IWebPoster clientPoster;
		/// <summary>
		/// Replaced by CachePost on rotation and by AttemptCommunication after a successful flush,
		/// so a reference taken earlier may point at a retired journal.
		/// </summary>
		public Journal Journal;
		readonly object myLock = new object ();
		/// <summary>
		/// Passed into crash, crash-blob and track payloads; it is an empty string until set.
		/// </summary>
		public string LinkedIdentity = "";
		/// <summary>
		/// communicationQueued allows one pending delayed attempt, flushingOldJournals one
		/// old-journal drain, and isProcessing one running AttemptCommunication.
		/// </summary>
		bool communicationQueued;
		bool flushingOldJournals;
		bool isProcessing;
		readonly object blockingLock = new object ();
		public readonly NetworkAvailability networkAvailability;
		#endregion
		public WebApi (string apiKey, string apiHost = API_HOST) : this (apiKey, Device.PlatformServices.CreateWebPoster (), apiHost)
		{
		}
		public WebApi (string apiKey, IWebPoster clientPoster, string apiHost = API_HOST)
		{
			Journal = new Journal (apiKey);

			this.apiKey = apiKey;
			this.apiHost = apiHost;
			this.clientPoster = clientPoster;
			communicationQueued = false;
			flushingOldJournals = false;
			isProcessing = false;
			networkAvailability = new NetworkAvailability (clientPoster);

		}
		/// <summary>
		/// Example: BuildApi("track", 3) gives track?apikey=&lt;key&gt;&amp;apiRevision=3.
		/// </summary>
		internal string BuildApi (string name, int revision)
		{
			return string.Format ("{0}?apikey={1}&apiRevision={2}", name, apiKey, revision);
		}

		//Api Methods
		public void SubmitDeviceInfo (Xamarin.InsightsCore.Json.DeviceInfo deviceInfo)
		{
			Device.PlatformServices.LogDebug (deviceInfo.ToString ());
			
			LazyPost ("device", deviceInfo.ApiRevision, deviceInfo.ToString ());
		}
		public void SubmitException (Exception exception, ReportSeverity warningLevel, string Source = "")
			{
				Device.PlatformServices.LogDebug (exception.ToString ());
				var crash = Xamarin.InsightsCore.Json.RawException.GetRawException (LinkedIdentity, exception, warningLevel);
				crash.Source = Source;
				
				LazyPost ("crash", crash.ApiRevision, crash.ToString ());
			}

		/// <summary>
		/// Waits first for the payload to be enqueued and then for the journal to be written to
		/// disk, so the report is saved before this returns.
		/// </summary>
		public void SubmitExceptionAndSave (Exception exception, ReportSeverity warningLevel, string Source = "")
			{
				Device.PlatformServices.LogDebug(exception.ToString ());
				var crash = RawException.GetRawException (LinkedIdentity, exception, warningLevel);
				crash.Source = Source;
				
				LazyPost ("crash", crash.ApiRevision, crash.ToString ()).Wait ();
				Save ().Wait ();
			}

		public void SubmitCrashBlob(byte[] blob, string type) 
		{
			var blobJsonObject = new CrashBlob(LinkedIdentity, blob, type);			
			LazyPost("crashblob", blobJsonObject.ApiRevision, blobJsonObject.ToString ());
		}

		public void SubmitIdentifyInformation (string uid, string key, string value)
		{
			SubmitIdentifyInformation (uid, new Dictionary<string, string> () { { key, value } });
		}
		
		public void SubmitIdentifyInformation (string uid, IDictionary<string, string> data)
		{
			Device.PlatformServices.LogDebug (uid);
			Json.Identity identity = new Json.Identity (uid, data);
			LazyPost ("identity", identity.ApiRevision, identity.ToString ());
		}

		public void SubmitTrackInformation (string trackIdentifier, IDictionary<string, string> trackTable)
		{
			var track = new Json.Track (LinkedIdentity, trackIdentifier, trackTable);
			LazyPost ("track", track.ApiRevision, track.ToString ());
		}

		/// <summary>
		/// Both writes run under blockingLock, so two saves on this instance never write at once.
		/// </summary>
		public Task Save ()
		{
			return new TaskFactory().StartNew(() => {
				lock (blockingLock) {
					IOWriter.WriteDiskImage(Journal.JournalName, Journal.JsonRepresentation);
				}
			});
		}

		/// <summary>
		/// The returned task completes once the payload is in the journal, not when it is uploaded.
		/// </summary>
		public Task LazyPost (string endpoint, int apiRevision, string payload)
		{
			QueueCommunication();
			return CachePost(endpoint, apiRevision, payload);
		}

		/// <summary>
		/// Queues the communication.
		/// </summary>
		public void QueueCommunication ()
		{
			// At most one delayed attempt is pending at a time, and none is scheduled while the
			// network is marked inactive.
			if (communicationQueued || !networkAvailability.IsActive)
				return;
			communicationQueued = true;
			// The flag is cleared only after the attempt, and a new attempt is scheduled if
			// entries remain, so a non-empty journal keeps being retried while the network is
			// active.
			Utilities.Delay(5000).ContinueWith(task => {
				try {
					AttemptCommunication();
				} catch(Exception e) {
					// Reset Flag, try again later
					isProcessing = false;
				}
				communicationQueued = false;

				if (Journal.Count > 0 && networkAvailability.IsActive)
					QueueCommunication();
			});
		}

		private void SendOldJournals()
		{	
			if (flushingOldJournals)
				return;
			
			flushingOldJournals = true;

			Task.Factory.StartNew(() => {
				try {

					var currentJournal = JournalManager.GetOldestJournal(apiKey);

					// The loop stops on reaching the journal whose timestamp matches the live one,
					// so the current journal is not flushed here.
					while (networkAvailability.IsActive && currentJournal != null && currentJournal.Timestamp != Journal.Timestamp) {

						Device.PlatformServices.LogDebug("Found old journal: " + currentJournal.JournalName);

						// Empty journals are deleted without a post; a failed flush breaks out
						// before the delete, leaving that journal on disk for a later run.
						if (currentJournal.Count > 0) {

							try {
								// flush the journal if containing data
								FlushJournal(currentJournal);
								
							} catch(JournalDidNotFlush e) {
								Device.PlatformServices.LogDebug("Journal did not flush: " + e.Message);
								break;
							}
						}
						
						JournalManager.DeleteJournal(currentJournal.JournalName);
						currentJournal = JournalManager.GetOldestJournal(apiKey); 
					}
				} catch (Exception e) {
					Device.PlatformServices.LogDebug("Old journal flushing failed");
					Device.PlatformServices.LogDebug(TinyJson.Serialize(e));
				}
				
				flushingOldJournals = false;

			});
		}

		/// <summary>
		/// Attempts the communication.
		/// </summary>
		internal void AttemptCommunication ()
		{
			// Returns at once while another attempt is running.
			if (isProcessing)
				return;
			
			isProcessing = true;
			
			if (!networkAvailability.TestCommunication(apiHost)) {
				isProcessing = false;		
				return;
			}

			try {
				FlushJournal(Journal);
			}catch(JournalDidNotFlush e) {
				Device.PlatformServices.LogDebug("Journal did not flush: " + e.Message);
				isProcessing = false;
				return;
			}
		
			// Reached only after a successful flush, so a failed upload leaves the journal file in
			// place.
			JournalManager.DeleteJournal(Journal.JournalName);
			Journal = new Journal (apiKey, Journal);
			
			SendOldJournals();

			isProcessing = false;	
		}
		/// <summary>
		/// Flushes the journal.
		/// </summary>
		/// <param name="journal">Journal.</param>
		internal void FlushJournal (Journal journal)
		{
			try
			{
				// The count is taken before posting, so only that many entries are dequeued; with
				// 10 posted and 2 added during the post, 10 are removed and 2 remain for the next
				// flush.
				int numberToFlush = journal.Count;
				
				// Flush the immutable journal
				WebPostEntireJournal(journal);
				
				// Comm attempt succeeded, so this was valid
				networkAvailability.LastCommunicationTime = Utilities.GetUnixTimestamp ();
				
				for(int i = 0; i < numberToFlush; i++)
				{
					// Remove the appropriate number of messages to 
					// reflect what got flushed, because starting new journal
					// now adds to the old journal that we flushed
					// This queue is thread-safe
					try
					{
						journal.Dequeue();
					}catch(Exception e)
					{
						// don't care... it is all thread safe
					}
				}
			} catch (Exception e) {
				if((e as WebPostFailed) != null) {
					var webException = e as WebPostFailed;
					Device.PlatformServices.LogDebug("WebPostFailed: " + webException.Response);
				}
				
				if((e as System.Net.WebException) != null) {
					Device.PlatformServices.LogDebug("WebException raised");
					var webException = (e as System.Net.WebException);
					Device.PlatformServices.LogDebug(webException.Message);
				}
				Device.PlatformServices.LogDebug("Journal did not flush: " + e.Message);
				// Marking the network inactive stops QueueCommunication from scheduling; the error
				// is rethrown as JournalDidNotFlush for AttemptCommunication and SendOldJournals
				// to catch.
				networkAvailability.IsActive = false;
				isProcessing = false;
				throw new JournalDidNotFlush("Journal did not flush", e);
			}
			isProcessing = false;
		}

		/// <summary>
		/// Posts the entire journal.
		/// </summary>
		/// <param name="journal">Journal.</param>
		void WebPostEntireJournal (Journal journal)
		{
			// The URL is {apiHost}/collected?apikey={apiKey}, and the poster is asked to gzip the
			// journal's JSON.
			var apiLocation = string.Format ("{0}/{1}?apikey={2}", apiHost, "collected", apiKey);
			Device.PlatformServices.LogDebug ("Sending to collected");
			
			clientPoster.WebPostString (apiLocation, journal.JsonRepresentation, WebPosterCompression.GZip);
		}

		private Task CachePost (string endpoint, int apiRevision, string payload)
		{
			return Task.Factory.StartNew(() => {
				// myLock makes the rotation check and the enqueue a single step across concurrent
				// CachePost tasks. A journal is rotated only when it is non-empty, its approximate
				// size is at least MAX_JOURNAL_FILE_SIZE_IN_BYTES and its timestamp differs from
				// the current second; the new payload then goes into the fresh journal.
				lock (myLock) {
					// Check Journal Properties
					if (Journal.Timestamp != Utilities.GetUnixTimestamp () && Journal.Count > 0 && Journal.ApproximateJournalSizeInBytes >= MAX_JOURNAL_FILE_SIZE_IN_BYTES) {
						// Detach the current Journal, we are going to perform the effective computing now
 						var tmpJournal = Journal;
						Journal = new Journal (apiKey);
						// The detached journal is closed only after Journal points at the new one,
						// so later enqueues reach the fresh journal.
						tmpJournal.Close ();
					}

					Journal.Enqueue (new ApiBlob (endpoint, apiRevision, payload));
				}
			});
		}

	}
}
