/*
 * Shows a preference screen of device types that can be added. Each click opens that type's
 * add-device activity, but only after guards against repeated clicks and, for the wireless alarm
 * and siren sensor, against devices already on the gateway. While started, the screen subscribes
 * to the shared client's network, connection and login events and keeps a connectivity broadcast
 * receiver registered. OnStart registers both, OnStop removes them, and OnDestroy also disposes
 * the receiver. Every client event handler runs its work through RunOnUiThread. The handlers
 * restart the connection, dismiss or retitle the loading and connect dialogs, and send the login
 * command once gateway info arrives.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Console = System.Console;

namespace BraleFen
{
    [Activity(Label = "Add Devices", Icon = "@drawable/icon", Theme = "@style/Theme.Senzostyle", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class SAddDevicesPreferenceActivity : SPreferenceActivity, INetworkEvents, IEvents
    {
        /// <summary>
        /// Each access calls FindPreference with a key from add_devices_preference. If a key is
        /// missing from that XML, the getter returns null and the += or -= that uses it throws.
        /// </summary>
        private Preference AddSmartSwitchPref => FindPreference("add_smart_switch");
        private Preference AddPocketRemotePref => FindPreference("add_pocket_remote");
        private Preference AddWirelessSensorPref => FindPreference("add_wireless_sensor");
        private Preference AddWirelessSirenSensorPref => FindPreference("add_wireless_siren_sensor");
        private Preference AddWirelessAlarmPref => FindPreference("add_wireless_alarm");

        /// <summary>
        /// Created in OnCreate and registered for connectivity changes by ReRegisterReceiver. It is
        /// unregistered in OnStop and OnDestroy, and OnDestroy disposes it and sets it to null.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            try
            {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);

                AddPreferencesFromResource(Resource.Xml.add_devices_preference);

                // The receiver is built with the application context. If a receiver already
                // exists, the static Initialize is called with this activity instead.
                if (networkStateReceiver == null)
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                else
                    NetworkStateReceiver.Initialize(this);
            }
            catch (Exception ex)
            {
                // A failure while building the screen opens the fail-safe dialog and does not
                // propagate out of OnCreate.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            // The receiver is registered before the events are wired. Both helpers remove before
            // they add, so repeated starts leave each handler and the receiver registered once.
            ReRegisterReceiver();
            ReRegisterEvents();
        }

        protected override void OnStop()
        {
            base.OnStop();

            try
            {
                // Removing a handler that was never added is a no-op for C# events, so this is
                // safe to call even if OnStart failed part way.
                RemovePreferenceEvents();
                RemoveNetworkEvents();

                try
                {
                    // Android throws when unregistering a receiver that is not registered. The
                    // empty catch swallows that so the stop sequence still finishes.
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch { }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                // Preference events are left alone here and only the client subscriptions are
                // dropped. The -= calls are harmless if OnStop already removed them.
                RemoveNetworkEvents();

                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch { }

                // The receiver is disposed only after the unregister attempt. The field is cleared
                // so a later OnCreate on the same instance would build a new one.
                if (networkStateReceiver != null)
                {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
            finally
            {
                // base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
                // fails.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// Acts only when wasInBackground is true. It then rebuilds the client subscriptions,
        /// removing before adding so each is present once, and re-registers the receiver.
        /// Preference click handlers are not touched.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);

            if (!wasInBackground) return;

            RemoveNetworkEvents();
            AddNetworkEvents();
            ReRegisterReceiver();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {
                    // The action-bar up arrow enabled in OnCreate closes this screen and reports
                    // the item as handled. If anything throws, the fail-safe dialog is shown and
                    // false is returned.
                    case global::Android.Resource.Id.Home:
                        Finish();

                        return true;

                    default:
                        return base.OnOptionsItemSelected(item);
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }

            return false;
        }

        #region <Receiver & Event Handlers>

        /// <summary>
        /// Unregisters first so a second RegisterReceiver never stacks, and ignores the failure
        /// when nothing was registered. The finally block guarantees registration for
        /// ConnectivityAction whichever way the unregister went.
        /// </summary>
        public void ReRegisterReceiver()
        {
            try
            {
                UnregisterReceiver(networkStateReceiver);
                Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
            }
            catch
            {
                //ignored
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
            }
        }

        /// <summary>
        /// All removals happen before any additions. The order keeps one subscription per handler
        /// even when called repeatedly.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemovePreferenceEvents();
            RemoveNetworkEvents();
            AddNetworkEvents();
            AddPreferenceEvents();
        }

        private void AddPreferenceEvents()
        {
            AddSmartSwitchPref.PreferenceClick += AddSmartSwitchPrefOnPreferenceClick;
            AddPocketRemotePref.PreferenceClick += AddPocketRemotePrefOnPreferenceClick;
            AddWirelessSensorPref.PreferenceClick += AddWirelessSensorPrefOnPreferenceClick;
            AddWirelessSirenSensorPref.PreferenceClick += AddWirelessSirenSensorPrefOnPreferenceClick;
            AddWirelessAlarmPref.PreferenceClick += AddWirelessAlarmPrefOnPreferenceClick;
        }

        private void RemovePreferenceEvents()
        {
            AddSmartSwitchPref.PreferenceClick -= AddSmartSwitchPrefOnPreferenceClick;
            AddPocketRemotePref.PreferenceClick -= AddPocketRemotePrefOnPreferenceClick;
            AddWirelessSensorPref.PreferenceClick -= AddWirelessSensorPrefOnPreferenceClick;
            AddWirelessSirenSensorPref.PreferenceClick -= AddWirelessSirenSensorPrefOnPreferenceClick;
            AddWirelessAlarmPref.PreferenceClick -= AddWirelessAlarmPrefOnPreferenceClick;
        }

        #endregion <Receiver & Event Handlers>

        #region <Network Event>

        /// <summary>
        /// The event manager belongs to the static CalvonexGlobalComponents.Client, not to this
        /// activity. Each += in AddNetworkEvents needs its matching -= here.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
        }

        /// <summary>
        /// Restarts the connection by calling StopConnect, setting IsReconnecting and calling
        /// StartConnect. The first branch always restarts: cellular with a Relay connection, or
        /// WiFi with an AP connection (&amp;&amp; binds before ||). Otherwise, a connected client
        /// restarts only if login has not succeeded. A disconnected client restarts when any
        /// network is active. For example, a client on WiFi with a Relay connection, connected and
        /// logged in, is left alone.
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                Console.WriteLine("••••• SHomeActivity::ClientOnNetworkAvailable() •••••");

                if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Cellular && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Relay
                    || CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.AP)
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Success)
                        return;

                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.NoNetwork)
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
            });
        }

        /// <summary>
        /// On losing the network, all three progress dialogs are closed before the connection is
        /// stopped, so no dialog is left waiting on a dead connection.
        /// </summary>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();

                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() => { });
        }

        /// <summary>
        /// Closes the same three dialogs as NetworkUnavailable but does not call StopConnect.
        /// </summary>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }

        /// <summary>
        /// ConnectDialogText lives on the shared client, so each step appends to whatever text the
        /// dialog already had. A title T becomes T. after server info and T.. after gateway info.
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                // Gateway info is the trigger for logging in. The current profile's credentials
                // are sent with the gateway's seed, and the outcome returns through
                // LoginSuccessful or LoginFailed below.
                var username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password));
            });
        }

        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // A successful login ends every progress dialog this screen may have left open.
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }

        /// <summary>
        /// Shows the failure message in a dialog that cannot be cancelled, so the only way out is
        /// OK. OK stops a live connection, then FinishAffinity closes this activity and those below
        /// it in the task before SStartActivity opens.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                var dialogThemeContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var builder = new AlertDialog.Builder(dialogThemeContext);

                builder.SetTitle("ERROR");
                builder.SetMessage(args.Message);
                builder.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }

                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                builder.SetCancelable(false);
                builder.Show();
            });
        }

        #endregion <Network Event>

        #region <Event Handlers>

        /// <summary>
        /// Returns if the sender is not a Preference or if HasMultiClick reports a repeated click.
        /// The alarm is refused when AlarmData already exists or when any sensor in SensorList has
        /// Model 130. Each refusal shows a non-cancellable error whose OK button only dismisses it.
        /// Only when both checks pass does the add-alarm activity open.
        /// </summary>
        private void AddWirelessAlarmPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            if (!(sender is Preference pref) || AndroidModalHandler.HasMultiClick(pref))
                return;

            if (CalvonexGlobalComponents.SmartDataHandler.AlarmData != null)
            {
                var dialogThemeContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var builder = new AlertDialog.Builder(dialogThemeContext);

                builder.SetTitle("ERROR");
                builder.SetMessage("Unable to add Wireless Alarm because another Wireless Alarm has existed in the gateway.");
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.SetCancelable(false);
                builder.Show();
                return;
            }
            foreach (var sensor in CalvonexGlobalComponents.SmartDataHandler.SensorList)
            {
                if (sensor.Model == 130)
                {
                    var dialogThemeContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var builder = new AlertDialog.Builder(dialogThemeContext);

                    builder.SetTitle("ERROR");
                    builder.SetMessage("Unable to add Wireless Alarm because Wireless Siren Sensor has existed in the gateway.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
            }

            var intent = new Intent(this, typeof(SAddWirelessAlarmActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }
        /// <summary>
        /// Applies the same two checks as the alarm handler, existing AlarmData or any sensor with
        /// Model 130, with different messages. Either condition therefore blocks both the alarm and
        /// the siren sensor.
        /// </summary>
        private void AddWirelessSirenSensorPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            if (!(sender is Preference pref) || AndroidModalHandler.HasMultiClick(pref))
                return;

            if (CalvonexGlobalComponents.SmartDataHandler.AlarmData != null)
            {
                var dialogThemeContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var builder = new AlertDialog.Builder(dialogThemeContext);

                builder.SetTitle("ERROR");
                builder.SetMessage("Unable to add Wireless Siren Sensor because Wireless Alarm has existed in the gateway.");
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.SetCancelable(false);
                builder.Show();
                return;
            }
            foreach (var sensor in CalvonexGlobalComponents.SmartDataHandler.SensorList)
            {
                if (sensor.Model == 130)
                {
                    var dialogThemeContext = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var builder = new AlertDialog.Builder(dialogThemeContext);

                    builder.SetTitle("ERROR");
                    builder.SetMessage("Unable to add Wireless Siren Sensor because another Wireless Siren Sensor has existed in the gateway.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
            }

            var intent = new Intent(this, typeof(SAddWirelessSirenSensorActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        /// <summary>
        /// The wireless sensor, pocket remote and smart switch entries have no gateway checks, only
        /// the sender and multi-click guard.
        /// </summary>
        private void AddWirelessSensorPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            if (!(sender is Preference pref) || AndroidModalHandler.HasMultiClick(pref))
                return;

            var intent = new Intent(this, typeof(SAddWirelessSensorActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        private void AddPocketRemotePrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            if (!(sender is Preference pref) || AndroidModalHandler.HasMultiClick(pref))
                return;

            var intent = new Intent(this, typeof(SAddPocketRemoteActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        private void AddSmartSwitchPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            if (!(sender is Preference pref) || AndroidModalHandler.HasMultiClick(pref))
                return;

            var intent = new Intent(this, typeof(SAddSmartSwitchActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        #endregion <Event Handlers>
    }
}
