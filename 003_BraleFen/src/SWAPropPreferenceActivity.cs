/*
 * Builds a preference screen from one CalvonexWirelessAlarm: general values are shown read-only,
 * and two valid-duration pickers convert between list positions and device values before sending a
 * SetIOInterfacePropAdvanced command. Gateway requests go out through the shared client, and
 * results come back as EventManager events whose handlers move onto the UI thread. BBReply is
 * routed by command name to per-command dialog builders, and UpdateWirelessAlarm replaces the
 * sensor object and reruns InitPreferences. Subscriptions and the connectivity receiver are
 * attached in OnStart and on return from background, and removed in OnStop and OnDestroy. The
 * preference XML must be loaded before any preference accessor runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Debug = System.Diagnostics.Debug;

namespace BraleFen
{
    /// <summary>
    /// Settings screen for one wireless alarm sensor. The sensor arrives as JSON in the "jsonData"
    /// intent extra. Gateway traffic goes through the shared CalvonexGlobalComponents.Client.
    /// Replies come back as events that this activity subscribes to while it is started.
    /// </summary>
    [Activity(
        Theme = "@style/Theme.Senzostyle",
        ConfigurationChanges = ConfigChanges.Orientation,
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class SWAPropPreferenceActivity : SPreferenceActivity, INetworkEvents, IEvents
    {
        // Network state change receiver
        private NetworkStateReceiver networkStateReceiver;
        private bool NeedInterfaceUpdate { get; set; }

        /// <summary>
        /// Common Shared Preferences for this application
        /// </summary>
        private ISharedPreferences SharedPreferences
        {
            get { return PreferenceManager.GetDefaultSharedPreferences(this); }
        }

        #region Object
        /// <summary>
        /// The Wireless Alarm
        /// </summary>
        private CalvonexWirelessAlarm WirelessAlarm { get; set; }

        /// <summary>
        /// Dialog for showing Progress while connecting, sending and receiving data
        /// </summary>
        public AlertDialog Dialog { get; private set; }
        #endregion

        #region General Properties Preferences
        // "General Properties" category
        private PreferenceCategory GlobalPropertiesCategory
        {
            // Each accessor in these regions looks up its preference by key on every read, so it
            // returns null until AddPreferencesFromResource has run in OnCreate. It also returns
            // null if the key is missing from the XML or, for the cast accessors, if the found
            // preference has a different type.
            get { return FindPreference("interface_global_category") as PreferenceCategory; }
        }

        private Preference ModelPref
        {
            get { return FindPreference("interface_model"); }
        }
        private Preference SerialNoPref
        {
            get { return FindPreference("interface_serial_no"); }
        }
        private Preference FirmwareVersionPref
        {
            get { return FindPreference("interface_firmware_version"); }
        }

        private Preference FirmwareChecksumPref
        {
            get { return FindPreference("interface_firmware_checksum"); }
        }

        #endregion

        #region Sensor List Preferences
        private PreferenceCategory SensorListPropertiesCategory
        {
            get { return FindPreference("interface_advanced_category") as PreferenceCategory; }
        }
        private Preference SensorListPref
        {
            get { return FindPreference("interface_sensorlist"); }
        }
        #endregion

        #region Advanced Properties Preferences
        // "Advanced Properties" category
        private PreferenceCategory AdvancedPropertiesCategory
        {
            get { return FindPreference("interface_advanced_properties") as PreferenceCategory; }
        }
        /// <summary>
        /// Both duration pickers are filled by InitAdvancedPreferences and are only wired to the
        /// gateway through their PreferenceChange handlers, which AddPreferenceEvents attaches.
        /// </summary>
        private SNumberPickerDialogPreference OnValidDurationPref
        {
            get { return FindPreference("interface_open_valid_duration") as SNumberPickerDialogPreference; }
        }
        private SNumberPickerDialogPreference OffValidDurationPref
        {
            get { return FindPreference("interface_close_valid_duration") as SNumberPickerDialogPreference; }
        }
        #endregion

        #region Sensor List Engineer Properties Preferences
        // "Sensor List Engineer Properties" category
        private PreferenceCategory SensorListEngineerPropertiesCategory
        {
            get { return FindPreference("interface_sensor_list_engineer_properties") as PreferenceCategory; }
        }
        #endregion

        #region Activity Life Cycle

        /// <summary>
        /// Creation Callback
        /// </summary>
        /// <param name="bundle"></param>
        protected override void OnCreate(Bundle bundle)
        {
            // base.OnCreate runs outside the try, so a failure there is not routed to the
            // fail-safe dialog.
            base.OnCreate(bundle);
            try
            {
                // Enable home
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);

                // Get the CalvonexDevice
                var jsonData = Intent.GetStringExtra("jsonData");
                // WirelessAlarm must be set before InitPreferences, because every Init method
                // reads from it. A malformed extra throws here and lands in the catch, so nothing
                // after this line runs.
                WirelessAlarm = Newtonsoft.Json.JsonConvert.DeserializeObject<CalvonexWirelessAlarm>(jsonData);

                // Initialize Preferences
                AddPreferencesFromResource(Resource.Xml.senzowapropsettings);
                // This call must come after AddPreferencesFromResource, because the accessors find
                // preferences by key in the loaded XML. After it, the receiver is created once and
                // a ReadWAProp request is sent for this sensor's serial number; the reply arrives
                // later through BBReply, which OnStart subscribes.
                InitPreferences();

                // Setup network state receiver
                if (networkStateReceiver == null)
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                else
                    NetworkStateReceiver.Initialize(this);

                // Read setting for correctness
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadWAPropCommand(WirelessAlarm.SerialNo), false, 15000, 0);
            }
            catch (Exception ex)
            {
                // Any failure during setup, including a failed deserialization or a missing
                // preference, is shown through the fail-safe dialog instead of crashing the
                // activity.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Starting Callback
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            try
            {
                // Subscriptions are made here rather than in OnCreate because OnStop removes them,
                // so they are restored every time the activity becomes visible again.
                ReRegisterReceiver();
                // ReRegisterEvents detaches before it attaches, so repeated starts never leave a
                // handler subscribed twice.
                ReRegisterEvents();
               
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Stopping Callback
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                // Handlers are detached while the activity is stopped, so gateway replies that
                // arrive in the meantime do not try to show dialogs from a hidden activity.
                RemovePreferenceEvents();
                RemoveNetworkEvents();

                // Unregister network receiver
                try
                {
                    // UnregisterReceiver throws when the receiver is not currently registered. The
                    // empty catch lets the rest of OnStop finish in that case.
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    //ignore
                }

            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Destroying Callback
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                // OnStop normally runs first, so these removals and the unregister below may act
                // on nothing. Removing a delegate that is not subscribed does nothing, and a
                // failed unregister is swallowed.
                RemovePreferenceEvents();
                RemoveNetworkEvents();

                // Only delete receiver when this app is permanently closed
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    //ignore
                }

                // Cancel custom dialog
                if (Dialog != null)
                {
                    // Dialog holds only the dialogs created by ClientOnEnterSetupMode and
                    // ClientOnSetIOInterfacePropAdvanced. It is dismissed before disposal so no
                    // window is left attached to the destroyed activity.
                    if (Dialog.IsShowing)
                        Dialog.Dismiss();
                    Dialog.Dispose();
                    Dialog = null;
                }

                // Dispose everything
                if (networkStateReceiver != null)
                {
                    // The receiver is disposed only after it has been unregistered above and is
                    // then cleared, so a later null check sees that it is gone.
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
                // Clean ups
                base.OnDestroy();
            }
        }

        /// <summary>
        /// Only network events and the receiver are refreshed here. Preference events are left as
        /// they are, because they are tied to OnStart and OnStop.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);

            // When the app comes back from background, the handlers are removed and added again,
            // so there is exactly one subscription of each even if they were still attached.
            if (wasInBackground)
            {
                // Detach Event Handler
                RemoveNetworkEvents();

                // Attach Event Handler
                AddNetworkEvents();

                ReRegisterReceiver();
            }
        }

        #endregion

        #region Events Callback

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                // The Up arrow enabled in OnCreate closes this screen instead of navigating to a
                // parent. Any other item goes to the base class.
                switch (item.ItemId)
                {
                    // Home Button
                    case Android.Resource.Id.Home:
                        Finish();
                        return true;
                }
                return base.OnOptionsItemSelected(item);
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Called from OnCreate, after a device timeout, and after each UpdateWirelessAlarm. Each
        /// run rewrites summaries and picker positions from the current WirelessAlarm.
        /// </summary>
        private void InitPreferences()
        {
            InitGeneralPreferences();
            InitSensorListPreferences();
            InitAdvancedPreferences();
            InitEngineerPreferences();
        }

        private void InitSensorListPreferences()
        {
        }

        // "Sensor List Engineer Properties" category
        private void InitEngineerPreferences()
        {
            // The null check lets this run on every InitPreferences call: after the first removal,
            // FindPreference no longer finds the category, so later calls skip it.
            if (SensorListEngineerPropertiesCategory != null)
                PreferenceScreen.RemovePreference(SensorListEngineerPropertiesCategory);
        }

        // "Advanced Properties" category
        private void InitAdvancedPreferences()
        {
            #region Sensor Open Valid Duration
            // The picker works on positions into the option list, not on device values. MinValue 0
            // and MaxValue Count-1 keep every selectable position a valid index into both Keys and
            // Values.
            OnValidDurationPref.IsCollection = true;
            OnValidDurationPref.DisplayedValues = CalvonexWirelessAlarm.SensorOpenValidDurationOptions.Values.ToList();
            OnValidDurationPref.MaxValue = OnValidDurationPref.DisplayedValues.Count - 1;
            OnValidDurationPref.MinValue = 0;
            // The device value is divided by 8 to get an option key, and the position of that key
            // becomes the picker value. For example, a stored 24 gives key 3; if 3 is the third
            // key, Value becomes 2. Integer division also maps 20 to key 2.
            OnValidDurationPref.Value = CalvonexWirelessAlarm.SensorOpenValidDurationOptions.Keys.ToList().IndexOf((WirelessAlarm.SensorOpenValidDuration / 8));
            // IndexOf returns -1 when the stored value matches no key, so the picker falls back to
            // the first option.
            if (OnValidDurationPref.Value == -1)
                OnValidDurationPref.Value = 0;
            OnValidDurationPref.Suffix = "seconds";

            #region Sensor Close Valid Duration
            // The close duration uses the same position/key scheme as the open duration, but with
            // its own option table.
            OffValidDurationPref.IsCollection = true;
            OffValidDurationPref.DisplayedValues = CalvonexWirelessAlarm.SensorCloseValidDurationOptions.Values.ToList();
            OffValidDurationPref.MaxValue = OffValidDurationPref.DisplayedValues.Count - 1;
            OffValidDurationPref.MinValue = 0;
            // Same divide-by-8 lookup as the open duration. The position found here must refer to
            // the same entry in both Keys and Values for the label to match the device value.
            OffValidDurationPref.Value = CalvonexWirelessAlarm.SensorCloseValidDurationOptions.Keys.ToList().IndexOf((WirelessAlarm.SensorCloseValidDuration / 8));
            if (OffValidDurationPref.Value == -1)
                OffValidDurationPref.Value = 0;
            OffValidDurationPref.Suffix = "seconds";
            #endregion

            #endregion
        }
        #endregion

        // "General Properties" category
        private void InitGeneralPreferences()
        {
            // All general preferences are disabled, so they serve only as read-only displays of
            // the sensor data.
            ModelPref.Summary = WirelessAlarm.Name;
            ModelPref.Enabled = false;
            SerialNoPref.Summary = WirelessAlarm.UserSerialNo;
            SerialNoPref.Enabled = false;
            FirmwareVersionPref.Enabled = false;
            FirmwareVersionPref.Summary = String.Format("Ver. {0}", WirelessAlarm.FirmwareVersion);
            FirmwareChecksumPref.Enabled = false;
            // The checksum is shown in uppercase hexadecimal with no padding, for example 255
            // becomes "FF".
            FirmwareChecksumPref.Summary = WirelessAlarm.FirmwareChecksum.ToString("X");
        }

        // Re-register Network Receiver
        public void ReRegisterReceiver()
        {
            // Unregistering first makes this safe to call repeatedly from OnStart and
            // OnApplicationBackgrounded. Registering an already registered receiver a second time
            // is avoided this way.
            try
            {
                // Throws if the receiver was not registered yet, for example on the first OnStart.
                // The catch ignores that.
                UnregisterReceiver(networkStateReceiver);
                Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
            }
            catch
            {
                //ignore
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                // Registration is in the finally block, so it happens whether or not the
                // unregister above succeeded. The filter limits delivery to connectivity changes.
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
            }
        }


        #region Events Handler
        /// <summary>
        /// Re-attach Event Handlers
        /// <para>Detaches and attaches the preference and client event handlers again</para>
        /// </summary>
        public void ReRegisterEvents()
        {
            // Removing before adding keeps each handler subscribed once, because C# event += would
            // otherwise add a duplicate that fires twice per event.
            RemovePreferenceEvents();
            RemoveNetworkEvents();

            AddPreferenceEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Null checks let this run even when a preference key is missing from the loaded XML.
        /// </summary>
        private void RemovePreferenceEvents()
        {
            #region Preference Click
            if (OnValidDurationPref != null)
                OnValidDurationPref.PreferenceChange -= OnValidDurationPrefOnPreferenceChange;
            if (OffValidDurationPref != null)
                OffValidDurationPref.PreferenceChange -= OffValidDurationPrefOnPreferenceChange;
            if (SensorListPref != null)
                SensorListPref.PreferenceClick -= SensorListPrefOnPreferenceClick;
            #endregion
        }

        private void AddPreferenceEvents()
        {
            #region Preference Click
            if (OnValidDurationPref != null)
                OnValidDurationPref.PreferenceChange += OnValidDurationPrefOnPreferenceChange;
            if (OffValidDurationPref != null)
                OffValidDurationPref.PreferenceChange += OffValidDurationPrefOnPreferenceChange;
            if (SensorListPref != null)
                SensorListPref.PreferenceClick += SensorListPrefOnPreferenceClick;
            #endregion
        }


        /// <summary>
        /// Detaches every handler that AddNetworkEvents attaches. Both lists must stay in step: a
        /// handler added there but missing here would outlive the activity on the shared client.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateWirelessAlarm -= ClientOnUpdateWirelessAlarm;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
        }

        /// <summary>
        /// The EventManager belongs to the shared client, so these subscriptions keep a reference
        /// to this activity until RemoveNetworkEvents runs.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateWirelessAlarm += ClientOnUpdateWirelessAlarm;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
        }
        #endregion

        #region Preference Change Handler

        private void SensorListPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var pref = sender as Preference;
            // The event is ignored when the sender is not a Preference or when HasMultiClick
            // reports true for it.
            if (pref == null || pref.HasMultiClick())
                return;

            // The dialog receives the current WirelessAlarm object and the clicked preference. Its
            // FragmentManager tag is empty.
            var fragment = new SWASensorListPropertiesDialog(WirelessAlarm, pref);
            fragment.Show(FragmentManager, string.Empty);
        }

        private void OffValidDurationPrefOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var numPicker = sender as SNumberPickerDialogPreference;
            // The event is ignored if the sender is not the number picker type or if HasMultiClick
            // reports true.
            if (numPicker == null || numPicker.HasMultiClick())
                return;

            // NewValue carries the selected position, not the device value. For example, "2"
            // selects the third key, and that key times 8 is sent. With key 1 the gateway receives
            // 8.
            var value = int.Parse(preferenceChangeEventArgs.NewValue.ToString());
            // Keys keeps the same order here as in InitAdvancedPreferences, so the position the
            // picker shows maps back to the key it was built from.
            var actualValue = CalvonexWirelessAlarm.SensorCloseValidDurationOptions.Keys.ToArray()[value] * 8;

            NeedInterfaceUpdate = true;
            // The result arrives through BBReply as "SetIOInterfacePropAdvanced" and is handled by
            // ClientOnSetIOInterfacePropAdvanced.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetIOInterfacePropAdvancedCommand(WirelessAlarm.SerialNo, "SensorCloseValidDuration", actualValue), true, 20000, 0);
        }

        private void OnValidDurationPrefOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var numPicker = sender as SNumberPickerDialogPreference;
            if (numPicker == null || numPicker.HasMultiClick())
                return;

            var value = int.Parse(preferenceChangeEventArgs.NewValue.ToString());
            // This is the inverse of the divide-by-8 lookup in InitAdvancedPreferences. A device
            // value that is not a multiple of 8 comes back rounded down to the key's multiple.
            var actualValue = CalvonexWirelessAlarm.SensorOpenValidDurationOptions.Keys.ToArray()[value] * 8;

            NeedInterfaceUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetIOInterfacePropAdvancedCommand(WirelessAlarm.SerialNo, "SensorOpenValidDuration", actualValue), true, 20000, 0);
        }
        #endregion

        #region Network Event Handler
        /// <summary>
        /// On Device Timed Out
        /// </summary>
        private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            // Client events may be raised off the UI thread, so the toast and the preference
            // refresh are marshalled here. InitPreferences puts the pickers back to the last known
            // WirelessAlarm values.
            RunOnUiThread(() =>
            {
                RunOnUiThread(() => Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show());
                InitPreferences();
            });
        }

        /// <summary>
        /// On response success
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            // All reply handlers below build and show AlertDialogs, so they run only inside this
            // UI-thread callback.
            RunOnUiThread(() =>
            {
                // Replies are routed by their command name string. Any command not listed here is
                // ignored by this activity.
                switch (args.Command)
                {
                    case "SetIOInterfacePropAdvanced":
                        ClientOnSetIOInterfacePropAdvanced(args.Reply, args.Status, args.Message);
                        break;
                    case "EnterSetupMode":
                        ClientOnEnterSetupMode(args.Reply, args.Status, args.Message);
                        break;
                    case "status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "ReadWAProp":
                        ClientOnReadWAProp(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
            });
        }

        /// <summary>
        /// Retrieved Server Info Callback
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            // Appends one dot to the shared connect text as each connection stage completes. For
            // example, "Connecting to server ." becomes "Connecting to server ..", and then
            // "Connecting to server ..." after gateway info arrives.
            RunOnUiThread(() =>
            {
                // Update Connecting Dialog Text
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        /// <summary>
        /// Retrieved Gateway Info Callback
        /// </summary>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            // This is the step that starts login: the seed from GatewayInfo is sent with the
            // current profile's credentials. The outcome comes back as LoginSuccessful or
            // LoginFailed.
            RunOnUiThread(() =>
            {
                // Update Connecting Dialog Text
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                // Send Login Command
                var username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password), false, 15000, 0);
            });
        }

        /// <summary>
        /// On Connection Failed
        /// </summary>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            // A failed connection closes every progress and connect dialog, so none stays on
            // screen waiting for a reply that will not come.
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }

        /// <summary>
        /// On Login Successful
        /// </summary>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            // After login the connect dialog closes, a toast names the server or profile IP
            // address, and a ReadWAProp request refreshes this sensor's data.
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                // For unknown wrong in Android and MessageBox won't show
                try
                {
                    // The toast is shown only while the app is not flagged as having been in
                    // background. If showing it throws, the same text is written to the log
                    // instead.
                    if (!((SApplication)Application).WasInBackground)
                    {
                        using (var toast = Toast.MakeText(
                            this,
                            String.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : (CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)),
                            ToastLength.Short))
                        {
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    // ReSharper disable once RedundantStringFormatCall
                    CalvonexLog.WriteLog(this, String.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : (CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)));
                }

                // IsReconnecting used to determine that application will try to reconnect to gateway after connection loss
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    // Reset flag
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    // Send last disconnected command
                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand, false, 15000, 0);

                    // Read the Wireless Alarm properties again
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadWAPropCommand(WirelessAlarm.SerialNo), true, 15000, 0);
                }
                else
                {
                    // Both branches send ReadWAProp. The reconnect branch first clears
                    // IsReconnecting and replays LastDisconnectedCommand when it is not empty.
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadWAPropCommand(WirelessAlarm.SerialNo), true, 15000, 0);
                }
            });
        }

        /// <summary>
        /// On Client Login Failed
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            // A failed login ends the session: the alert cannot be cancelled, and its only button
            // leads back to the start screen.
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                var cont = new ContextThemeWrapper(this, 16973939);
                var alert = new AlertDialog.Builder(cont);
                alert.SetTitle("ERROR");
                alert.SetMessage(args.Message);
                // The client is stopped only if it is still connected. FinishAffinity then closes
                // this activity and those below it in the task before SStartActivity is started.
                alert.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    // Stop the client first if client is connected
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }
                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                alert.SetCancelable(false);
                alert.Show();
            });
        }

        /// <summary>
        /// On Client Network Available
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            // A connection type that does not match the active network (WAN with Local, or Wifi
            // with Cloud) forces a restart. IsReconnecting is set, so LoginSuccessful later
            // replays the last disconnected command.
            RunOnUiThread(() =>
            {
                // If mismatch network type, disconnect/reconnect
                if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wan && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Local) ||
                    (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wifi && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Cloud))
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }

                // If the client is not in connecting state
                else
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        // A connection that is already logged in needs no action.
                        if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Logged)
                        {
                            return;
                        }

                        // Restart if connected but not logged in
                        CalvonexGlobalComponents.Client.StopConnect();
                        // Connected but not logged in: the client restarts with IsReconnecting
                        // set, the same as in the mismatch case.
                        CalvonexGlobalComponents.Client.IsReconnecting = true;
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                    // Start connecting if not connected
                    else
                    {
                        // Not connected: a new connection starts only when some network is active.
                        // IsReconnecting is left unchanged here.
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                        {
                            CalvonexGlobalComponents.Client.StartConnect();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// On Client Network Unavailable
        /// </summary>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            // Losing the network closes all dialogs and stops the client. ClientOnNetworkAvailable
            // starts it again once a network returns.
            RunOnUiThread(() =>
            {
                // Cancel all Dialog
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();

                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        /// <summary>
        /// On Connecting Callback
        /// </summary>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            // Sets the base text that the RetrievedServerInfo and RetrievedGatewayInfo handlers
            // extend with dots. A host name containing that text is shown as "server" instead of
            // its address.
            RunOnUiThread(() =>
            {
                // Set the connecting text and show the dialog
                if (args.HostNameOrAddress.Contains("cloudhost.example"))
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
                else
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
            });
        }

        /// <summary>
        /// On Get Wireless Alarm Properties
        /// </summary>
        private void ClientOnReadWAProp(bool reply, bool? status, string message)
        {
            // A reply with a null status counts as success, just like status true. Only a missing
            // reply or status false produces ERROR.
            var cont = new ContextThemeWrapper(this, 16973939);
            var alert = new AlertDialog.Builder(cont);
            if (reply)
            {
                if (status != null)
                {
                    if (!status.Value)
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(message);
                    }
                    else
                    {
                        alert.SetTitle("SUCCESS");
                        alert.SetMessage(String.Format("{0} properties has been retrieved", WirelessAlarm.ModelName));
                    }
                }
                else
                {
                    alert.SetTitle("SUCCESS");
                    alert.SetMessage(String.Format("{0} properties has been retrieved", WirelessAlarm.ModelName));
                }
            }
            else
            {
                // reply false means no answer came back from the gateway, so the fixed message is
                // shown instead of args.Message.
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway");
            }
            alert.SetCancelable(false);
            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            alert.Show();
        }

        /// <summary>
        /// On Error message from gateway
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            // The title is always set. A message is added only when there is no reply, or when the
            // reply has status false; otherwise the alert shows the title alone.
            var cont = new ContextThemeWrapper(this, 16973939);
            var alert = new AlertDialog.Builder(cont);
            alert.SetTitle("ERROR FROM GATEWAY");
            if (reply)
            {
                if (status != null)
                {
                    if (!status.Value)
                    {
                        alert.SetMessage(message);
                    }
                }
            }
            else
            {
                alert.SetMessage("Could not getting a reply from Gateway");
            }
            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            alert.SetCancelable(false);
            alert.Show();
        }

        /// <summary>
        /// Max out queue reached
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            // Same reply/status handling as ClientOnErrorStatus, with the title ERROR. The builder
            // is local, so this alert is not tracked in Dialog.
            var cont = new ContextThemeWrapper(this, 16973939);
            var alert = new AlertDialog.Builder(cont);
            alert.SetTitle("ERROR");
            if (reply)
            {
                if (status != null)
                {
                    if (!status.Value)
                    {
                        alert.SetMessage(message);
                    }
                }
            }
            else
            {
                alert.SetMessage("Could not getting a reply from Gateway");
            }
            alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            alert.SetCancelable(false);
            alert.Show();
        }

        private void ClientOnEnterSetupMode(bool reply, bool? status, string message)
        {
            // Any dialog still held in Dialog is closed before a new one is prepared, so only one
            // tracked dialog exists at a time.
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            // Prepare Dialog
            var cont = new ContextThemeWrapper(this, 16973939);
            var alert = new AlertDialog.Builder(cont);
            if (reply)
            {
                if (status != null)
                {
                    if (!status.Value)
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(message);
                        alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                        alert.SetCancelable(false);
                        alert.Show();
                        return;
                    }
                }
            }
            else
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway");
                alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                alert.SetCancelable(false);
                alert.Show();
                return;
            }

            // On success the dialog has no button and cannot be cancelled. It is stored in Dialog
            // and stays open until the next EnterSetupMode or SetIOInterfacePropAdvanced reply, or
            // OnDestroy, dismisses it.
            alert.SetTitle("INFORMATION");
            alert.SetMessage("Please press the button on the gateway");
            alert.SetCancelable(false);
            Dialog = alert.Create();
            Dialog.Show();
        }


        /// <summary>
        /// On Setting I/O Interface Properties
        /// </summary>
        private void ClientOnSetIOInterfacePropAdvanced(bool reply, bool? status, string message)
        {
            // Replaces any dialog still held in Dialog, for example the setup-mode prompt, with
            // the result of this update.
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            // Prepare Dialog
            var cont = new ContextThemeWrapper(this, 16973939);
            var alert = new AlertDialog.Builder(cont);
            if (reply)
            {
                if (status != null)
                {
                    if (!status.Value)
                    {
                        alert.SetTitle("ERROR");
                        alert.SetMessage(message);
                        // After a failed update, OK requests ReadWAProp again so the screen can be
                        // refreshed from what the gateway actually holds.
                        alert.SetPositiveButton("OK", (o, eventArgs) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadWAPropCommand(WirelessAlarm.SerialNo), true, 15000, 0);
                        });
                    }
                    else
                    {
                        alert.SetTitle("SUCCESS");
                        alert.SetMessage("Wireless Alarm successfully updated.");
                        alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    // A null status with a reply counts as success, the same as in
                    // ClientOnReadWAProp.
                    alert.SetTitle("SUCCESS");
                    alert.SetMessage("Wireless Alarm successfully updated.");
                    alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
            }
            else
            {
                alert.SetTitle("ERROR");
                alert.SetMessage("Could not getting a reply from Gateway");
                // With no reply at all, OK also triggers a fresh ReadWAProp, the same as the
                // failure branch.
                alert.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadWAPropCommand(WirelessAlarm.SerialNo), true, 15000, 0);
                });
            }
            alert.SetCancelable(false);
            // The result dialog is stored in Dialog, so OnDestroy or the next reply handler can
            // dismiss and dispose it.
            Dialog = alert.Create();
            Dialog.Show();
        }


        /// <summary>
        /// Show the command progress dialog
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            // The progress dialog is shown and hidden through SDialogHandler, in response to the
            // client's start and stop events.
            RunOnUiThread(() => SDialogHandler.ShowLoadingCommandProgressDialog(this));
        }

        /// <summary>
        /// Hide the command progress dialog
        /// </summary>
        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        /// <summary>
        /// On Client Update Wireless Alarm
        /// </summary>
        private void ClientOnUpdateWirelessAlarm(object sender, UpdateWirelessAlarmHandlerArgs args)
        {
            // The new alarm data replaces WirelessAlarm before InitPreferences runs, so the
            // summaries and picker positions reflect the received values. Later duration changes
            // also use this object's serial number.
            RunOnUiThread(() =>
            {
                WirelessAlarm = args.Handler.AlarmData;
                InitPreferences();
            });
        }

        #endregion
    }
}
