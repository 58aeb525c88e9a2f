/*
 * Runs the gateway update screen. A preference list shows the gateway's firmware, software and,
 * when known, bootloader versions, and four rows fetch update data from the vendor site so the
 * user can start an update. OnStart registers a connectivity broadcast receiver and attaches
 * handlers to the shared client's event manager; OnStop and OnDestroy detach them, and each client
 * handler moves its work onto the UI thread. Command replies arrive through BBReply and are routed
 * by command name to methods that build alert dialogs, while flashing progress arrives through
 * FirmwareStatus. CurrentDialog holds the one long-lived dialog, which is dismissed and disposed
 * before being replaced, and several OK buttons schedule a reconnect 15 seconds later if the
 * client is still disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// The attribute registers a portrait-only activity. It derives from SPreferenceActivity, whose
    /// OnApplicationBackgrounded hook is overridden further down.
    /// </summary>
    [Activity(Label = "Update", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/Theme.Senzostyle")]
    public class SUpdateFirmwarePreferenceActivity : SPreferenceActivity, INetworkEvents, IEvents
    {
        // The vendor's site; the setting BRALEFEN_VENDOR_SITE points it elsewhere (the stand-in on loopback).
        private static readonly string VendorSite = System.Environment.GetEnvironmentVariable("BRALEFEN_VENDOR_SITE") ?? "https://www.gateway-vendor.example";
        /// <summary>
        /// Returns a single JSON object that is parsed into CalvonexUpdateVersionInfo (version,
        /// note, url) and compared with the gateway's installed software version.
        /// </summary>
        public static readonly string TargetSoftwareUrl = VendorSite + "/downloads/latest-gateway-software.txt";
        /// <summary>
        /// Returns one JSON object per line. The list handlers split the text on '\n', drop empty
        /// lines and parse each remaining line on its own.
        /// </summary>
        public static readonly string TargetSoftwareListUrl = VendorSite + "/downloads/gateway-software.txt";
        /// <summary>
        /// Same one-object-per-line layout as the software list, read by
        /// AllFirmwareVersionsPrefOnPreferenceClick.
        /// </summary>
        public static readonly string TargetFirmwareListUrl = VendorSite + "/downloads/gateway-firmware.txt";
        /// <summary>
        /// Single JSON object like TargetSoftwareUrl, compared with the gateway's installed
        /// firmware version.
        /// </summary>
        public static readonly string TargetFirmwareUrl = VendorSite + "/downloads/latest-gateway-firmware.txt";

        #region Variables

        /// <summary>
        /// Created in OnCreate, registered in OnStart through ReRegisterReceiver, unregistered in
        /// OnStop and OnDestroy, then disposed and set to null at the end of OnDestroy.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;
        /// <summary>
        /// Keeps the bootloader row after it has been removed from its category. Once removed,
        /// FindPreference no longer returns it, so this reference is the only way InitPreferences
        /// can add the row back later.
        /// </summary>
        private Preference bootloaderVersionInfoPref;

        #endregion

        #region Properties

        /// <summary>
        /// Each of these properties runs FindPreference on every access rather than caching the
        /// result. They return null when no preference with that key is currently in the hierarchy,
        /// which is what InitPreferences relies on to tell whether the bootloader row is present.
        /// </summary>
        public PreferenceGroup CalvonexGatewayCategory
        {
            get { return FindPreference("calvonex_gateway_category") as PreferenceGroup; }
        }

        public Preference BootloaderVersionInfo
        {
            get { return FindPreference("bootloader_version_info"); }
        }

        public Preference UpdateGatewayFirmwarePref
        {
            get { return FindPreference("check_update_firmware_gateway"); }
        }

        public Preference UpdateGatewaySoftwarePref
        {
            get { return FindPreference("check_update_software_gateway"); }
        }

        public Preference AllSoftwareVersionsPref
        {
            get { return FindPreference("all_software_versions"); }
        }

        public Preference AllFirmwareVersionsPref
        {
            get { return FindPreference("all_firmware_versions"); }
        }

        /// <summary>
        /// Long-lived dialog for the firmware flow. Every writer first dismisses it if it is
        /// showing, disposes it, and sets it to null, so at most one such dialog is tracked.
        /// Dialogs shown directly through builder.Show() are not stored here.
        /// </summary>
        protected AlertDialog CurrentDialog { get; set; }
        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            try
            {
                // The XML must be inflated before InitPreferences runs, because the properties it
                // reads look rows up by key and would otherwise return null.
                AddPreferencesFromResource(Resource.Xml.update_firmware);
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetHomeButtonEnabled(true);

                InitPreferences();

                // On a new activity instance the field starts out null, so the receiver is created
                // here; the else branch passes this activity to NetworkStateReceiver's static
                // Initialize instead.
                if (networkStateReceiver == null)
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                else
                    NetworkStateReceiver.Initialize(this);

                // The reply raises UpdateSystemInfo, whose handler reruns InitPreferences to
                // refresh the version summaries. That handler is attached in OnStart, which runs
                // after OnCreate.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
            }
            catch (Exception ex)
            {
                // Any exception during setup is shown in the fail-safe dialog instead of
                // propagating out of the lifecycle callback.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            try
            {
                // Both steps remove before they add, so repeated starts leave a single
                // registration of the receiver and a single subscription of each handler.
                ReRegisterReceiver();
                ReRegisterEvents();
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                #region RemovePreferenceEvents

                // From here until the next OnStart, preference clicks and client events reach no
                // handler of this activity.
                RemovePreferenceEvents();
                #endregion

                #region RemoveNetworkEvents

                RemoveNetworkEvents();

                #endregion

                #region Unregister Network State Receiver 

                // Android throws when unregistering a receiver that is not registered; the failure
                // is swallowed so the rest of the cleanup still runs.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    //ignored
                }

                #endregion
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Repeats OnStop's detach steps. Running them again after OnStop does no harm, because
        /// removing a delegate that is not subscribed does nothing and the unregister failure is
        /// swallowed.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                #region RemovePreferenceEvents
                RemovePreferenceEvents();
                #endregion

                #region RemoveNetworkEvents
                RemoveNetworkEvents();
                #endregion

                #region Unregister Network State Receiver 

                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    //ignored
                }

                #endregion

                // Dismiss only applies while the dialog is showing. Dispose releases the managed
                // wrapper, and setting the property to null makes later checks see that no dialog
                // exists.
                if (CurrentDialog != null)
                {
                    if (CurrentDialog.IsShowing)
                        CurrentDialog.Dismiss();

                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }

                // The receiver is disposed only after the unregister attempt above, so Android no
                // longer holds it registered.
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
        /// When the app returns from the background, the network handlers are re-attached (removed
        /// first to avoid duplicates) and the receiver is registered again; preference click
        /// handlers are left as they are.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);

            if (wasInBackground)
            {
                RemoveNetworkEvents();
                AddNetworkEvents();
                ReRegisterReceiver();
            }
        }

        /// <summary>
        /// The Home item is the up arrow enabled in OnCreate; tapping it finishes this activity.
        /// Other items go to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {
                    case
                        Android.Resource.Id.Home:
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

            // Reached only when the switch above threw and the fail-safe dialog was shown.
            return false;
        }

        /// <summary>
        /// Runs from OnCreate and again on every UpdateSystemInfo event, so it must cope with the
        /// bootloader row being either present or already removed. Trace: the version is null and
        /// the row is present, so the row is stored and removed; later the version becomes
        /// non-null, FindPreference returns null while the stored reference exists, so the row is
        /// added back and then gets its summary.
        /// </summary>
        private void InitPreferences()
        {
            if (CalvonexGlobalComponents.GatewayInfoHandler.EIDevBootloaderVersion == null)
            {
                if (BootloaderVersionInfo != null)
                {
                    bootloaderVersionInfoPref = BootloaderVersionInfo;
                    // Removal happens only while the row is still present, so a second call with a
                    // null version changes nothing.
                    CalvonexGatewayCategory.RemovePreference(bootloaderVersionInfoPref);
                }
            }
            else
            {
                // A row removed earlier is added back from the reference kept at removal.
                if (BootloaderVersionInfo == null && bootloaderVersionInfoPref != null)
                    CalvonexGatewayCategory.AddPreference(bootloaderVersionInfoPref);
                // After a re-add, FindPreference finds the row again, so the summary is written on
                // the same call. Value is read only in this branch, where the null case has
                // already been handled.
                if (BootloaderVersionInfo != null)
                {
                    BootloaderVersionInfo.Summary =
                        $"Firmware version: {CalvonexGlobalComponents.GatewayInfoHandler.EIDevBootloaderVersion.Value.ToString("f")}";
                    // Disabling the row leaves it as a read-only display line.
                    BootloaderVersionInfo.Enabled = false;
                }
            }

            // These two summaries are rewritten on every call, whichever bootloader branch ran.
            UpdateGatewayFirmwarePref.Summary =
                $"Firmware version: {CalvonexGlobalComponents.GatewayInfoHandler.EIDevVersion.ToString("f")}";
            UpdateGatewaySoftwarePref.Summary =
                $"Software version: {CalvonexGlobalComponents.GatewayInfoHandler.Software.ToString("f")}";
        }

        /// <summary>
        /// Unregistering first prevents a double registration. The finally block registers whether
        /// or not the unregister threw (it throws when the receiver was not registered). The filter
        /// delivers connectivity-change broadcasts.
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
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
            }
        }

        /// <summary>
        /// Removal comes first because += on an already-subscribed handler adds a second copy, and
        /// each event would then fire that handler twice.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemovePreferenceEvents();

            AddNetworkEvents();
            AddPreferenceEvents();
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so this can run from both OnStop
        /// and OnDestroy.
        /// </summary>
        private void RemovePreferenceEvents()
        {
            UpdateGatewayFirmwarePref.PreferenceClick -= UpdateGatewayFirmwarePrefOnPreferenceClick;
            UpdateGatewaySoftwarePref.PreferenceClick -= UpdateGatewaySoftwarePrefOnPreferenceClick;
            AllSoftwareVersionsPref.PreferenceClick -= AllSoftwareVersionsPrefOnPreferenceClick;
            AllFirmwareVersionsPref.PreferenceClick -= AllFirmwareVersionsPrefOnPreferenceClick;
        }

        private void AddPreferenceEvents()
        {
            UpdateGatewayFirmwarePref.PreferenceClick += UpdateGatewayFirmwarePrefOnPreferenceClick;
            UpdateGatewaySoftwarePref.PreferenceClick += UpdateGatewaySoftwarePrefOnPreferenceClick;
            AllSoftwareVersionsPref.PreferenceClick += AllSoftwareVersionsPrefOnPreferenceClick;
            AllFirmwareVersionsPref.PreferenceClick += AllFirmwareVersionsPrefOnPreferenceClick;
        }

        /// <summary>
        /// Must mirror AddNetworkEvents exactly. An event added there but missing here would stay
        /// attached to the shared client after this activity is gone, and ReRegisterEvents would
        /// stack another copy on each start.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;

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
            CalvonexGlobalComponents.Client.EventManager.FirmwareStatus -= ClientOnFirmwareStatus;
            CalvonexGlobalComponents.Client.EventManager.GatewayRestart -= ClientOnGatewayRestart;
            CalvonexGlobalComponents.Client.EventManager.Disconnected -= ClientOnDisconnected;

            CalvonexGlobalComponents.Client.EventManager.UpdateSystemInfo -= ClientOnUpdateSystemInfo;
        }

        /// <summary>
        /// Public and not idempotent. Callers remove first, as ReRegisterEvents and
        /// OnApplicationBackgrounded do, since adding twice doubles every delivery.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;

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
            CalvonexGlobalComponents.Client.EventManager.FirmwareStatus += ClientOnFirmwareStatus;
            CalvonexGlobalComponents.Client.EventManager.GatewayRestart += ClientOnGatewayRestart;
            CalvonexGlobalComponents.Client.EventManager.Disconnected += ClientOnDisconnected;

            CalvonexGlobalComponents.Client.EventManager.UpdateSystemInfo += ClientOnUpdateSystemInfo;
        }

        /// <summary>
        /// The client raises this off the UI thread, so the summary refresh is posted to it because
        /// preferences are UI objects.
        /// </summary>
        private void ClientOnUpdateSystemInfo(object sender, UpdateSystemInfoHandlerArgs args)
        {
            RunOnUiThread(InitPreferences);
        }

        #region Events

        /// <summary>
        /// Routes a reply by its command name; names not listed are ignored. Because the whole
        /// switch runs inside RunOnUiThread, the called methods build and show dialogs without
        /// marshalling again.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "UpdateDaemonSoftware":
                        ClientOnUpdateDaemonSoftware(args.Reply, args.Status, args.Message);
                        break;
                    case "UpdateGatewayFirmware":
                        ClientOnUpdateGatewayFirmware(args.Reply, args.Status, args.Message);
                        break;
                    // A "status" reply goes to the generic error dialog, which also reconnects
                    // when OK is pressed.
                    case "status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "EnterBootloaderMode":
                        ClientOnEnterBootLoaderMode(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// Nothing is done here. The login command is sent later from ClientOnRetrievedGatewayInfo.
        /// </summary>
        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() =>
            {

            });
        }

        /// <summary>
        /// Each connection step appends one dot to the connect-dialog title. For example,
        /// "Connecting to server ." becomes "Connecting to server .." here, and "Connecting to
        /// server ..." after gateway info arrives.
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = $"{CalvonexGlobalComponents.Client.ConnectDialogText}.";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                // Same dot-appending progress step as in ClientOnRetrievedServerInfo.
                CalvonexGlobalComponents.Client.ConnectDialogText = $"{CalvonexGlobalComponents.Client.ConnectDialogText}.";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                // The local named macAddress holds the profile's user name and key holds its
                // password. The login command combines them with the seed taken from the gateway
                // info.
                var macAddress = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                var key = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, macAddress, key), false);
            });
        }

        /// <summary>
        /// A failed connection closes all three progress and connect dialogs so none stays on
        /// screen.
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

        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();
                try
                {
                    // The toast appears only while the app is in the foreground. If casting
                    // Application or showing the toast throws, the catch writes a log line with
                    // the same "Connected to" text instead.
                    if (((SApplication) Application).WasInBackground == false)
                    {
                        using (var toast =
                            Toast.MakeText(this,
                                $"Connected to {(CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)}",
                                ToastLength.Short))
                        {
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this,
                        $"Connected to {(CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)}");
                }

                // On a reconnect, the flag is cleared first, the command recorded at disconnect
                // (if any) is re-sent, and system info is requested. The return skips the request
                // below, so each login sends exactly one system-info request.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand,
                            false);

                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), false);
                    return;
                }

                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), false);
            });
        }

        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();

                // The dialog cannot be cancelled. Its OK button stops the connection if one is
                // still open, finishes this activity's whole task with FinishAffinity, and starts
                // SStartActivity.
                Dialog alertDialog = null;
                var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var builder = new AlertDialog.Builder(contextThemeWrapper);
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage(args.Message);
                    builder.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        if (CalvonexGlobalComponents.Client.IsConnected())
                            CalvonexGlobalComponents.Client.StopConnect();

                        FinishAffinity();
                        StartActivity(new Intent(this, typeof(SStartActivity)));
                    });

                    builder.SetCancelable(false);
                    alertDialog = builder.Create();
                }
                alertDialog.Show();
            });
        }

        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // Three cases are handled in order. If the active network and connection type form
                // one of the two listed pairs (Local with SocketServer, or Cloud with BlueBox),
                // the connection is restarted as a reconnect. If the client is connected and
                // logged on, nothing happens; if it is connected but not logged on, it is
                // restarted. If it is not connected, it starts when any network is active.
                if (((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Local &&
                      CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.SocketServer) ||
                     (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Cloud &&
                      CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.BlueBox)))
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                    return;
                }

                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    // Already connected and logged on, so the existing session is kept.
                    if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LoggedOn)
                        return;

                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                    return;
                }

                // With no active network there is nothing to connect to, so the client stays
                // stopped.
                if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                    CalvonexGlobalComponents.Client.StartConnect();
            });
        }

        /// <summary>
        /// Losing the network closes all dialogs and stops the client. The next NetworkAvailable
        /// event decides whether to connect again.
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

        /// <summary>
        /// Host names containing the vendor domain are shown as "server"; any other host is shown
        /// by name. The text saved in ConnectDialogText is the title that the server-info and
        /// gateway-info handlers later extend with dots.
        /// </summary>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (args.HostNameOrAddress.Contains("gateway-vendor.example"))
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = $"Connecting to {"server"} .";
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
                else
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = $"Connecting to {args.HostNameOrAddress} .";
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
            });
        }

        /// <summary>
        /// Shows the restart dialog and stops the client. A one-shot timer (15000 ms delay, period
        /// 0 so it never repeats) then starts a reconnect only if the client is still disconnected.
        /// The timer callback runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private void ClientOnGatewayRestart(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.ShowConnectDialog(this, "Restarting Connection. Please wait");
                CalvonexGlobalComponents.Client.StopConnect();
                new Timer(state =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected() == false)
                    {
                        CalvonexGlobalComponents.Client.IsReconnecting = true;
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                }, null, 15000, 0);
            });
        }

        /// <summary>
        /// Disconnection just stops the client here. Reconnecting is left to the network and
        /// restart handlers.
        /// </summary>
        private void ClientOnDisconnected(object sender, DisconnectedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        /// <summary>
        /// Final and error statuses replace CurrentDialog. Progress statuses from Start to Detected
        /// change nothing. Any other enum value throws ArgumentOutOfRangeException inside the
        /// UI-thread callback.
        /// </summary>
        private void ClientOnFirmwareStatus(object sender, FirmwareStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                switch (args.Status.Status)
                {
                    // Closes the connect, command-progress and loading dialogs before showing
                    // SUCCESS. Its OK button schedules the 15-second reconnect only when the
                    // client is disconnected at the moment of the click.
                    case FirmwareStatus.Success:
                        SDialogHandler.CancelConnectDialog();
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                        SDialogHandler.CancelLoadingDialog();

                        if (CurrentDialog != null)
                        {
                            if (CurrentDialog.IsShowing)
                                CurrentDialog.Dismiss();

                            CurrentDialog.Dispose();
                            CurrentDialog = null;
                        }

                        {
                            var builder = new AlertDialog.Builder(contextThemeWrapper);
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage("Gateway Firmware has been updated successfully!");
                            builder.SetPositiveButton("OK",
                                (o, eventArgs) =>
                                {
                                    if (!CalvonexGlobalComponents.Client.IsConnected())
                                    {
                                        SDialogHandler.ShowConnectDialog(this, "Restarting Connection. Please wait");
                                        new Timer(
                                            state =>
                                            {
                                                if (CalvonexGlobalComponents.Client.IsConnected() == false)
                                                {
                                                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                                                    CalvonexGlobalComponents.Client.StartConnect();
                                                }
                                            }, null, 15000, 0);
                                    }
                                });
                            builder.SetCancelable(false);
                            CurrentDialog = builder.Create();
                        }
                        CurrentDialog.Show();
                        break;
                    // Shows the gateway's message, or the fallback text when the message is empty.
                    // This builder uses the activity itself as context rather than the themed
                    // wrapper used elsewhere.
                    case FirmwareStatus.EnterBootLoaderStatus:
                        if (CurrentDialog != null)
                        {
                            if (CurrentDialog.IsShowing)
                                CurrentDialog.Dismiss();

                            CurrentDialog.Dispose();
                            CurrentDialog = null;
                        }

                        {
                            var builder = new AlertDialog.Builder(this);
                            builder.SetTitle("ERROR");
                            if (string.IsNullOrEmpty(args.Status.Message))
                                builder.SetMessage("Gateway Failed to enter bootloader mode");
                            else
                                builder.SetMessage(args.Status.Message);
                            builder.SetPositiveButton("OK", (o, eventArgs) => { });
                            builder.SetCancelable(false);
                            CurrentDialog = builder.Create();
                        }
                        CurrentDialog.Show();
                        break;
                    // Only clears CurrentDialog. For example, it closes the INFORMATION prompt
                    // left by AlreadyBootLoaderStatus, which has no button of its own.
                    case FirmwareStatus.InBootLoaderStatus:
                        if (CurrentDialog != null)
                        {
                            if (CurrentDialog.IsShowing)
                                CurrentDialog.Dismiss();

                            CurrentDialog.Dispose();
                            CurrentDialog = null;
                        }
                        break;
                    // Same pattern as EnterBootLoaderStatus, with its own fallback text when the
                    // message is empty.
                    case FirmwareStatus.ExitBootLoaderStatus:
                        if (CurrentDialog != null)
                        {
                            if (CurrentDialog.IsShowing)
                                CurrentDialog.Dismiss();

                            CurrentDialog.Dispose();
                            CurrentDialog = null;
                        }

                        {
                            var builder = new AlertDialog.Builder(this);
                            builder.SetTitle("ERROR");
                            if (string.IsNullOrEmpty(args.Status.Message))
                                builder.SetMessage("Gateway Failed to exit bootloader mode");
                            else
                                builder.SetMessage(args.Status.Message);
                            builder.SetPositiveButton("OK", (o, eventArgs) => { });
                            builder.SetCancelable(false);
                            CurrentDialog = builder.Create();
                        }
                        CurrentDialog.Show();
                        break;
                    // The INFORMATION dialog has no button and cannot be cancelled. It stays until
                    // another status replaces CurrentDialog or OnDestroy clears it.
                    case FirmwareStatus.AlreadyBootLoaderStatus:
                        if (CurrentDialog != null)
                        {
                            if (CurrentDialog.IsShowing)
                                CurrentDialog.Dismiss();

                            CurrentDialog.Dispose();
                            CurrentDialog = null;
                        }

                        {
                            var builder = new AlertDialog.Builder(this);
                            builder.SetTitle("INFORMATION");
                            builder.SetMessage("Gateway is not in bootloader mode. Please press the Gateway power button to continue.");
                            builder.SetCancelable(false);
                            CurrentDialog = builder.Create();
                        }
                        CurrentDialog.Show();
                        break;

                    // Intermediate progress statuses get no UI here.
                    case FirmwareStatus.Start:
                    case FirmwareStatus.Prepare:
                    case FirmwareStatus.Connected:
                    case FirmwareStatus.Transfer:
                    case FirmwareStatus.Progress:
                    case FirmwareStatus.ProgramNVM:
                    case FirmwareStatus.Reboot:
                    case FirmwareStatus.Detected:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        /// <summary>
        /// A reply with status false shows the gateway's message, and no reply shows the "Could not
        /// getting a reply" text. A reply whose status is null or true leaves the message unset, so
        /// the dialog shows only the ERROR title. This dialog is not stored in CurrentDialog.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            Dialog alertDialog = null;
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            {
                builder.SetTitle("ERROR");

                if (reply)
                {
                    if (status != null)
                    {
                        if (status.Value == false)
                            builder.SetMessage(message);
                    }
                }
                else
                {
                    builder.SetMessage("Could not getting a reply from Gateway");
                }
                // A null listener makes OK simply close the dialog.
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.SetCancelable(false);
                alertDialog = builder.Create();
            }
            alertDialog.Show();
        }

        /// <summary>
        /// Clears CurrentDialog first. A failed reply or a missing reply shows an ERROR dialog
        /// through builder.Show(), which is not tracked. Any other reply stores a button-less
        /// INFORMATION prompt in CurrentDialog, which a later FirmwareStatus event or OnDestroy
        /// closes.
        /// </summary>
        [Obsolete("Old commands, please remove this later")]
        private void ClientOnEnterBootLoaderMode(bool reply, bool? status, string message)
        {
            if (CurrentDialog != null)
            {
                if (CurrentDialog.IsShowing)
                    CurrentDialog.Dismiss();

                CurrentDialog.Dispose();
                CurrentDialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            {
                if (reply)
                {
                    if (status != null && status.Value == false)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                        builder.SetPositiveButton("OK", ((EventHandler<DialogClickEventArgs>)null));
                        builder.SetCancelable(false);
                        // builder.Show() creates and displays the dialog in one step, and the
                        // return skips the INFORMATION prompt below.
                        builder.Show();
                        return;
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetPositiveButton("OK", ((EventHandler<DialogClickEventArgs>)null));
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
                builder.SetTitle("INFORMATION");
                builder.SetMessage("Gateway is not in bootloader mode. Please press the Gateway power button to continue.");
                builder.SetCancelable(false);
                CurrentDialog = builder.Create();
            }

            CurrentDialog.Show();
        }

        /// <summary>
        /// A failed reply whose message contains "Server side error occurred" is split at its first
        /// colon. For example, "Server side error occurred: a,b" gives the title "SERVER SIDE ERROR
        /// OCCURRED" and the message "Details:\n a\n\nb". Every other case uses the title "ERROR
        /// FROM GATEWAY".
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            {
                {
                    if (reply)
                    {
                        if (status != null)
                        {
                            if (status.Value == false)
                            {
                                if (message.Contains("Server side error occurred"))
                                {
                                    var title = message.Substring(0, message.IndexOf(':'));
                                    // The length argument equals the number of characters after
                                    // the first colon, so details holds the whole remainder.
                                    var details = message.Substring(message.IndexOf(':') + 1, message.Length - (message.IndexOf(':') + 1));

                                    // Each comma in the details becomes a blank line, so
                                    // comma-separated items appear as separate paragraphs.
                                    details = details.Replace(",", $"\n\n");
                                    builder.SetTitle(title.ToUpperInvariant());
                                    builder.SetMessage($"Details:{"\n"}{details}");
                                }
                                else
                                {
                                    builder.SetTitle("ERROR FROM GATEWAY");
                                    builder.SetMessage(message);
                                }
                            }
                            else
                            {
                                builder.SetTitle("ERROR FROM GATEWAY");
                                builder.SetMessage(message);
                            }
                        }
                        else
                        {
                            builder.SetTitle("ERROR FROM GATEWAY");
                            builder.SetMessage(message);
                        }
                    }
                    else
                    {
                        builder.SetTitle("ERROR FROM GATEWAY");
                        builder.SetMessage("Could not getting a reply from Gateway");
                    }
                }
                // After any gateway error, OK schedules the same 15-second conditional reconnect
                // used elsewhere, but only if the client is disconnected when OK is pressed.
                builder.SetPositiveButton("OK", (sender, args) =>
                {
                    if (!CalvonexGlobalComponents.Client.IsConnected())
                    {
                        SDialogHandler.ShowConnectDialog(this, "Restarting Connection. Please wait");
                        new System.Threading.Timer(state =>
                        {
                            if (CalvonexGlobalComponents.Client.IsConnected() == false)
                            {
                                CalvonexGlobalComponents.Client.IsReconnecting = true;
                                CalvonexGlobalComponents.Client.StartConnect();
                            }
                        }, null, 15000, 0);
                    }
                });
                builder.SetCancelable(false);
            }
            builder.Show();
        }

        /// <summary>
        /// Closes the "Updating Software." connect dialog opened by the software update click. A
        /// reply with status false, or no reply, shows ERROR; a reply whose status is true or null
        /// falls through to SUCCESS. Every OK button requests system info, so the summaries refresh
        /// through UpdateSystemInfo.
        /// </summary>
        private void ClientOnUpdateDaemonSoftware(bool reply, bool? status, string message)
        {
            SDialogHandler.CancelConnectDialog();

            Dialog alertDialog = null;
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            {
                if (reply)
                {
                    if (status != null && status.Value == false)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                        builder.SetPositiveButton("OK", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                        });
                        builder.SetCancelable(false);
                        builder.Show();
                        return;
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetPositiveButton("OK", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                    });
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
                builder.SetTitle("SUCCESS");
                builder.SetMessage("Gateway Software has been updated successfully!");
                builder.SetPositiveButton("OK", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                });
                builder.SetCancelable(false);
                alertDialog = builder.Create();
            }

            alertDialog.Show();
        }

        /// <summary>
        /// Like ClientOnUpdateDaemonSoftware, but the SUCCESS dialog is stored in CurrentDialog.
        /// Its OK button acts only when the client is disconnected at click time: 15 seconds later
        /// it reconnects if still disconnected, or requests system info if the connection has
        /// returned.
        /// </summary>
        private void ClientOnUpdateGatewayFirmware(bool reply, bool? status, string message)
        {
            SDialogHandler.CancelConnectDialog();

            if (CurrentDialog != null)
            {
                if (CurrentDialog.IsShowing)
                    CurrentDialog.Dismiss();

                CurrentDialog.Dispose();
                CurrentDialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            {
                if (reply)
                {
                    if (status != null && status.Value == false)
                    {
                        builder.SetTitle("ERROR");
                        // An empty message is replaced with a generic retry text.
                        builder.SetMessage(string.IsNullOrEmpty(message)
                            ? "Unable to update Gateway Firmware. Please try again later."
                            : message);
                        builder.SetPositiveButton("OK", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                        });
                        builder.SetCancelable(false);
                        builder.Show();
                        return;
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                    builder.SetPositiveButton("OK", (sender, args) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                    });
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
                builder.SetTitle("SUCCESS");
                builder.SetMessage("Gateway Firmware has been updated successfully!");
                builder.SetPositiveButton("OK", (sender, args) =>
                {
                    if (!CalvonexGlobalComponents.Client.IsConnected())
                    {
                        SDialogHandler.ShowConnectDialog(this, "Restarting Connection. Please wait");
                        new System.Threading.Timer(state =>
                        {
                            if (CalvonexGlobalComponents.Client.IsConnected() == false)
                            {
                                CalvonexGlobalComponents.Client.IsReconnecting = true;
                                CalvonexGlobalComponents.Client.StartConnect();
                            }
                            else
                            {
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true);
                            }
                        }, null, 15000, 0);
                    }
                });
                builder.SetCancelable(false);
                CurrentDialog = builder.Create();
            }
            CurrentDialog.Show();
        }

        /// <summary>
        /// Both command-progress handlers post to the UI thread because the client raises them from
        /// its own thread.
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
            });
        }

        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        #endregion

        #region Preference Click Events

        /// <summary>
        /// Runs the web request on a background thread, fills the builder there, and posts only the
        /// Show call to the UI thread. If the installed firmware version compares lower than the
        /// manifest version, the dialog offers UPDATE; otherwise it offers UPDATE ANYWAY. Both
        /// buttons send the same update command with the manifest's url.
        /// </summary>
        private void UpdateGatewayFirmwarePrefOnPreferenceClick(object sender,
            Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null)
                return;

            // Repeated taps are filtered so that one tap leads to one web request and one
            // dialog.
            if (AndroidModalHandler.HasMultiClick(preference))
                return;

            // The builder is created on the UI thread and filled by the worker thread. Show is
            // called only after the worker has finished writing to it.
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            new Thread(() =>
            {
                // Without a live gateway connection no web request is made, and the user is asked
                // to reconnect.
                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    try
                    {
                        var request = new WebClient();
                        // DownloadString is synchronous and runs on a worker thread, so the dialog
                        // appears only after the server answers or the request fails.
                        var reply = request.DownloadString(TargetFirmwareUrl);

                        // With an empty reply no branch sets a title, message or buttons, yet the
                        // builder is still shown below.
                        if (!string.IsNullOrEmpty(reply))
                        {
                            var versionInfo = JObject.Parse(reply).ToObject<CalvonexUpdateVersionInfo>();
                            if (CalvonexGlobalComponents.GatewayInfoHandler.EIDevVersion < versionInfo.version)
                            {
                                builder.SetTitle("NEW UPDATE AVAILABLE");
                                builder.SetMessage($"Build Notes: {versionInfo.note}");
                                builder.SetNeutralButton("UPDATE", (o, args) =>
                                {
                                    // After sending the update command, a connect dialog titled
                                    // "Updating Firmware" opens. It is closed later by
                                    // ClientOnUpdateGatewayFirmware or by a Success firmware
                                    // status.
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateGatewayFirmwareCommand(versionInfo.url), false, -1);
                                    SDialogHandler.ShowConnectDialog(this, "Updating Firmware", true);
                                });
                                builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>)null);
                            }
                            else
                            {
                                builder.SetTitle("UP TO DATE");
                                builder.SetMessage($"Gateway Firmware Version is up to date!");
                                builder.SetNeutralButton("UPDATE ANYWAY", (o, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateGatewayFirmwareCommand(versionInfo.url), false, -1);
                                    SDialogHandler.ShowConnectDialog(this, "Updating Firmware", true);
                                });
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(webEx.Message);
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    catch (Exception)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage("An Error occured while connecting to the server.");
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("No connection detected. please reconnect.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
                // Runs on the UI thread and is skipped if the activity started finishing while the
                // request was in flight.
                RunOnUiThread(() =>
                {
                    if (IsFinishing)
                        return;

                    builder.SetCancelable(false);
                    builder.Show();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Because this is an async handler started on the UI thread, the code after the await
        /// resumes on the UI thread and can show dialogs directly. On success, the list dialog is
        /// shown and the method returns before the error builder is displayed.
        /// </summary>
        private async void AllFirmwareVersionsPrefOnPreferenceClick(object sender,
            Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null)
                return;

            if (AndroidModalHandler.HasMultiClick(preference))
                return;

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            {
                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    try
                    {
                        var request = new WebClient();
                        // IsFinishing is checked after the await because the activity may have
                        // been closed while the download was running.
                        var reply = await request.DownloadStringTaskAsync(TargetFirmwareListUrl);
                        if (IsFinishing)
                            return;

                        if (!string.IsNullOrEmpty(reply))
                        {
                            // Blank entries come from trailing or repeated newlines. For example,
                            // "{A}\n{B}\n" splits into three entries, and removing the empty last
                            // one leaves two to parse.
                            var list = reply.Split('\n').ToList();
                            list.RemoveAll(string.IsNullOrEmpty);

                            var updateList = new List<CalvonexUpdateVersionInfo>();
                            // A line that is not valid JSON throws here, and the generic error
                            // dialog is shown instead of the list.
                            list.ForEach(r => updateList.Add(JObject.Parse(r).ToObject<CalvonexUpdateVersionInfo>()));

                            var selectDialog = new SSelectUpdateDialog(updateList, SSelectUpdateDialog.EUpdateType.Firmware);
                            // The selection dialog is shown as a fragment with an empty tag; the
                            // chosen entry is handled inside SSelectUpdateDialog.
                            selectDialog.Show(FragmentManager, string.Empty);
                            return;
                        }
                    }
                    catch (WebException webEx)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(webEx.Message);
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    catch (Exception)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage("An Error occured while connecting to the server.");
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("No connection detected. please reconnect.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
            }

            // Reached on an error, on a missing connection, or on an empty reply, in which case
            // the builder has no content set.
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Same flow as AllFirmwareVersionsPrefOnPreferenceClick, but it reads the software list
        /// and opens the selection dialog in Software mode.
        /// </summary>
        private async void AllSoftwareVersionsPrefOnPreferenceClick(object sender,
            Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null)
                return;

            if (AndroidModalHandler.HasMultiClick(preference))
                return;

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            {
                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    try
                    {
                        var request = new WebClient();
                        // IsFinishing is checked after the await, as in the firmware list handler.
                        var reply = await request.DownloadStringTaskAsync(TargetSoftwareListUrl);
                        if (IsFinishing)
                            return;

                        if (!string.IsNullOrEmpty(reply))
                        {
                            var list = reply.Split('\n').ToList();
                            list.RemoveAll(string.IsNullOrEmpty);

                            var updateList = new List<CalvonexUpdateVersionInfo>();
                            list.ForEach(r => updateList.Add(JObject.Parse(r).ToObject<CalvonexUpdateVersionInfo>()));

                            var selectDialog = new SSelectUpdateDialog(updateList, SSelectUpdateDialog.EUpdateType.Software);
                            selectDialog.Show(FragmentManager, string.Empty);
                            return;
                        }
                    }
                    catch (WebException webEx)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(webEx.Message);
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    catch (Exception)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage("An Error occured while connecting to the server.");
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("No connection detected. please reconnect.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
            }

            // Reached on an error, on a missing connection, or on an empty reply with no content
            // set.
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Async version of the firmware check, comparing the installed software version with the
        /// manifest. The UPDATE and UPDATE ANYWAY buttons send the software update command and open
        /// a "Updating Software." connect dialog, which ClientOnUpdateDaemonSoftware closes when
        /// the reply arrives.
        /// </summary>
        private async void UpdateGatewaySoftwarePrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null)
                return;

            if (AndroidModalHandler.HasMultiClick(preference))
                return;

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            {
                if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    try
                    {
                        var request = new WebClient();
                        var reply = await request.DownloadStringTaskAsync(TargetSoftwareUrl);
                        // The await returns to the UI thread, so the check here stops a dialog
                        // from being shown on a finishing activity.
                        if (IsFinishing)
                            return;

                        if (!string.IsNullOrEmpty(reply))
                        {
                            var versionInfo = JObject.Parse(reply).ToObject<CalvonexUpdateVersionInfo>();
                            // The installed version must compare strictly lower to offer UPDATE;
                            // an equal or higher installed version leads to the UP TO DATE branch.
                            if (CalvonexGlobalComponents.GatewayInfoHandler.Software < versionInfo.version)
                            {
                                builder.SetTitle("NEW UPDATE AVAILABLE");
                                builder.SetMessage($"Build Notes: {versionInfo.note}");
                                builder.SetNeutralButton("UPDATE", (o, args) =>
                                {
                                    // Both update buttons send the same command with the
                                    // manifest's url, so UPDATE ANYWAY reinstalls the listed
                                    // version.
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateDaemonSoftwareCommand(versionInfo.url), false, -1);
                                    SDialogHandler.ShowConnectDialog(this, "Updating Software.", true);
                                });
                                builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>)null);
                            }
                            else
                            {
                                builder.SetTitle("UP TO DATE");
                                builder.SetMessage($"Gateway Software Version is up to date!");
                                builder.SetNeutralButton("UPDATE ANYWAY", (o, args) =>
                                {
                                    CalvonexGlobalComponents.Client.SendCommand(
                                        CalvonexCommands.UpdateDaemonSoftwareCommand(versionInfo.url), false, -1);
                                    SDialogHandler.ShowConnectDialog(this, "Updating Software.", true);
                                });
                                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(webEx.Message);
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    catch (Exception)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage("An Error occured while connecting to the server.");
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("No connection detected. please reconnect.");
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
            }

            // Shown for every path that reaches this point, including errors, no connection, and
            // an empty reply with no content set.
            builder.SetCancelable(false);
            builder.Show();
        }
        #endregion
    }
}
