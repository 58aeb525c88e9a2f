/*
 * Implements an analytics client. The public static Insights facade forwards most calls to a Core
 * instance that the static Device class creates lazily, and Device also holds the platform
 * services object that Insights.Initialize must set first. Core passes each event through
 * DoChecks, which throws before initialization and drops work when collection is disabled. It then
 * hands the event to WebApi, and any failure goes to the platform's internal-exception event
 * instead of to the caller. CachedString and IOWriter save small strings, either the text or its
 * hash, to platform files, so identity and device info are resent only when they change.
 * IOWriter.ReadBlobImage rebuilds ApiBlob request records from a saved journal, and the event
 * argument classes carry platform events into Core's handlers.
 */
namespace Xamarin.InsightsCore {
    /// <summary>
    /// Immutable record of one API request: the endpoint, its API revision and the serialized
    /// payload.
    /// </summary>
    internal class ApiBlob {
        public readonly int ApiRevision;

        public readonly string DataString;

        public readonly string Endpoint;

        public ApiBlob(string endpoint, int apiRevision, string dataString) {
            DataString = dataString;
            ApiRevision = apiRevision;
            Endpoint = endpoint;
        }

        /// <summary>
        /// Hashes the concatenation of the three fields. For example, endpoint "a", revision 1 and
        /// data "b" hash the string "a1b".
        /// </summary>
        public override int GetHashCode() {
            return (Endpoint + ApiRevision + DataString).GetHashCode();
        }

        /// <summary>
        /// Equality compares only GetHashCode results, so any object whose hash code matches this
        /// blob's counts as equal.
        /// </summary>
        public override bool Equals(object obj) {
            return obj.GetHashCode() == GetHashCode();
        }

        public override string ToString() {
            return string.Format("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
        }

        /// <summary>
        /// Appends the key and revision as query parameters. For example, endpoint "track", key "k"
        /// and revision 2 give "track?apikey=k&amp;apiRevision=2".
        /// </summary>
        public string GetApiPath(string apiKey) {
            return string.Format("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
        }
    }
}
namespace Xamarin.InsightsCore {
    /// <summary>
    /// Holds a string value in memory and saves it under id through IOWriter, with writes delayed
    /// and merged. In hashed mode only the hash goes to disk, so after a restart the text is empty
    /// but Update can still detect unchanged data. With DoNotHash the text itself is stored and
    /// reloaded.
    /// </summary>
    internal class CachedString {
        private string hash;

        private string cache;

        private readonly string id;

        /// <summary>
        /// True while a delayed write is pending, so several updates inside the delay share one
        /// write. It is volatile because the write completes on a continuation task.
        /// </summary>
        private volatile bool flushQueued;

        public readonly bool DoNotHash;

        public delegate void SavedEventHandler(object sender);

        /// <summary>
        /// Raised after each delayed write has finished.
        /// </summary>
        public event SavedEventHandler FlushedToDisk;

        /// <summary>
        /// With DoNotHash the file content becomes the cached text; otherwise it becomes the stored
        /// hash and the text stays "". A FileNotFoundException from the read leaves both empty.
        /// </summary>
        public CachedString(string id, bool doNotHash = false) {
            cache = "";
            DoNotHash = doNotHash;
            if (DoNotHash) {
                try {
                    cache = IOWriter.ReadDiskImage(id);
                } catch (System.IO.FileNotFoundException) {
                    hash = "";
                    cache = "";
                }
            } else {
                try {
                    hash = IOWriter.ReadDiskImage(id);
                } catch (System.IO.FileNotFoundException) {
                    hash = "";
                    cache = "";
                }
            }
            flushQueued = false;
            this.id = id;
        }

        public override string ToString() {
            return cache;
        }

        /// <summary>
        /// In hashed mode, returns false without touching the cache or the disk when the new hash
        /// equals the stored one under ordinal comparison. In DoNotHash mode every call stores the
        /// data and returns true. Core uses the result to decide whether to resend.
        /// </summary>
        public bool Update(string data) {
            if (!DoNotHash) {
                string hashString = ComputeHash(data);
                if (string.Compare(hashString, hash, System.StringComparison.Ordinal) == 0) {
                    return false;
                }

                hash = hashString;
            }
            
            cache = data;
            QueueFlush();
            return true;
        }

        /// <summary>
        /// Schedules one write 1000 ms later. The write uses whichever hash or text is current when
        /// it runs, so three updates within that second produce a single write of the last value.
        /// The flag is cleared before the event is raised.
        /// </summary>
        private void QueueFlush() {
            if (!flushQueued) {
                flushQueued = true;
                Utilities.Delay(1000).ContinueWith(delegate {
                    IOWriter.WriteDiskImage(id, (!DoNotHash) ? hash : cache);
                    flushQueued = false;
                    if (FlushedToDisk != null) {
                        FlushedToDisk(this);
                    }
                });
            }
        }

