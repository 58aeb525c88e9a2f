/*
 * Supplies the Android implementations of the services the core library needs: crash capture,
 * background and network state, hashing, compressed streams, device and app state, and
 * isolated-storage files. The constructor routes four crash sources into EmitUnhandledException,
 * which raises UnhandledException: AppDomain unhandled exceptions, unobserved task exceptions,
 * Android's unhandled-exception raiser and the Java default uncaught-exception handler.
 * Notifications from the background manager and the hardware detector are forwarded as
 * BackgroundStateChange, Terminating and NetworkChanged. The Task-returning getters run their
 * blocking counterparts on the thread pool.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Java.Net;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	[Preserve (AllMembers = true)]
	internal class PlatformServices : IPlatformServices
	{
		/// <summary>
		/// Shared detector that supplies the device id, device state and network state, and whose
		/// Create and Teardown calls follow the app's background and terminate events.
		/// </summary>
		readonly HardwareDetector hardwareDetector;
		readonly Context appContext;
		readonly ExceptionProcessor exceptionProcessor;
		readonly BackgroundManager backgroundManager;
		public PlatformServices (Context context)
		{
			appContext = context;
			hardwareDetector = new HardwareDetector (context);
			// The subscription forwards to NetworkChanged, and a change with no subscriber is dropped.
			hardwareDetector.NetworkStateChanged += (sender, state) => { var handler = NetworkChanged; if (handler != null) handler (this, new FuzzyNetworkChangeEventArgs (state)); };
			exceptionProcessor = new ExceptionProcessor (context);

			// The background manager exists only on API level 14 and above, so IsBackgrounded
			// checks the same level before reading it.
			if ((int)Build.VERSION.SdkInt >= 14) {
				backgroundManager = new BackgroundManager (context);

				backgroundManager.BackgroundedChanged += OnBackgroundManagerStateChange;
				backgroundManager.Terminating += OnBackgroundManagerTerminating;
			}

			AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnhandledException;
			AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledExceptionRaiser;

			var uncaughtExceptionHandler = new NativeUnhandledExceptionHandler ();
			// Only the Exception from the Java handler's event args is kept, and the sender passes
			// through unchanged.
			uncaughtExceptionHandler.NativeUnhandledException += (sender, args) => EmitUnhandledException (sender, args.Exception);
			// Replacing the Java default handler means uncaught Java exceptions on any thread
			// reach EmitUnhandledException.
			Java.Lang.Thread.DefaultUncaughtExceptionHandler = uncaughtExceptionHandler;
		}

		void OnBackgroundManagerStateChange (object sender, BackgroundedChangedEventArgs args)
		{
			hardwareDetector.Create ();
			// A transition with no subscriber is not passed on.
			var handler = BackgroundStateChange;
			if (handler != null)
				handler (this, args);
		}

		void OnBackgroundManagerTerminating (object sender, EventArgs args)
		{
			// Teardown on the hardware detector runs before subscribers hear about termination,
			// even when there are no subscribers.
			hardwareDetector.Teardown ();

			if (Terminating == null)
				return;

			try {
				Terminating (this, args);
			} catch (NullReferenceException) {
				// Can happen if the event is dereferenced at the same time the underlying object is finalized.
			}
		}

		/// <summary>
		/// Runs the main constructor first, so all real crash sources are wired before the mock
		/// emitter is added, and a null emitter leaves only the real ones.
		/// </summary>
		public PlatformServices (Context context, IMockUnhandledExceptionEventEmitter eventEmitter)
			: this (context)
		{
			if (eventEmitter == null)
				return;

			eventEmitter.UnhandledException += MockOnUnhandledException;
		}

		public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

		public void EmitUnhandledException (object sender, Exception exception)
		{
			if (UnhandledException == null)
				return;

			try {
				UnhandledException (sender, new PortableUnhandledExceptionEventArgs (exception));
			} catch (NullReferenceException) {
				// Can happen if the event is dereferenced at the same time the underlying object is finalized.
			}
		}

		public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;

		public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;

		public event EventHandler<EventArgs> Terminating;

		public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;

		public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;

		public void Ready ()
		{
			// Pushes the current network state once, so subscribers start with a known value
			// instead of waiting for the first change broadcast.
			NetworkChanged (this, new FuzzyNetworkChangeEventArgs (hardwareDetector.GetFuzzyNetworkState ()));
		}

		public void InjectMockEventEmitter (IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter == null)
				return;

			eventEmitter.UnhandledException += MockOnUnhandledException;
		}

		public Assembly[] GetAssemblies ()
		{
			return AppDomain.CurrentDomain.GetAssemblies ();
		}

		public bool IsBackgrounded ()
		{
			if ((int)Build.VERSION.SdkInt < 14) {
				return false;
			}

			return backgroundManager.IsBackgrounded;
		}

		public IExceptionProcessor GetExceptionProcessor ()
		{
			return exceptionProcessor;
		}

		public bool IsCompressedStreamSupported ()
		{
			return CompressionHandler.PerformCompressionCheck ();
		}

		public Stream GetCompressedStream (Stream stream, CompressionMode compressionMode)
		{
			return CompressionHandler.GetCompressedStream (stream, compressionMode);
		}

		public IWebPoster CreateWebPoster ()
		{
			return new WebPoster40 ();
		}

		public IStopwatch GetStopwatch ()
		{
			return new PlatformStopWatch ();
		}

		public string GenerateHash (string input)
		{
			var hashAlgorithm = new SHA512Managed ();
			// Encoding.Unicode is UTF-16 little-endian, so each character contributes two bytes;
			// for example, "ab" hashes four bytes.
			var blob = hashAlgorithm.ComputeHash (Encoding.Unicode.GetBytes (input));
			// BitConverter formats the 64-byte SHA-512 digest as uppercase hex pairs joined by
			// hyphens, giving a 191-character string (64 × 2 digits plus 63 hyphens).
			var hash = BitConverter.ToString (blob);
			return hash;
		}

		public void EmitInternalException (Exception exception, bool disableInsights = false)
		{
			if (InternalException == null)
				return;

			try {
				InternalException (this, new PortableUnhandledExceptionEventArgs (exception, disableInsights));
			} catch (NullReferenceException) {
				// Can happen if the event is dereferenced at the same time the underlying object is finalized.
			}
		}

		public string GetDeviceId ()
		{
			return hardwareDetector.DeviceId;
		}

		public Task<AppState> GetAppState ()
		{
			return Task.Run (() => GetAppStateBlocking ());
		}

		public Task<DeviceState> GetDeviceState ()
		{
			return Task.Run (() => GetDeviceStateBlocking ());
		}

		public Task<DeviceInfoData> GetDeviceInfoData ()
		{
			return Task.Run (() => hardwareDetector.GetDeviceInfoData ());
		}

		public Task<Stream> GetFileReadStream (string id)
		{
			return Task.Run<Stream> (() => {
				using (var storageFile = IsolatedStorageFile.GetUserStoreForApplication ()) {
					// FileMode.OpenOrCreate means reading an id that does not exist creates an
					// empty file and returns a zero-length stream rather than throwing.
					return storageFile.OpenFile (id, FileMode.OpenOrCreate, FileAccess.Read);
				}
			});
		}

		public Task<Stream> GetFileWriteStream (string id)
		{
			return Task.Run (() => GetFileWriteStreamBlocking (id));
		}

		public Stream GetFileWriteStreamBlocking (string id)
		{
			// The caller owns the returned stream and must dispose it.
			using (var storageFile = IsolatedStorageFile.GetUserStoreForApplication ()) {
				return storageFile.OpenFile (id, FileMode.OpenOrCreate, FileAccess.Write);
			}
		}

		public void DeleteFile (string filename)
		{
			using (var storageFile = IsolatedStorageFile.GetUserStoreForApplication ()) {
				try {
					storageFile.DeleteFile (filename);
				} catch (Exception) {
					// fail silently
				}
			}
		}

		public AppState GetAppStateBlocking ()
		{
			var memoryInfo = new Debug.MemoryInfo ();
			Debug.GetMemoryInfo (memoryInfo);

			// TotalPss is Android's proportional set size in kilobytes, and orientation is always
			// reported as "unknown".
			return new AppState {
				Backgrounded = IsBackgrounded (),
				MemoryUse = memoryInfo.TotalPss,
				Orientation = "unknown"
			};
		}

		public DeviceState GetDeviceStateBlocking ()
		{
			return hardwareDetector.GetDeviceState ();
		}

		public string[] GetDirectoryListing ()
		{
			return IsolatedStorageFile.GetUserStoreForApplication ().GetFileNames ();
		}

		public string GetAppVersion ()
		{
			try {
				// A bad or unusable context makes this throw, in which case the warning is logged
				// and "unknown" is returned instead of the version name.
				return appContext.PackageManager.GetPackageInfo (appContext.PackageName, 0).VersionName;
			} catch (Exception) {
				LogWarning ("Invalid Android context detected");
				return "unknown";
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void LogDebug (string message)
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void LogWarning (string message)
		{
			message = "Warning: " + message;
		}

		void MockOnUnhandledException (object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			// Mock events are unwrapped to their exception and re-raised through
			// EmitUnhandledException just like real crashes, with a fresh
			// PortableUnhandledExceptionEventArgs.
			EmitUnhandledException (sender, portableUnhandledExceptionEventArgs.Exception);
		}

		void HandleException (object sender, Exception exception)
		{
			EmitUnhandledException (sender, exception);
		}

		void CurrentDomainOnUnhandledException (object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			var exception = (Exception)unhandledExceptionEventArgs.ExceptionObject;
			HandleException (sender, exception);
		}

		void TaskSchedulerOnUnhandledException (object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
		{
			var exception = unobservedTaskExceptionEventArgs.Exception;
			// An unobserved task exception arrives as an AggregateException, which
			// DefaultExceptionProcessor.GetExtendedStackTrace expands into one child per inner
			// exception.
			HandleException (sender, exception);
		}

		void AndroidEnvironmentOnUnhandledExceptionRaiser (object sender, RaiseThrowableEventArgs raiseThrowableEventArgs)
		{
			var exception = raiseThrowableEventArgs.Exception;
			HandleException (sender, exception);
		}

		public delegate void UnhandledExceptionMockHandler (Exception exception);
	}
}
