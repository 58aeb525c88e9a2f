/*
 * Shows one seek-bar setting for the alarm-light duration. Its value comes from system settings
 * fetched over the shared client connection, and a new value is sent when the user releases the
 * slider. OnCreate clears the default shared preferences, loads the preference layout, and leaves
 * the slider disabled until the settings reply arrives. OnStart subscribes to client events,
 * preference events and a connectivity broadcast receiver, each by first removing and then adding;
 * OnStop and OnDestroy remove them again. Client callbacks pass their work through RunOnUiThread,
 * and network changes can stop and restart the connection, with login success asking for the
 * settings again.
 */
using System;
using Android.Views;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Widget;
using FenbeTra;

namespace BraleFen {
    /// <summary>
    /// Orientation changes are declared as handled and the screen is locked to portrait, so
    /// rotating the device does not recreate the activity or repeat the OnCreate request.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation, Theme = "@style/Theme.Senzostyle", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SSystemPreferenceActivity : SPreferenceActivity, INetworkEvents, FenbeTra.IEvents {
        /// <summary>
        /// Created in OnCreate, registered in ReRegisterReceiver, unregistered in OnStop and
        /// OnDestroy, and disposed and set to null only in OnDestroy.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        /// <summary>
        /// Looks up the default preferences on every access instead of keeping a copy.
        /// </summary>
        private ISharedPreferences SharedPreferences {
            get {
                return PreferenceManager.GetDefaultSharedPreferences((Context)this);
            }
        }

        /// <summary>
        /// Searches the preference tree by key on each access; the "as" cast yields null when the
        /// key is absent or of another type, and no caller checks for null, so the loaded layout
        /// must contain this preference.
        /// </summary>
        private SSeekBarPreference AlarmLightPref {
            get {
                return FindPreference("alarm_light_duration") as SSeekBarPreference;
            }
        }

