using System;
using System.Globalization;
using Android.Content;
using Android.Net;
using Android.OS;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Reads the device's description and network state, and reports network changes through a
	/// NetworkChangeReceiver registered while the app runs.
	/// </summary>
	class HardwareDetector
	{
		readonly Context context;
		readonly NetworkChangeReceiver networkChangeReceiver;
		readonly object syncRoot = new object ();
		CachedString deviceId;

		public event EventHandler<FuzzyNetworkState> NetworkStateChanged;

		public HardwareDetector (Context context)
		{
			this.context = context;
			networkChangeReceiver = new NetworkChangeReceiver (context);
			networkChangeReceiver.NetworkChanged += (sender, args) => {
				var handler = NetworkStateChanged;
				if (handler != null)
					handler (this, GetFuzzyNetworkState ());
			};
		}

		/// <summary>
		/// Starts listening for network changes; called on lifecycle transitions, once the
		/// platform services' handlers are in place.
		/// </summary>
		public void Create ()
		{
			try {
				networkChangeReceiver.Register ();
			} catch (InvalidAndroidContext) {
				// Without the receiver, network changes are simply not reported.
			}
		}

		public void Teardown ()
		{
			networkChangeReceiver.UnRegister ();
		}

		/// <summary>
		/// A random id made on first use and kept on disk, read lazily because the platform
		/// services are not set yet while this is constructed.
		/// </summary>
		public string DeviceId {
			get {
				lock (syncRoot) {
					if (deviceId == null)
						deviceId = new CachedString ("xamInsightsDeviceId.cache", true);
					if (deviceId.ToString () == "")
						deviceId.Update (Guid.NewGuid ().ToString ("N"));
					return deviceId.ToString ();
				}
			}
		}

		NetworkInfo GetActiveNetworkInfo ()
		{
			var manager = context.GetSystemService (Context.ConnectivityService) as ConnectivityManager;
			var info = manager == null ? null : manager.ActiveNetworkInfo;
			return info != null && info.GetState () == NetworkInfo.State.Connected ? info : null;
		}

		/// <summary>
		/// Mobile data counts as limited; any other connected network as unlimited.
		/// </summary>
		public FuzzyNetworkState GetFuzzyNetworkState ()
		{
			var info = GetActiveNetworkInfo ();
			if (info == null)
				return FuzzyNetworkState.None;
			return info.Type == ConnectivityType.Mobile ? FuzzyNetworkState.Limited : FuzzyNetworkState.Unlimited;
		}

		public DeviceInfoData GetDeviceInfoData ()
		{
			return new DeviceInfoData {
				DeviceId = DeviceId,
				AppVersion = Device.PlatformServices.GetAppVersion (),
				Os = "Android",
				OsVersion = Build.VERSION.Release,
				ApiLevel = (int)Build.VERSION.SdkInt,
				Manufacturer = Build.Manufacturer,
				Model = Build.Model,
				Locale = CultureInfo.CurrentCulture.Name
			};
		}

		public DeviceState GetDeviceState ()
		{
			var info = GetActiveNetworkInfo ();
			string network;
			if (info == null)
				network = States.Network.None;
			else if (info.Type == ConnectivityType.Wifi)
				network = States.Network.Wifi;
			else if (info.Type == ConnectivityType.Mobile)
				network = States.Network.Cellular;
			else
				network = States.Network.Connected;
			return new DeviceState { Network = network };
		}
	}
}
