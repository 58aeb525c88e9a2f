/*
 * Mirrors the device's current connectivity into the shared client state (network type, on/off
 * state, Wi-Fi SSID) and into a static connected flag, then tells the client when the network type
 * changes. The constructor, the static Initialize and OnReceive all run the same
 * UpdateNetworkStatus pass. That pass compares the detected type with the type the client already
 * holds and records in hasPreviouslyNotified whether it changed. OnReceive calls the client back
 * only when the type changed. Both fields are static, so every instance and Initialize read and
 * write the same state.
 */
using Android.App;
using Android.Content;
using Android.Net;
using FenbeTra;
using Network = FenbeTra.ENetworkType;

namespace BraleFen
{
    /// <summary>
    /// Called when network state receiver change.
    /// </summary>
    public class NetworkStateReceiver : BroadcastReceiver, INetworkStatus
    {
        /// <summary>
        /// Tri-state flag: null when no connectivity manager or no active network info was found,
        /// otherwise true or false from the active network's state.
        /// </summary>
        protected static bool? connected;
        /// <summary>
        /// Set on every update: true when the detected type equals the type the client already
        /// records, false when this update changed it. OnReceive notifies only when it is false.
        /// </summary>
        private static bool hasPreviouslyNotified;

        /// <summary>
        /// Constructor of this class.
        /// </summary>
        public NetworkStateReceiver(Context context)
        {
            // Reading the status on construction fills the client state before any broadcast
            // arrives.
            UpdateNetworkStatus(context);
        }
        
        /// <summary>
        /// Detect the network type, network state and if wifi network name
        /// </summary>
        protected static void UpdateNetworkStatus(Context context)
        {
            // Reset first so that a missing manager or missing active network leaves the flag
            // null, which IsNetworkConnected treats as not connected.
            connected = null;
            var connectivityManager = context.GetSystemService("connectivity") as ConnectivityManager;
            if (connectivityManager != null)
            {
                var activeNetworkInfo = connectivityManager.ActiveNetworkInfo;
                if (activeNetworkInfo != null)
                {
                    // Is network even connected?

                    if (activeNetworkInfo.GetState() == NetworkInfo.State.Connected)
                    {
                        connected = true;
                        CalvonexGlobalComponents.Client.ActiveNetworkState = ENetworkState.On;
                    }
                    else
                    {
                        connected = false;
                        CalvonexGlobalComponents.Client.ActiveNetworkState = ENetworkState.Off;
                    }

                    // Only a change of type decides notification. For example, Wi-Fi connected
                    // turning to Wi-Fi disconnected sets the state to Off, but ActiveNetwork stays
                    // Wifi, so hasPreviouslyNotified becomes true and no callback is made.
                    if (activeNetworkInfo.Type == ConnectivityType.Wifi)
                    {
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != Network.Wifi)
                        {
                            CalvonexGlobalComponents.Client.ActiveNetwork = Network.Wifi;
                            
                            // The SSID is read only when switching into Wi-Fi, not on repeated
                            // Wi-Fi updates.
                            var wifiManager = context.GetSystemService("wifi") as Android.Net.Wifi.WifiManager;
                            
                            if (wifiManager != null)
                                CalvonexGlobalComponents.Client.WifiNetworkSSID = wifiManager.ConnectionInfo.SSID;

                            hasPreviouslyNotified = false;
                        }
                        else
                        {
                            hasPreviouslyNotified = true;
                        }  
                    }
                    else if (activeNetworkInfo.Type == ConnectivityType.Mobile)
                    {
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != Network.Mobile) {

                            CalvonexGlobalComponents.Client.ActiveNetwork = Network.Mobile;
                            // Clears any SSID left over from a Wi-Fi connection.
                            CalvonexGlobalComponents.Client.WifiNetworkSSID = string.Empty;

                            hasPreviouslyNotified = false;
                        }
                        else
                        {
                            hasPreviouslyNotified = true;
                        }
                    }
                    else {

                        if (CalvonexGlobalComponents.Client.ActiveNetwork != Network.None) {

                            CalvonexGlobalComponents.Client.ActiveNetwork = Network.None;
                            // For any type other than Wi-Fi or mobile, the state is forced to
                            // None, replacing the On/Off value written above.
                            CalvonexGlobalComponents.Client.ActiveNetworkState = ENetworkState.None;
                            CalvonexGlobalComponents.Client.WifiNetworkSSID = string.Empty;
                            hasPreviouslyNotified = false;
                        }
                        else
                        {
                            hasPreviouslyNotified = true;
                        }  
                    }   
                }
                else {

                    // No active network: the same reset as an unknown type. The connected flag
                    // stays null.
                    if (CalvonexGlobalComponents.Client.ActiveNetwork != Network.None) {

                        CalvonexGlobalComponents.Client.ActiveNetwork = Network.None;
                        CalvonexGlobalComponents.Client.ActiveNetworkState = ENetworkState.None;
                        CalvonexGlobalComponents.Client.WifiNetworkSSID = string.Empty;
                        hasPreviouslyNotified = false;

                    } 
                    else {
                        hasPreviouslyNotified = true;
                    } 
                }   
            }
            else {

                // Without a connectivity manager nothing can be read, so the client is reset to no
                // network.
                if (CalvonexGlobalComponents.Client.ActiveNetwork != Network.None) {

                    CalvonexGlobalComponents.Client.ActiveNetwork = Network.None;
                    CalvonexGlobalComponents.Client.ActiveNetworkState = ENetworkState.None;
                    CalvonexGlobalComponents.Client.WifiNetworkSSID = string.Empty;
                    hasPreviouslyNotified = false;
                }
                else
                {
                    hasPreviouslyNotified = true;
                }  
            }
        }

        /// <summary>
        /// Called when the network state receiver initialize 
        /// </summary>
        public static void Initialize(Context context)
        {
            UpdateNetworkStatus(context);
        }

        /// <summary>
        /// Called when the network state receiver # change
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            // Broadcasts without extras are ignored entirely: no state update and no callback.
            if (intent == null || intent.Extras == null)
                return;

            UpdateNetworkStatus(context);
            
            // The client is called back only when this update changed the network type.
            if (!hasPreviouslyNotified)
                NotifyToClient();
        }

        /// <summary>
        /// Let client know that network state is changing
        /// </summary>
        private void NotifyToClient()
        {
            // Passes this receiver as the INetworkStatus, so the client can query
            // IsNetworkConnected.
            CalvonexGlobalComponents.Client.CallbackNetworkStatus(this);
        }

        /// <summary>
        /// For network status to check if the device in network connection is available,call when Change_netWork_State action receive
        /// </summary>
        public bool IsNetworkConnected()
        {
            // All three checks must hold. For example, a connected mobile network gives true, an
            // unknown type gives false because its state was set to None, and a null flag gives
            // false.
            return connected == true && CalvonexGlobalComponents.Client.ActiveNetwork != Network.None && CalvonexGlobalComponents.Client.ActiveNetworkState == ENetworkState.On;
        }
    }
}
