/*
 * Contract for the platform-specific services the core relies on: exception and lifecycle events,
 * app and device state in async and blocking forms, file storage by id, compression, HTTP posting,
 * timing, hashing and logging. The core's web poster, for one, checks IsCompressedStreamSupported
 * before calling GetCompressedStream and logs each request and response through LogDebug.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal interface IPlatformServices
	{
		#region Events
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
		event EventHandler<EventArgs> Terminating;
		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
		#endregion

		void Ready ();

		void InjectMockEventEmitter (IMockUnhandledExceptionEventEmitter eventEmitter);

		string GetDeviceId ();

		bool IsBackgrounded ();

		IExceptionProcessor GetExceptionProcessor ();

		Assembly[] GetAssemblies ();

		Task<AppState> GetAppState ();

		Task<DeviceState> GetDeviceState ();

		Task<DeviceInfoData> GetDeviceInfoData ();

		Task<Stream> GetFileReadStream (string id);

		Task<Stream> GetFileWriteStream (string id);

		Stream GetFileWriteStreamBlocking (string id);

		string[] GetDirectoryListing ();

		void DeleteFile (string filename);

		AppState GetAppStateBlocking ();

		DeviceState GetDeviceStateBlocking ();

		string GetAppVersion ();

		void LogDebug (string message);

		void LogWarning (string message);

		/// <summary>
		/// When this returns false, WebPoster40 drops GZip and sends bodies as plain
		/// application/json.
		/// </summary>
		bool IsCompressedStreamSupported();

		/// <summary>
		/// WebPoster40 wraps the request stream with Compress and disposes the result to finish the
		/// body.
		/// </summary>
		Stream GetCompressedStream (Stream stream, CompressionMode compressionMode);

		IWebPoster CreateWebPoster ();

		IStopwatch GetStopwatch ();

		string GenerateHash (string input);

		void EmitInternalException (Exception exception, bool disableInsights = false);
	}
}