        /// <summary>
        /// Hashing is delegated to the platform services, so PlatformServices must be set before
        /// any hashed Update.
        /// </summary>
        private static string ComputeHash(string data) {
            return Device.PlatformServices.GenerateHash(data);
        }
    }
}
namespace Xamarin.InsightsCore {
    /// <summary>
    /// Thrown by Core.DoChecks when any Core entry point is used before WebApi has been assigned.
    /// </summary>
    internal class InsightsIsNotInitialized : System.Exception {
        public InsightsIsNotInitialized() {
        }
    }
}
namespace Xamarin.InsightsCore {
    /// <summary>
    /// Thrown by Core.Initialize(string) when the API key is null, empty or whitespace.
    /// </summary>
    internal class InvalidInitialization : System.Exception {
        public InvalidInitialization(string message)
            : base(message) {
        }
    }
}
namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Central state behind the facade. Most entry points call DoChecks first and return early, or
	/// return null, when Insights is silenced or collection is disabled. Calls into WebApi sit
	/// inside try blocks whose catch routes the exception to EmitInternalException.
	/// </summary>
	internal class Core
	{
		/// <summary>
		/// Assigned once in Initialize. While it is null, DoChecks throws InsightsIsNotInitialized.
		/// </summary>
		internal WebApi WebApi;

		private bool disableCollection;

		private bool disableDataCommunication;

		/// <summary>
		/// Once true, DoChecks returns true and HandleInternalException returns before it can
		/// reassign this flag, so collection stays off for the life of this Core.
		/// </summary>
		private bool silentDisable;

		/// <summary>
		/// Written by Identify and read by DeviceInfoCheck, which runs on a delayed background
		/// task.
		/// </summary>
		private volatile string userIdentity;

		/// <summary>
		/// Hashed caches that let Identify and DeviceInfoCheck skip resending data that has not
		/// changed since the last stored hash.
		/// </summary>
		private readonly CachedString cachedIdentity;

		private readonly CachedString cachedDeviceInfo;

		public string UserIdentity
		{
			get
			{
				return userIdentity;
			}
			// Also pushes the identity into WebApi.LinkedIdentity, so WebApi must already be set;
			// Initialize sets this to "" right after assigning WebApi.
			set
			{
				userIdentity = value;
				WebApi.LinkedIdentity = userIdentity;
			}
		}

		/// <summary>
		/// The CachedString constructors read their files through Device.PlatformServices, so
		/// platform services must exist before Device.Core is first accessed.
		/// </summary>
		public Core()
		{
			DisableExceptionCatching = false;
			disableDataCommunication = false;
			silentDisable = false;
			disableCollection = false;
			cachedIdentity = new CachedString("xamInsightsIdentity.hash");
			cachedDeviceInfo = new CachedString("xamInsightsDeviceInfo.hash");
		}

		/// <summary>
		/// Forwards to WebApi's network availability, so it throws a NullReferenceException if used
		/// before Initialize.
		/// </summary>
		public bool ForceDataCommunication
		{
			get
			{
				return WebApi.networkAvailability.ForceCommunication;
			}
			set
			{
				WebApi.networkAvailability.ForceCommunication = value;
			}
		}

		public bool DisableCollection
		{
			get
			{
				return disableCollection;
			}
			// Re-enabling collection queues a communication pass; disabling only sets the flag.
			set
			{
				if (!value)
				{
					WebApi.QueueCommunication();
				}
				disableCollection = value;
			}
		}

		public bool DisableDataCommunication
		{
			get
			{
				return disableDataCommunication;
			}
			// Setting true marks the network availability inactive and setting false reactivates
			// it; both queue a communication pass.
			set
			{
				WebApi.networkAvailability.IsActive = !value;
				disableDataCommunication = value;
				WebApi.QueueCommunication();
			}
		}

		public bool DisableExceptionCatching
		{
			get;
			set;
		}

		/// <summary>
		/// Returns true when the caller should skip its work. It throws InsightsIsNotInitialized
		/// before checking any flag if WebApi is null.
		/// </summary>
		private bool DoChecks()
		{
			if (WebApi == null)
			{
				throw new InsightsIsNotInitialized();
			}
			return silentDisable || DisableCollection;
		}