        protected override void OnCreate(Bundle bundle) {
            base.OnCreate(bundle);
            try {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetHomeButtonEnabled(true);
                // Clears every key in the app's default preferences file, not only this screen's,
                // before the layout below is loaded on top of it.
                SharedPreferences.Edit().Clear().Commit();
                Title = "System Settings";
                // The layout has to be added before InitPreferences, because AlarmLightPref finds
                // its preference in the tree this call builds.
                AddPreferencesFromResource(2130968579);
                this.InitPreferences();
                // The field starts out null on a new instance, so the first creation builds the
                // receiver from the application context.
                if (networkStateReceiver == null) {
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                }
                else {
                    NetworkStateReceiver.Initialize(this);
                }
                // Asks the gateway for the current settings; the answer is handled by
                // ClientOnSystemSettingsReceived, which is subscribed in OnStart.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemSettingCommand(), false, 15000, 0);
            }
            catch (Exception ex) {
                // Any failure during setup is shown in the fail-safe dialog instead of propagating
                // out of the lifecycle call.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStart() {
            base.OnStart();
            try {
                // Unregistering first, with errors swallowed, keeps a receiver that is already
                // registered from being registered a second time when OnStart runs again.
                this.ReRegisterReceiver();
                // Runs after the receiver step; it both attaches client events and hooks the
                // slider's release event.
                this.ReRegisterEvents();
            }
            catch (Exception ex) {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStop() {
            base.OnStop();
            try {
                // While the activity is stopped, client events and slider releases are no longer
                // handled here.
                this.RemovePreferenceEvents();
                this.RemoveNetworkEvents();
                try {
                    // UnregisterReceiver throws when the receiver is not registered; the empty
                    // catch absorbs that case so the rest of OnStop completes.
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch {
                    ;
                }
            }
            catch (Exception ex) {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnDestroy() {
            try {
                // Repeats the OnStop cleanup. Running it twice causes no harm: removing a delegate
                // that is not subscribed does nothing, and a second unregister error is swallowed
                // below.
                this.RemovePreferenceEvents();
                this.RemoveNetworkEvents();
                try {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch {
                    ;
                }

                // Dispose comes after unregistering, and the field is set to null so that later
                // calls see no receiver.
                if (networkStateReceiver != null) {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception ex) {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
            finally {
                // base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
                // fails.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// Only on a return from the background are the client events detached and reattached and
        /// the receiver registered again; the slider's event is left as it is.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground) {
            base.OnApplicationBackgrounded(wasInBackground);
            if (wasInBackground) {
                this.RemoveNetworkEvents();
                this.AddNetworkEvents();
                this.ReRegisterReceiver();
            }
        }

        /// <summary>
        /// The home or up button closes this screen. Other items go to the base class, and any
        /// exception shows the fail-safe dialog and reports the item as not handled.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item) {
            bool flag;
            try {
                switch (item.ItemId) {
                    case Android.Resource.Id.Home:
                        Finish();
                        flag = true;
                        break;
                    default:
                        flag = base.OnOptionsItemSelected(item);
                        break;
                }
            }
            catch (Exception ex) {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                flag = false;
            }
            return flag;
        }

        private void InitPreferences() {
            this.InitAlarmLightPreferences();
        }

        /// <summary>
        /// Fixes the slider range at 0 to 255 and disables it, so no value can be sent until
        /// ClientOnSystemSettingsReceived loads the current one and turns it on.
        /// </summary>
        private void InitAlarmLightPreferences() {
            AlarmLightPref.minValue = 0;
            AlarmLightPref.maxValue = 255;
            AlarmLightPref.Enabled = false;
        }

        /// <summary>
        /// Registration sits in the finally block, so it runs whether or not the unregister step
        /// failed; the receiver listens for the connectivity-change broadcast.
        /// </summary>
        public void ReRegisterReceiver() {
            try {
                try {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch {
                    ;
                }
            }
            finally {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                RegisterReceiver(networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }

        /// <summary>
        /// Removing before adding means that repeated OnStart calls leave exactly one subscription
        /// per handler instead of stacking duplicates.
        /// </summary>
        public void ReRegisterEvents() {
            this.RemoveNetworkEvents();
            this.RemovePreferenceEvents();
            this.AddNetworkEvents();
            this.AddPreferenceEvents();
        }

        /// <summary>
        /// Each -= builds a new delegate over the same method and target, and C# delegate equality
        /// removes the matching subscription. This list must mirror AddNetworkEvents, or a handler
        /// would stay attached to the global client after the activity stops.
        /// </summary>
        public void RemoveNetworkEvents() {
            CalvonexGlobalComponents.Client.EventManager.BBReply -= new BBReplyHandler(this.ClientOnBbReply);
            CalvonexGlobalComponents.Client.EventManager.Disconnected -= new DisconnectedHandler(this.ClientOnDisconnected);
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= new ConnectionSuccessHandler(this.ClientOnConnectionSuccess);
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= new ConnectionFailedHandler(this.ClientOnConnectionFailed);
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= new LoginSuccessfulHandler(this.ClientOnLoginSuccessful);
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= new LoginFailedHandler(this.ClientOnLoginFailed);
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= new RetrievedServerInfoHandler(this.ClientOnRetrievedServerInfo);
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= new RetrievedGatewayInfoHandler(this.ClientOnRetrievedGatewayInfo);
            CalvonexGlobalComponents.Client.EventManager.SystemSettingsReceived -= new ReceivedCalvonexSystemSettingsHandler(this.ClientOnSystemSettingsReceived);
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= new NetworkStatusHandler(this.ClientOnNetworkAvailable);
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= new NetworkStatusHandler(this.ClientOnNetworkUnavailable);
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= new StartCommandProgressDialogHandler(this.ClientOnStartCommandProgressDialog);
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= new StopCommandProgressDialogHandler(this.ClientOnStopCommandProgressDialog);
        }

        /// <summary>
        /// The client is global, so these subscriptions keep this activity referenced until
        /// RemoveNetworkEvents detaches them.
        /// </summary>
        public void AddNetworkEvents() {
            CalvonexGlobalComponents.Client.EventManager.BBReply += new BBReplyHandler(this.ClientOnBbReply);
            CalvonexGlobalComponents.Client.EventManager.Disconnected += new DisconnectedHandler(this.ClientOnDisconnected);
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += new ConnectionSuccessHandler(this.ClientOnConnectionSuccess);
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += new ConnectionFailedHandler(this.ClientOnConnectionFailed);
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += new LoginSuccessfulHandler(this.ClientOnLoginSuccessful);
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += new LoginFailedHandler(this.ClientOnLoginFailed);
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += new RetrievedServerInfoHandler(this.ClientOnRetrievedServerInfo);
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += new RetrievedGatewayInfoHandler(this.ClientOnRetrievedGatewayInfo);
            CalvonexGlobalComponents.Client.EventManager.SystemSettingsReceived += new ReceivedCalvonexSystemSettingsHandler(this.ClientOnSystemSettingsReceived);
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += new NetworkStatusHandler(this.ClientOnNetworkAvailable);
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += new NetworkStatusHandler(this.ClientOnNetworkUnavailable);
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += new StartCommandProgressDialogHandler(this.ClientOnStartCommandProgressDialog);
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += new StopCommandProgressDialogHandler(this.ClientOnStopCommandProgressDialog);
        }

        /// <summary>
        /// Detaches the slider-release handler; OnStop and OnDestroy call this so that a release no
        /// longer sends commands.
        /// </summary>
        private void RemovePreferenceEvents() {
            this.AlarmLightPref.PreferenceStopTrackingTouch -= new EventHandler<SeekBar.StopTrackingTouchEventArgs>(this.AlarmLightPrefOnPreferenceStopTrackingTouch);
        }

        private void AddPreferenceEvents() {
            this.AlarmLightPref.PreferenceStopTrackingTouch += new EventHandler<SeekBar.StopTrackingTouchEventArgs>(this.AlarmLightPrefOnPreferenceStopTrackingTouch);
        }

        /// <summary>
        /// A disconnect only closes the command progress dialog.
        /// </summary>
        private void ClientOnDisconnected(object sender, DisconnectedHandlerArgs args) {
            RunOnUiThread((Action)(() => SDialogHandler.CancelLoadingCommandProgressDialog()));
        }

        /// <summary>
        /// A failed connection closes the progress, connect and loading dialogs, so no spinner is
        /// left on screen.
        /// </summary>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            }));
        }

        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args) {
            // Posts an empty action, so a successful connection changes nothing on screen; login
            // success is where the screen reacts.
            RunOnUiThread((Action)(() => { }));
        }

        /// <summary>
        /// Shows a non-cancelable error with the server's message.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                SDialogHandler.CancelConnectDialog();

                ContextThemeWrapper themedContext = new ContextThemeWrapper(this, 16973939);
                AlertDialog.Builder builder = new AlertDialog.Builder(themedContext);
                builder.SetTitle("ERROR");
                builder.SetMessage(args.Message);
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)((object o, DialogClickEventArgs eventArgs) => {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                        CalvonexGlobalComponents.Client.StopConnect();
                    // FinishAffinity closes every activity in this task affinity; the start screen
                    // is then opened as the only path back.
                    FinishAffinity();
                    this.StartActivity(new Intent(this, typeof (SStartActivity)));
                    
                }));
                builder.SetCancelable(false);
                builder.Show();
            }));
        }

        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                SDialogHandler.CancelConnectDialog();
                try {
                    // The toast appears only when the app was not coming back from the background.
                    // It names the cloud server or the profile's IP address, and if showing it
                    // throws, the same text goes to the debug log.
                    if (!((SApplication)Application).WasInBackground) {
                        using (Toast t = Toast.MakeText(this, string.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ToastLength.Short)) {
                            t.SetGravity(GravityFlags.Center, 0, 0);
                            t.Show();
                        }
                    }
                }
                catch {
                    CalvonexLog.WriteLog(this, string.Format("Connected to {0}", CalvonexGlobalComponents.Client.IsUsingCloudServer ? "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.DEBUG);
                }

                // After a reconnect the flag is cleared, and the command that was pending at
                // disconnect is sent again when there is one. Both branches then ask for the
                // system settings again so the slider is refreshed.
                if (CalvonexGlobalComponents.Client.IsReconnecting) {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand)) {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand, false, 15000, 0);
                    }
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemSettingCommand(), false, 15000, 0);
                }
                else
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemSettingCommand(), false, 15000, 0);
            }));
        }

        private void ClientOnRetrievedServerInfo(object sender, EventArgs args) {
            RunOnUiThread((Action)(() => {
                // The dialog text is stored on the shared client, so each connect step adds one
                // more dot; after server info and then gateway info, two dots have been added to
                // the starting text.
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            }));
        }

        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args) {
            RunOnUiThread((Action)(() => {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
                string userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                // Gateway info triggers the login, built from the gateway's seed and the current
                // profile's user name and password; the result comes back as LoginSuccessful or
                // LoginFailed.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, userName, password), false, 15000, 0);
            }));
        }

        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args) {
            RunOnUiThread((Action)SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args) {
            RunOnUiThread((Action)(() => SDialogHandler.ShowLoadingCommandProgressDialog(this)));
        }

        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                // Because && binds tighter than ||, this is true for cellular with RemoteIP or for
                // WIFI with LocalIP; in either case the connection is stopped and restarted as a
                // reconnect, so ClientOnLoginSuccessful will resend the pending command.
                if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Cellular && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.RemoteIP || CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WIFI && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.LocalIP) {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else if (CalvonexGlobalComponents.Client.IsConnected()) {
                    if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.Success)
                        return;
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else {
                    // Not connected: connect again only when some network is active.
                    if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.None)
                        return;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
            }));
        }

        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                // Losing the network closes every open dialog and stops the connection;
                // ClientOnNetworkAvailable reconnects later.
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
                CalvonexGlobalComponents.Client.StopConnect();
            }));
        }

        private void ClientOnSystemSettingsReceived(object sender, ReceivedCalvonexSystemSettingsHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                // This reply is the only place the slider is enabled, and it is loaded with the
                // duration the gateway reports.
                AlarmLightPref.Enabled = true;
                AlarmLightPref.CurrentValue = args.SystemSettings.AlarmLightDuration;
            }));
        }

        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args) {
            RunOnUiThread((Action)(() => {
                string command = args.Command;
                // Dispatches by command name; replies for any other command are ignored here.
                switch (command) {
                    case "SetSystemSetting":
                        this.ClientOnSetSystemSetting(args.Reply, args.Status, args.Message);
                        break;
                    case "status":
                        this.ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        this.ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            }));
        }

        private void ClientOnErrorStatus(bool reply, bool? status, string message) {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, 16973939);
            AlertDialog.Builder builder = new AlertDialog.Builder(themedContext);
            builder.SetTitle("ERROR FROM GATEWAY");
            // A message is shown only when a reply arrived with a false status. A reply with a
            // null or true status gives a dialog with a title and no message, while no reply at
            // all gives fixed text.
            if (reply) {
                if (status.HasValue && !status.Value)
                    builder.SetMessage(message);
            }
            else
                builder.SetMessage("Could not getting a reply from Gateway");
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Follows the same message rules as ClientOnErrorStatus, differing only in the dialog
        /// title.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message) {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, 16973939);
            AlertDialog.Builder builder = new AlertDialog.Builder(themedContext);
            builder.SetTitle("ERROR");
            if (reply) {
                if (status.HasValue && !status.Value)
                    builder.SetMessage(message);
            }
            else
                builder.SetMessage("Could not getting a reply from Gateway");
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        private void ClientOnSetSystemSetting(bool reply, bool? status, string message) {
            ContextThemeWrapper themedContext = new ContextThemeWrapper(this, 16973939);
            AlertDialog.Builder builder = new AlertDialog.Builder(themedContext);
            // A reply whose status is true or null counts as success: the progress dialog is
            // closed and no dialog is shown. A false status shows the server's message, and a
            // missing reply shows fixed text. In those two error paths the progress dialog is not
            // closed here.
            if (reply) {
                if (status.HasValue) {
                    if (!status.Value) {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                    }
                    else {
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                        return;
                    }
                }
                else {
                    SDialogHandler.CancelLoadingCommandProgressDialog();
                    return;
                }
            }
            else {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        private void AlarmLightPrefOnPreferenceStopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs stopTrackingTouchEventArgs) {
            // The handler ignores senders that are not seek-bar preferences and releases caught by
            // the multi-click check.
            SSeekBarPreference sseekBarPreference = sender as SSeekBarPreference;
            if (sseekBarPreference == null || AndroidModalHandler.HasMultiClick(sseekBarPreference))
                return;
            // Sends the slider's position when it is released, within the 0 to 255 range set in
            // InitAlarmLightPreferences; releasing at 128, for example, sends
            // SetSystemSettingCommand(128) with a 10000 timeout. The reply is handled by
            // ClientOnSetSystemSetting through ClientOnBbReply.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSystemSettingCommand(stopTrackingTouchEventArgs.SeekBar.Progress), true, 10000, 0);
        }
    }
}