		/// <summary>
		/// Copies the event's DisableInsights into silentDisable before submitting. An event
		/// carrying DisableInsights therefore still submits and saves its own exception, but blocks
		/// everything after it.
		/// </summary>
		private void HandleInternalException(object source, PortableUnhandledExceptionEventArgs arguments)
		{
			System.Exception exception = arguments.Exception;
			if (DoChecks())
			{
				return;
			}
			silentDisable = arguments.DisableInsights;
			Device.PlatformServices.LogDebug("Internal Exception Detected: " + exception);
			WebApi.SubmitExceptionAndSave(exception, ReportSeverity.Error, "X-Unhandled-Exception");
		}

		/// <summary>
		/// The host comes from the INSIGHTS_API_HOST environment variable when it is set, otherwise
		/// from the built-in default.
		/// </summary>
		public void Initialize(string apiKey)
		{
			if (System.String.IsNullOrWhiteSpace(apiKey))
			{
				throw new InvalidInitialization("ApiKey is empty");
			}
			Initialize(new WebApi(apiKey, System.Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") ?? "https://api.telemetry.example/api"));
		}

		/// <summary>
		/// A second call returns at once, so handlers are subscribed only once. WebApi is assigned
		/// before the UserIdentity setter and Track run, because both dereference it. Device info
		/// is checked on a task 5000 ms later. Ready() is called only after every platform handler
		/// is attached. A SendDeviceInfo message forces a resend even when the device info is
		/// unchanged.
		/// </summary>
		public void Initialize(WebApi mockWebApi)
		{
			if (WebApi != null)
			{
				return;
			}
			WebApi = mockWebApi;
			UserIdentity = "";
			Device.PlatformServices.InternalException += HandleInternalException;
			Device.PlatformServices.UnhandledException += PlatformServicesOnUnhandledException;
	        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
			Utilities.Delay(5000).ContinueWith(delegate
			{
				DeviceInfoCheck();
			});
			Track("X-App-State", new System.Collections.Generic.Dictionary<string, string>
			{
				{
					"Status",
					"Started"
				}
			});
			Device.PlatformServices.BackgroundStateChange += delegate(object sender, BackgroundedChangedEventArgs change)
			{
				OnBackgroundStateChange(change.IsBackgrounded);
			};
			Device.PlatformServices.Terminating += delegate(object source, System.EventArgs args)
			{
				OnTerminating();
			};
			Device.PlatformServices.NewCrashBlob += OnNewCrashBlob;
			Device.PlatformServices.NetworkChanged += OnNetworkChanged;
			Device.PlatformServices.Ready();
			MessageBus.AddListener(MessageBusEvent.SendDeviceInfo, delegate
			{
				DeviceInfoCheck(true);
			});
		}

		/// <summary>
		/// Has no DoChecks, so network state is tracked and communication queued even while
		/// collection is disabled.
		/// </summary>
		private void OnNetworkChanged(object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
		{
			Xamarin.InsightsCore.States.FuzzyNetworkState state = fuzzyNetworkChangeEventArgs.State;
			WebApi.networkAvailability.NetworkState = state;
			WebApi.QueueCommunication();
		}

		/// <summary>
		/// Any exception from submitting the crash blob is routed to the internal exception event
		/// instead of propagating to the platform.
		/// </summary>
		private void OnNewCrashBlob(object source, PortableCrashBlobEventArgs args)
		{
			if (DoChecks())
			{
				return;
			}
			byte[] blob = args.Blob;
			string type = args.BlobType;
			try
			{
				WebApi.SubmitCrashBlob(blob, type);
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// Returns true only when the serialized uid and data hash differently from the last
		/// identity stored by cachedIdentity.
		/// </summary>
		private bool CacheIdentify(string uid, System.Collections.Generic.IDictionary<string, string> data)
		{
			var identity = new Xamarin.InsightsCore.Json.Identity(uid, data);
			return cachedIdentity.Update(identity.GetRepresentation());
		}

		/// <summary>
		/// The identity is set even when nothing has changed; the server is contacted only when
		/// CacheIdentify reports a different representation.
		/// </summary>
		public void Identify(string uid, string key, string value)
		{
			if (DoChecks())
			{
				return;
			}
			UserIdentity = uid;
			try
			{
				if (CacheIdentify(uid, new System.Collections.Generic.Dictionary<string, string>
				{
					{
						key,
						value
					}
				}))
				{
					WebApi.SubmitIdentifyInformation(uid, key, value);
				}
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		public void Identify(string uid, System.Collections.Generic.IDictionary<string, string> data)
		{
			if (DoChecks())
			{
				return;
			}
			UserIdentity = uid;
			try
			{
				if (CacheIdentify(uid, data))
				{
					WebApi.SubmitIdentifyInformation(uid, data);
				}
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// A null table is passed straight to WebApi.
		/// </summary>
		public void Track(string uid, System.Collections.Generic.IDictionary<string, string> table = null)
		{
			if (DoChecks())
			{
				return;
			}
			try
			{
				WebApi.SubmitTrackInformation(uid, table);
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// Returns null when checks say to skip, so callers must handle null. The event is
		/// submitted later, when the handle raises its ready callback, and a failure there goes to
		/// the internal exception event.
		/// </summary>
		public ITrackHandle TrackTime(string uid, System.Collections.Generic.IDictionary<string, string> table = null)
		{
			if (DoChecks())
			{
				return null;
			}
			return new TrackHandle(uid, table, delegate(object source, TrackHandleReadyEventArgs args)
			{
				try
				{
					WebApi.SubmitTrackInformation(args.Uid, args.Table);
				}
				catch (System.Exception ex)
				{
					Device.PlatformServices.EmitInternalException(ex);
				}
			});
		}

		/// <summary>
		/// A null exception is ignored. Reports are tagged "X-Handled-Exception" to separate them
		/// from the unhandled path.
		/// </summary>
		public void Report(System.Exception exception = null, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks() || exception == null)
			{
				return;
			}
			try
			{
				WebApi.SubmitException(exception, warningLevel, "X-Handled-Exception");
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// Copies each entry into exception.Data, overwriting existing keys, then delegates to
		/// Report(exception, warningLevel), which repeats DoChecks.
		/// </summary>
		public void Report(System.Exception exception, System.Collections.IDictionary extraData, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks() || exception == null)
			{
				return;
			}
			if (extraData != null)
			{
				foreach (System.Collections.DictionaryEntry extraDatum in extraData)
				{
					exception.Data[extraDatum.Key] = extraDatum.Value;
				}
			}
			try
			{
				Report(exception, warningLevel);
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

        /// <summary>
        /// Adds or replaces a single Data entry before delegating to the two-argument Report.
        /// </summary>
        public void Report(System.Exception exception, string key, string value, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            if (DoChecks() || exception == null)
            {
                return;
            }
	        try
	        {
		        exception.Data[key] = value;
				Report(exception, warningLevel);
	        }
	        catch (System.Exception ex)
	        {
				Device.PlatformServices.EmitInternalException(ex);
	        }
        }

		public void ReportCrashBlob(byte[] blob, string type)
		{
			if (DoChecks())
			{
				return;
			}
			try
			{
				WebApi.SubmitCrashBlob(blob, type);
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// True maps to "Background" and false to "Resumed". This try also catches the
		/// InsightsIsNotInitialized that Track's DoChecks throws outside Track's own try.
		/// </summary>
		private void OnBackgroundStateChange(bool backgroundState)
		{
			Device.PlatformServices.LogDebug("Background state change event");
			try
			{
				Track("X-App-State", new System.Collections.Generic.Dictionary<string, string>
				{
					{
						"Status",
						(!backgroundState) ? "Resumed" : "Background"
					}
				});
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// Blocks on WebApi.Save after tracking "Terminated", so queued events are saved before the
		/// process ends.
		/// </summary>
		private void OnTerminating()
		{
			if (DoChecks())
			{
				return;
			}
			try
			{
				Track("X-App-State", new System.Collections.Generic.Dictionary<string, string>
				{
					{
						"Status",
						"Terminated"
					}
				});
				WebApi.Save().Wait();
			}
			catch (System.Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex);
			}
		}

		/// <summary>
		/// Compares the stored file text with the current representation under ordinal comparison
		/// and returns true when they are not identical.
		/// </summary>
		internal bool DeviceInfoChanged(Xamarin.InsightsCore.Json.DeviceInfoData deviceInfoData)
		{
			string storedHash = IOWriter.ReadDiskImage("xamInsightsDeviceInfo.hash");
			return !(string.Compare(storedHash, deviceInfoData.GetRepresentation(), System.StringComparison.Ordinal) == 0);
		}

		/// <summary>
		/// Blocks on the platform's device info task. Because Update is evaluated before
		/// forceUpdate, the stored hash is refreshed even on a forced send. A forced call with
		/// unchanged data still submits.
		/// </summary>
		private void DeviceInfoCheck(bool forceUpdate = false)
		{
			if (DoChecks())
			{
				return;
			}
			var task = Device.PlatformServices.GetDeviceInfoData();
			task.Wait();
			Xamarin.InsightsCore.Json.DeviceInfoData deviceInfoData = task.Result;
			if (cachedDeviceInfo.Update(deviceInfoData.GetRepresentation()) || forceUpdate)
			{
				WebApi.SubmitDeviceInfo(new Xamarin.InsightsCore.Json.DeviceInfo(UserIdentity, deviceInfoData));
			}
		}

		/// <summary>
		/// Writes the representation text itself to the file name that cachedDeviceInfo also uses.
		/// </summary>
		internal void WriteStoredDeviceInfohash(Xamarin.InsightsCore.Json.DeviceInfoData deviceInfoData)
		{
			IOWriter.WriteDiskImage("xamInsightsDeviceInfo.hash", deviceInfoData.GetRepresentation());
		}

		internal System.Threading.Tasks.Task Save()
		{
			return WebApi.Save();
		}

		/// <summary>
		/// Nothing is recorded when DisableExceptionCatching is true. Otherwise it tracks
		/// "Crashed", then submits and saves. If either step throws, it falls back to a blocking
		/// Save of whatever is queued.
		/// </summary>
		private void OnUnhandledException(System.Exception exception)
		{
			if (DoChecks())
			{
				return;
			}
			if (!DisableExceptionCatching)
			{
				Device.PlatformServices.LogDebug(exception.ToString());
				try
				{
					Track("X-App-State", new System.Collections.Generic.Dictionary<string, string>
					{
						{
							"Status",
							"Crashed"
						}
					});
					WebApi.SubmitExceptionAndSave(exception, ReportSeverity.Error, "X-Unhandled-Exception");
				}
				catch (System.Exception)
				{
					Device.PlatformServices.LogDebug("Could not send exception, just saving.. ");
					WebApi.Save().Wait();
				}
			}
		}

		/// <summary>
		/// Unsubscribes itself before handling, so only the first unhandled exception is reported
		/// through this handler.
		/// </summary>
		private void PlatformServicesOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			if (DoChecks())
			{
				return;
			}
			Device.PlatformServices.UnhandledException -= new System.EventHandler<PortableUnhandledExceptionEventArgs>(PlatformServicesOnUnhandledException);
			System.Exception exception = portableUnhandledExceptionEventArgs.Exception;
			OnUnhandledException(exception);
		}

        /// <summary>
        /// Removes itself like the platform handler, so only the first unobserved task exception is
        /// reported. It passes the event's AggregateException on to OnUnhandledException.
        /// </summary>
        private void TaskSchedulerOnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            if (DoChecks())
            {
                return;
            }
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= new System.EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(TaskSchedulerOnUnobservedTaskException);
            OnUnhandledException(unobservedTaskExceptionEventArgs.Exception);
        }
	}
}
namespace Xamarin.InsightsCore {
    /// <summary>
    /// Static holder for the platform services, the single Core and the collection-type mask.
    /// </summary>
    internal static class Device {
        private static readonly object SyncRoot = new object();

        private static IPlatformServices platformServices;

        /// <summary>
        /// Volatile so that the double-checked lock in the Core getter publishes a fully built
        /// instance.
        /// </summary>
        private static volatile Core core;

        public static Xamarin.Insights.CollectionTypes DisabledCollectionTypes = Xamarin.Insights.CollectionTypes.None;

        /// <summary>
        /// The getter throws until Insights.Initialize assigns a value; almost every platform call
        /// in this code goes through it.
        /// </summary>
        internal static IPlatformServices PlatformServices {
            get {
                if (platformServices == null) {
                    throw new System.InvalidOperationException("You MUST call Xamarin.Insights.Initialize(); prior to using it.");
                }
                return platformServices;
            }
            set 
            {
            	platformServices = value;
            }
        }

        /// <summary>
        /// Checks presence without throwing; backs Insights.IsInitialized.
        /// </summary>
        internal static bool PlatformServiceExists {
            get {
                return platformServices != null;
            }
        }

        /// <summary>
        /// Fast path without the lock. Inside the lock it checks again, so two threads racing here
        /// still create only one Core.
        /// </summary>
        internal static Core Core {
            get {
	            if (core != null) return core;

	            lock (SyncRoot) {
		            if (core == null) {
			            core = new Core();
		            }
	            }
	            return core;
	        }
        }

        public static string Id
        {
			get
			{
				return Device.PlatformServices.GetDeviceId();
			}
		}

		/// <summary>
		/// Decodes the file bytes as UTF-8 and returns the .NET string hash code of that text. An
		/// empty file yields 0.
		/// </summary>
		public static System.Threading.Tasks.Task<int> GetStoredDeviceInfoHash()
		{
			return System.Threading.Tasks.Task.Factory.StartNew<int>(delegate
			{
				var task = platformServices.GetFileReadStream("xamInsightsDeviceInfo.hash");
				task.Wait();
				using (System.IO.Stream stream = task.Result) {
					if (stream.Length < 1L) {
	                		return 0;
	                	}
					byte[] data = new byte[stream.Length];
					stream.Read(data, 0, (int)stream.Length);
					string hex = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
	                
					return hex.GetHashCode();
				}
	        });
		}
    }
}
namespace Xamarin.InsightsCore {
	/// <summary>
	/// Reads and writes UTF-8 text files through the platform's streams, wrapping them in
	/// compression when the platform supports it.
	/// </summary>
	internal static class IOWriter
	{
		/// <summary>
		/// A null file name is ignored. An IOException is logged and then emitted as an internal
		/// exception with the extra flag set to true.
		/// </summary>
		public static void WriteDiskImage(string fileName, string stringToWrite)
		{
			if (fileName == null)
			{
				return;
			}
			lock (fileName)
			{
				Device.PlatformServices.LogDebug("writing to " + fileName + ": ");
				try
				{
					using (System.IO.Stream baseStream = Device.PlatformServices.GetFileWriteStreamBlocking(fileName))
					{
						System.IO.Stream stream;
						if (Device.PlatformServices.IsCompressedStreamSupported())
						{
							stream = Device.PlatformServices.GetCompressedStream(baseStream, Xamarin.InsightsCore.States.CompressionMode.Compress);
						}
						else
						{
							stream = baseStream;
						}
						// Truncates the file before writing, so shorter new content leaves no tail
						// of the older, longer content.
						baseStream.SetLength(0L);
						baseStream.Flush();

						byte[] dataBuffer = new System.Text.UTF8Encoding().GetBytes(stringToWrite);
						stream.Write(dataBuffer, 0, dataBuffer.Length);
						stream.Flush();
						// The compression wrapper is disposed here so its output is complete
						// before the using block disposes the base stream.
						if (stream != baseStream)
						{
							stream.Dispose();
						}
					}
				}
				catch (System.IO.IOException ex)
				{
					Device.PlatformServices.LogWarning("Could not write journal: " + ex.Message + "\n" + TinyJson.Serialize(ex));
					Device.PlatformServices.EmitInternalException(ex, true);
				}
			}
		}

		/// <summary>
		/// Reads in 4096-byte chunks until Read returns 0. For example, 5000 bytes give chunks of
		/// 4096, 904 and 0, which are joined into 5000 bytes. Failures surfacing through .Result as
		/// AggregateException return "".
		/// </summary>
		internal static string ReadDiskImage(string fileName)
		{
			lock (fileName)
			{
				Device.PlatformServices.LogDebug("Reading disk image: " + fileName);
				var stuff = new System.Collections.Generic.List<byte[]>();
				try
				{
					using (System.IO.Stream baseStream = Device.PlatformServices.GetFileReadStream(fileName).Result)
					{
						System.IO.Stream stream;
						if (Device.PlatformServices.IsCompressedStreamSupported())
						{
							stream = Device.PlatformServices.GetCompressedStream(baseStream, Xamarin.InsightsCore.States.CompressionMode.Decompress);
						}
						else
						{
							stream = baseStream;
						}
						var buffer = new byte[4096];
						int numberRead = stream.Read(buffer, 0, 4096);
						// Trims each chunk to the count actually read, so the final zero-length
						// read adds nothing to the total.
						System.Array.Resize(ref buffer, numberRead);
						stuff.Add(buffer);
						while (numberRead > 0)
						{
							buffer = new byte[4096];
							numberRead = stream.Read(buffer, 0, 4096);
							System.Array.Resize(ref buffer, numberRead);
							stuff.Add(buffer);
						}

						int totalLength = System.Linq.Enumerable.Sum(stuff, chunk => chunk.Length);
						var fullBuffer = new byte[totalLength];
						int currentBufferIndex = 0;
						foreach (var b in stuff)
						{
							System.Buffer.BlockCopy(b, 0, fullBuffer, currentBufferIndex, b.Length);
							currentBufferIndex += b.Length;
						}

						if (stream != baseStream)
						{
							stream.Dispose();
						}
						return System.Text.Encoding.UTF8.GetString(fullBuffer, 0, fullBuffer.Length);
					}
				}
				catch (System.AggregateException)
				{
					return "";
				}
			}
		}

		/// <summary>
		/// The lock is re-entered by ReadDiskImage on the same string, which is allowed because
		/// Monitor locks are reentrant.
		/// </summary>
		internal static System.Collections.Generic.List<ApiBlob> ReadBlobImage(string fileName)
		{
			lock (fileName)
			{
				var requests = new System.Collections.Generic.List<ApiBlob>();
				string fileString = ReadDiskImage(fileName);
				// Matches brace-delimited objects whose apiRevision, dataString, endpoint and
				// getType fields appear in any order; dataString may contain backslash escapes.
				var reg = new System.Text.RegularExpressions.Regex("\\s*{(?:(?:\\s*\"apiRevision\":\\s?(?<apiRevision>\\d+),?)|(?:\\s*\"dataString\":\\s?\"(?<dataString>(?:[^\"\\\\]|\\\\.)*)\",?)|(?:\\s*\"endpoint\":\\s?\"(?<endpoint>.*?)\",?)|(?:\\s*\"getType\":\\s?\"(?<getType>.*?)\",?))+\\s*}");
				System.Text.RegularExpressions.MatchCollection matches = reg.Matches(fileString);
				foreach (System.Text.RegularExpressions.Match match in matches)
				{
					try
					{
						string endpoint = match.Groups["endpoint"].Value;
						// A match without apiRevision gives "", and Convert.ToInt32 throws on it,
						// so the empty catch skips that record instead of failing the whole read.
						int apiRevision = System.Convert.ToInt32(match.Groups["apiRevision"].Value);
						string dataString = TinyJson.Unescape(match.Groups["dataString"].Value);
						var request = new ApiBlob(endpoint, apiRevision, dataString);
						requests.Add(request);
					}
					catch (System.Exception)
					{
					}
				}
				return requests;
			}
		}
	}
}
namespace Xamarin {
    /// <summary>
    /// Public entry point; Initialize must be called before any member that reaches Device.Core.
    /// </summary>
    public static class Insights
    {
        /// <summary>
        /// Platform services are set before Core is touched, because Core's constructor reads files
        /// through them. A repeated call replaces the services, but Core.Initialize returns early.
        /// </summary>
        public static void Initialize(string apiKey, Android.Content.Context context)
        {
            Xamarin.InsightsCore.Device.PlatformServices = new Xamarin.InsightsCore.PlatformServices(context);
            Xamarin.InsightsCore.Device.Core.Initialize(apiKey);
        }

        /// <summary>
        /// Reflects only that platform services were set. If Initialize threw for an empty key
        /// after setting them, this still returns true.
        /// </summary>
        public static bool IsInitialized
        {
            get {
                return Xamarin.InsightsCore.Device.PlatformServiceExists;
            }
        }
        
        /// <summary>
        /// Stored only in Device's static field; setting it does not touch Core.
        /// </summary>
        public static CollectionTypes DisableCollectionTypes
        {
			get {
				return Xamarin.InsightsCore.Device.DisabledCollectionTypes;
			}
			set {
				Xamarin.InsightsCore.Device.DisabledCollectionTypes = value;
			}
		}

		/// <summary>
		/// Before Initialize, reaching Device.Core builds a Core whose constructor needs
		/// PlatformServices, which throws InvalidOperationException.
		/// </summary>
		public static bool DisableCollection
		{
			get {
				return Xamarin.InsightsCore.Device.Core.DisableCollection;
			}
			set {
				Xamarin.InsightsCore.Device.Core.DisableCollection = value;
			}
		}

		public static bool DisableDataTransmission
		{
			get {
				return Xamarin.InsightsCore.Device.Core.DisableDataCommunication;
			}
			set {
				Xamarin.InsightsCore.Device.Core.DisableDataCommunication = value;
			}
		}

		public static bool DisableExceptionCatching
		{
			get {
				return Xamarin.InsightsCore.Device.Core.DisableExceptionCatching;
			}
			set {
				Xamarin.InsightsCore.Device.Core.DisableExceptionCatching = value;
			}
		}

		public static bool ForceDataTransmission
		{
			get {
				return Xamarin.InsightsCore.Device.Core.ForceDataCommunication;
			}
			set {
				Xamarin.InsightsCore.Device.Core.ForceDataCommunication = value;
			}
		}

		public static void Identify(string uid, System.Collections.Generic.IDictionary<string, string> table)
		{
			Xamarin.InsightsCore.Device.Core.Identify(uid, table);
		}

		public static void Identify(string uid, string key, string value)
		{
			Xamarin.InsightsCore.Device.Core.Identify(uid, key, value);
		}

		public static void Track(string trackIdentifier, System.Collections.Generic.IDictionary<string, string> table = null)
		{
			Xamarin.InsightsCore.Device.Core.Track(trackIdentifier, table);
		}

		/// <summary>
		/// Wraps the single key and value into a one-entry table.
		/// </summary>
		public static void Track(string trackIdentifier, string key, string value)
		{
			Xamarin.InsightsCore.Device.Core.Track(trackIdentifier, new System.Collections.Generic.Dictionary<string, string>
			{
				{
					key,
					value
				}
			});
		}

		/// <summary>
		/// Returns null when collection is disabled or silenced.
		/// </summary>
		public static ITrackHandle TrackTime(string identifier, System.Collections.Generic.IDictionary<string, string> table = null)
		{
			return Xamarin.InsightsCore.Device.Core.TrackTime(identifier, table);
		}

		public static ITrackHandle TrackTime(string identifier, string key, string value)
		{
			return Xamarin.InsightsCore.Device.Core.TrackTime(identifier, new System.Collections.Generic.Dictionary<string, string>
			{
				{
					key,
					value
				}
			});
		}

		public static void Report(System.Exception exception = null, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			Xamarin.InsightsCore.Device.Core.Report(exception, warningLevel);
		}

		public static void Report(System.Exception exception, System.Collections.IDictionary extraData, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			Xamarin.InsightsCore.Device.Core.Report(exception, extraData, warningLevel);
		}

        public static void Report(System.Exception exception, string key, string value, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            Xamarin.InsightsCore.Device.Core.Report(exception, key, value, warningLevel);
        }

		/// <summary>
		/// Returns WebApi's save task; callers may wait on it to make sure queued data is written.
		/// </summary>
		public static System.Threading.Tasks.Task Save()
		{
			return Xamarin.InsightsCore.Device.Core.Save();
		}

		/// <summary>
		/// Flags can be combined; for example HardwareInfo | Locale has the value 10.
		/// </summary>
		[System.FlagsAttribute]
		public enum CollectionTypes
		{
			None = 0,
			Jailbroken = 1,
			HardwareInfo = 2,
			NetworkInfo = 4,
			Locale = 8,
			OSInfo = 16
		}

		/// <summary>
		/// String constants for keys in Identify tables; each value equals its name.
		/// </summary>
		public static class Traits
		{
			public const string Address = "Address";

			public const string Age = "Age";

			public const string Avatar = "Avatar";

			public const string DateOfBirth = "DateOfBirth";

			public const string CreatedAt = "CreatedAt";

			public const string Description = "Description";

			public const string Email = "Email";

			public const string FirstName = "FirstName";

			public const string Gender = "Gender";

			public const string LastName = "LastName";

			public const string Name = "Name";

			public const string Phone = "Phone";

			public const string Website = "Website";
		}
	}
}
namespace Xamarin.InsightsCore {
	/// <summary>
	/// The parameterless constructor leaves Exception null and DisableInsights false.
	/// Core.HandleInternalException copies DisableInsights into its silentDisable flag.
	/// </summary>
	internal class PortableUnhandledExceptionEventArgs : System.EventArgs {
        public PortableUnhandledExceptionEventArgs(System.Exception exception)
            : this(exception, false)
        {
        }
        
        public PortableUnhandledExceptionEventArgs(System.Exception exception, bool disableInsights)
		{
			Exception = exception;
			DisableInsights = disableInsights;
		}

        public PortableUnhandledExceptionEventArgs()
        {
        }

		public System.Exception Exception
		{
			get;
			set;
		}

		public bool DisableInsights;
	}
}
namespace Xamarin.InsightsCore {
    using System;
    /// <summary>
    /// Carries raw crash bytes and their type string from the platform to WebApi.SubmitCrashBlob.
    /// </summary>
    internal class PortableCrashBlobEventArgs : EventArgs {
        public PortableCrashBlobEventArgs(Byte[] blob, String type) {
            Blob = blob;
            BlobType = type;
        }

        public Byte[] Blob { get; set; }
        public String BlobType { get; set; }
    }
}
namespace Xamarin.InsightsCore {
    using States;
    /// <summary>
    /// Carries the new network state that Core.OnNetworkChanged stores on WebApi's network
    /// availability.
    /// </summary>
    internal class FuzzyNetworkChangeEventArgs : System.EventArgs {
        public readonly FuzzyNetworkState State;
        
        public FuzzyNetworkChangeEventArgs(FuzzyNetworkState state) {
            State = state;
        }
    }
}
namespace Xamarin.InsightsCore {
	/// <summary>
	/// True when the app entered the background; Core tracks it as "Background", otherwise as
	/// "Resumed".
	/// </summary>
	internal class BackgroundedChangedEventArgs : System.EventArgs {
		public bool IsBackgrounded;

		public BackgroundedChangedEventArgs(bool isBackgrounded) {
			this.IsBackgrounded = isBackgrounded;
		}
	}
}
namespace Xamarin.InsightsCore {
    using System;
    /// <summary>
    /// Keeps the server's response text in Response; the base exception message is left at its
    /// default.
    /// </summary>
    internal class WebPostFailed : Exception {
        public readonly string Response;
        
        public WebPostFailed(string response) {
            Response = response;
        }
    }
}
