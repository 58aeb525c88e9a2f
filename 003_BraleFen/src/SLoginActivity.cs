/*
 * Runs the login screen of an Android client that connects to a gateway through the shared
 * CalvonexGlobalComponents.Client. Saved gateway profiles are loaded from a JSON file and listed
 * in a spinner as "UserName (UserSerialNo)". Picking a profile, or using the demo button, stores
 * its address and credentials in UserDataHandler and calls StartConnect. The client then raises
 * events handled here: they update the connect dialog, send the login command once gateway info
 * arrives, and open the home screen on success. Broadcast replies refresh saved profiles by serial
 * number, and the finish of a broadcast saves them and reselects the current profile. Client
 * handlers and a connectivity receiver are attached in OnStart and detached in OnStop and
 * OnDestroy, and a notice without buttons blocks the screen while no network is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using FenbeTra;
using FenbeTra.Source.Demo;

namespace BraleFen
{
    /// <summary>
    /// Listing Orientation in ConfigurationChanges tells Android not to recreate the activity on an
    /// orientation change, and ScreenOrientation fixes the screen to portrait.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SLoginActivity : SActivity, IDeviceInfo, IWidgetEvents, INetworkEvents, IOnSubnetMask
    {
        /// <summary>
        /// Reset to false in OnStart and set to true inside ClientOnConnectionFailed before it is
        /// tested there.
        /// </summary>
        bool hasRebroadcastOnce = false;

        /// <summary>
        /// Broadcast receiver for connectivity changes. It is created once in OnCreate, registered
        /// by ReRegisterReceiver, unregistered in OnStop and OnDestroy, and disposed in OnDestroy.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        #region Widgets
        //------- Widgets ------------
        private Button LoginConnectButton { get { return FindViewById<Button>(Resource.Id.login_connect_button); } }
        /// <summary>
        /// Each widget property calls FindViewById on every access instead of caching the view, so
        /// it is valid only after SetContentView in OnCreate.
        /// </summary>
        private Spinner LoginProfileSpinner { get { return FindViewById<Spinner>(Resource.Id.login_serialno_spinner); } }
        /// <summary>
        /// Full list of saved profiles as read from and written to the "profileList" JSON file. It
        /// stays null when the load returns null, so every reader checks for null first.
        /// </summary>
        private List<CalvonexProfileClient> ProfileClients { get; set; }
        /// <summary>
        /// Subset of ProfileClients shown after a broadcast. It is rebuilt by UpdateClientSSIDList,
        /// either filtered by the current Wi-Fi SSID or as a copy of all profiles.
        /// </summary>
        private List<CalvonexProfileClient> ClientsUnderSameSSID { get; set; }
        /// <summary>
        /// Demo connection settings. DemoSettingsDialog receives this same instance, and
        /// DemoConnectButtonOnClick reads hostname, port, username and password from it.
        /// </summary>
        private BackdoorLoginInfo BackdoorInfo { get; set; } = new BackdoorLoginInfo();
        private Button DemoConnectButton { get { return FindViewById<Button>(Resource.Id.BDLogInActivity_LogInButton); } }
        private ImageButton DemoSettingsButton { get { return FindViewById<ImageButton>(Resource.Id.BDLogInActivity_SettingsButton); } }
        /// <summary>
        /// Profile chosen for the current connection attempt. It is also copied into
        /// UserDataHandler.CurrentProfile, where ClientOnRetrievedGatewayInfo reads the
        /// credentials.
        /// </summary>
        private CalvonexProfileClient SelectedProfile { get; set; }
        /// <summary>
        /// The "no network" notice. It is not cancelable and has no buttons, so only code closes
        /// it: OnStart, ClientOnNetworkAvailable, ClientOnNetworkUnavailable and OnDestroy dismiss
        /// it.
        /// </summary>
        private AlertDialog CurrentDialog { get; set; }
        //------- End of Definitions --------
        #endregion

        #region OnCreate, OnStart, OnResume, OnPause, OnStop, OnDestroy
        protected override void OnCreate(Bundle savedInstanceState)
        {
            //for debugging
            Console.WriteLine("•••••••• SLoginActivity::OnCreate()");
            //Preparing activity stuffs
            base.OnCreate(savedInstanceState);

            // Any exception during setup goes to FailSafeHandler instead of crashing the activity.
            // The same pattern wraps the other lifecycle methods.
            try
            {
                RequestWindowFeature(WindowFeatures.NoTitle);
                SetContentView(Resource.Layout.LoginActivity);

                // SetFilepath must run before each LoadFile or SaveFile, because FileWriter reads
                // and writes whatever path was set last. Every load and save in this class repeats
                // this call just before the file access.
                AndroidFileWriter.SetFilepath("profileList", "json");
                ProfileClients = FileWriter.LoadFile<List<CalvonexProfileClient>>();

                // Hands this activity to the client, which can then call back into
                // IsRunningOnDevice, IsRunningOnPhone and GetSubnetMask below.
                CalvonexGlobalComponents.Client.SetEmulatorInfo(this);
                CalvonexGlobalComponents.Client.SetPlatformSubnetMask(this);

                // On a fresh activity the field is null, so a receiver bound to the application
                // context is created here.
                if (networkStateReceiver == null)
                {
                    networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
                }
                else
                {
                    NetworkStateReceiver.Initialize(this);
                }
            }
            catch (Exception exception)
            {
                // Setup stops at the first failure. Later steps, such as creating the receiver,
                // are skipped when the layout or file load throws.
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// Runs each time the activity becomes visible. It re-attaches everything that OnStop
        /// detached, refills the spinner and shows the no-network notice when needed.
        /// </summary>
        protected override void OnStart()
        {
            System.Console.WriteLine("•••••••• SLoginActivity::OnStart()");
            base.OnStart();
            try
            {
                // The receiver is registered before the client handlers are attached, so
                // connectivity changes during startup still reach the client.
                ReRegisterReceiver();
                ReRegisterEvents();

                // The adapter is created only once, with an empty list. The rest of the class
                // casts Adapter to ArrayAdapter<string>, so any replacement must stay that type.
                if (LoginProfileSpinner.Adapter == null)
                {
                    LoginProfileSpinner.Adapter = new ArrayAdapter<string>(this,
                                                                           Android.Resource.Layout.SimpleSpinnerDropDownItem,
                                                                           new List<string>());
                }

                // Fills the spinner from the saved profiles. Its call to UpdateClientSSIDList also
                // reloads the file when ProfileClients is still null.
                ProcessConnectionStatus();

                LoginProfileSpinner.LongClickable = true;

                // Gives each visible session a fresh flag before any connection-failure event can
                // arrive.
                hasRebroadcastOnce = false;

                // Closes any earlier notice first so two notices are never stacked. Then a new one
                // is shown, which stays until ClientOnNetworkAvailable dismisses it.
                if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.None)
                {
                    if (CurrentDialog != null)
                    {
                        if (CurrentDialog.IsShowing)
                        {
                            CurrentDialog.Dismiss();
                        }
                    }

                    var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    AlertDialog.Builder builder = new AlertDialog.Builder(cw);
                    builder.SetTitle("NOTICE");
                    builder.SetMessage("Please connect Wifi or turn on Data connection.");
                    builder.SetCancelable(false);

                    CurrentDialog = builder.Create();
                    CurrentDialog.Show();
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// Handles a login state the shared client may already have reached. LoggedIn goes straight
        /// to the home screen through ClientOnLoginSuccessful, and LoginFailed shows the error and
        /// stops the connection through ClientOnLoginFailed. Any other state does nothing.
        /// </summary>
        protected override void OnResume()
        {
            try
            {
                System.Console.WriteLine("•••••••• SLoginActivity::OnResume()");
                base.OnResume();

                switch (CalvonexGlobalComponents.Client.LoginStatus)
                {
                    case ELoginState.LoggedIn:
                        // Called with a null sender and empty args; both handlers ignore the
                        // sender.
                        ClientOnLoginSuccessful(null, new LoginSuccessfulHandlerArgs());
                        break;
                    case ELoginState.LoginFailed:
                        ClientOnLoginFailed(null, new LoginFailedHandlerArgs("Login Failed"));
                        break;
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        protected override void OnPause()
        {
            Console.WriteLine("•••••••• SLoginActivity::OnPause()");
            base.OnPause();
        }

        /// <summary>
        /// Detaches widget and client handlers and the receiver, so a stopped activity no longer
        /// reacts to client events or connectivity broadcasts.
        /// </summary>
        protected override void OnStop()
        {
            Console.WriteLine("•••••••• SLoginActivity::OnStop()");
            base.OnStop();

            try
            {
                RemoveWidgetEvents();
                RemoveNetworkEvents();

                // UnregisterReceiver throws when the receiver is not currently registered, for
                // example after an earlier unregister; the empty catch ignores that case.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
        }

        /// <summary>
        /// Performs the same detaching as OnStop, then disposes the notice dialog and the receiver
        /// and clears the fields so they are not reused.
        /// </summary>
        protected override void OnDestroy()
        {
            Console.WriteLine("•••••••• SLoginActivity::OnDestroy()");
            try
            {
                RemoveWidgetEvents();
                RemoveNetworkEvents();

                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }
                // Dismisses the dialog if it is showing before disposing it, and clears the field
                // so later null checks skip it.
                if (CurrentDialog != null)
                {
                    if (CurrentDialog.IsShowing)
                    {
                        CurrentDialog.Dismiss();
                    }
                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }
                if (networkStateReceiver != null)
                {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception exception)
            {
                FailSafeHandler.OpenFailSafeDialog(this, exception);
            }
            finally
            {
                // Placed in finally so the base teardown runs even when cleanup fails.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// When wasInBackground is true, client handlers are removed and added again, and the
        /// receiver is re-registered. The remove-then-add order prevents a handler from being
        /// attached twice.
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
        #endregion

        #region Review

        /// <summary>
        /// Shows a toast and starts the client's gateway broadcast. Replies arrive through
        /// ClientOnBroadcastReceivedReply, and the end arrives through ClientOnFinishBroadcasting.
        /// </summary>
        private void StartSearchGateways()
        {
            Toast.MakeText(this, "Begin Rebroadcasting...", ToastLength.Short).Show();
            CalvonexGlobalComponents.Client.StartBroadCasting();
        }

        /// <summary>
        /// Rebuilds the spinner from the full ProfileClients list, not the SSID-filtered one. Each
        /// profile becomes one row, for example UserName "admin" and UserSerialNo "S01" give "admin
        /// (S01)".
        /// </summary>
        private void ProcessConnectionStatus()
        {
            UpdateClientSSIDList();

            ((ArrayAdapter) LoginProfileSpinner.Adapter).Clear();
            // With a null or empty profile list the spinner stays cleared. The change
            // notifications are sent after each added row, inside the loop.
            if (ProfileClients != null && ProfileClients.Count > 0)
            {
                foreach (CalvonexProfileClient profileClient in ProfileClients)
                {
                    ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).Add(String.Format("{0} ({1})",
                                                                                           profileClient.UserName,
                                                                                           profileClient.UserSerialNo));

                    ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).NotifyDataSetInvalidated();
                    ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).NotifyDataSetChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds ClientsUnderSameSSID. It keeps only profiles with the current Wi-Fi SSID when
        /// at least one matches on a real device; otherwise it copies every profile. When there are
        /// no profiles at all, it reloads the file instead.
        /// </summary>
        private void UpdateClientSSIDList()
        {
            var cManager = (ConnectivityManager) GetSystemService(ConnectivityService);
            var wifiManager = (WifiManager) GetSystemService(WifiService);
            var wifi = cManager.GetNetworkInfo(ConnectivityType.Wifi);

            // Ensures the list exists before Clear, since it starts out null.
            if (ClientsUnderSameSSID == null)
            {
                ClientsUnderSameSSID = new List<CalvonexProfileClient>();
            }

            ClientsUnderSameSSID.Clear();
            // Filtering applies only when IsConnectionHasSameSSID finds a saved profile with the
            // connected SSID. Without such a match, every profile stays available instead of
            // showing an empty list.
            if (IsConnectionHasSameSSID() && IsRunningOnDevice())
            {
                if (ProfileClients != null)
                {
                    // FindAll returns a new list, which replaces the cleared instance.
                    ClientsUnderSameSSID = ProfileClients.FindAll(
                        client => client.SSID == wifiManager.ConnectionInfo.SSID);
                }
            }
            else if (ProfileClients != null)
            {
                foreach (CalvonexProfileClient client in ProfileClients)
                {
                    ClientsUnderSameSSID.Add(client);
                }
            }
            else
            {
                // Reached only when ProfileClients is null. This call leaves ClientsUnderSameSSID
                // empty, and the reloaded list is used the next time.
                AndroidFileWriter.SetFilepath("profileList", "json");
                ProfileClients = FileWriter.LoadFile<List<CalvonexProfileClient>>();
            }
        }

        /// <summary>
        /// True only when all of these hold: the app runs on a device, Wi-Fi is enabled and
        /// connected, and some saved profile has exactly the current ConnectionInfo.SSID string.
        /// Any failed check returns false at once.
        /// </summary>
        private bool IsConnectionHasSameSSID()
        {
            var cManager = (ConnectivityManager) GetSystemService(ConnectivityService);
            var wifiManager = (WifiManager) GetSystemService(WifiService);
            var wifi = cManager.GetNetworkInfo(ConnectivityType.Wifi);

            if (!IsRunningOnDevice())
                return false;

            if (!wifiManager.IsWifiEnabled)
            {
                return false;
            }
            if (!wifi.IsConnected)
            {
                return false;
            }
            if (ProfileClients == null || ProfileClients.Count <= 0)
            {
                return false;
            }
            // Compares with the SSID string exactly as the Wi-Fi manager reports it, which is the
            // same form ClientOnBroadcastReceivedReply stores into profiles.
            if (ProfileClients.Exists(client => client.SSID == wifiManager.ConnectionInfo.SSID))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region RegisterReceiver & RegisterEvent (!IMPORTANT!)

        /// <summary>
        /// Ensures the receiver is registered exactly once. Any existing registration is removed
        /// first, and registration happens in finally, so it still runs when the unregister throws.
        /// </summary>
        public void ReRegisterReceiver()
        {
            try
            {
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
                // Listens for the system connectivity-change broadcast.
                RegisterReceiver(networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }

        /// <summary>
        /// Removing before adding keeps each handler attached only once, even if this runs
        /// repeatedly. Removing a handler that is not attached has no effect in C#.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddNetworkEvents();
            AddWidgetEvents();
        }

        /// <summary>
        /// Must stay in step with AddWidgetEvents: any handler added there has to be removed here,
        /// or a stopped activity keeps receiving clicks.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            LoginConnectButton.Click -= LoginConnectButtonOnClick;
            LoginProfileSpinner.LongClick -= LoginProfileSpinnerOnLongClick;

            DemoConnectButton.Click -= DemoConnectButtonOnClick;
            DemoSettingsButton.Click -= DemoSettingsButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            LoginConnectButton.Click += LoginConnectButtonOnClick;
            LoginProfileSpinner.LongClick += LoginProfileSpinnerOnLongClick;

            DemoConnectButton.Click += DemoConnectButtonOnClick;
            DemoSettingsButton.Click += DemoSettingsButtonOnClick;
        }

        /// <summary>
        /// Detaches every client event that AddNetworkEvents attaches. The two lists must stay
        /// identical, because the client lives in shared global state and would otherwise keep
        /// calling into this activity after it stops or is destroyed.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.Disconnected -= ClientOnDisconnected;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.BroadcastReceivedReply -= ClientOnBroadcastReceivedReply;
            CalvonexGlobalComponents.Client.EventManager.FinishBroadcasting -= ClientOnFinishBroadcasting;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
            CalvonexGlobalComponents.Client.EventManager.ChangeDialogMessage -= ClientOnChangeDialogMessage;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.Disconnected += ClientOnDisconnected;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.BroadcastReceivedReply += ClientOnBroadcastReceivedReply;
            CalvonexGlobalComponents.Client.EventManager.FinishBroadcasting += ClientOnFinishBroadcasting;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
            CalvonexGlobalComponents.Client.EventManager.ChangeDialogMessage += ClientOnChangeDialogMessage;
        }

        #endregion

        #region IDeviceInfo, IOnSubnetMask

        /// <summary>
        /// Returns false only when Build.Device is exactly "generic_x86"; every other device name
        /// counts as a device.
        /// </summary>
        public bool IsRunningOnDevice()
        {
            return Android.OS.Build.Device != "generic_x86";
        }

        public bool IsRunningOnPhone()
        {
            return Resources.GetBoolean(Resource.Boolean.isPhone);
        }

        public System.Net.IPAddress GetSubnetMask(System.Net.IPAddress ipAddress)
        {
            var wifiManager = (WifiManager) GetSystemService(WifiService);
            var subnetMask = String.Format("{0}.{1}.{2}.{3}",
                                           wifiManager.DhcpInfo.Netmask & 0xff,
                                           (wifiManager.DhcpInfo.Netmask >> 8) & 0xff,
                                           (wifiManager.DhcpInfo.Netmask >> 16) & 0xff,
                                           (wifiManager.DhcpInfo.Netmask >> 24) & 0xff);
            return System.Net.IPAddress.Parse(subnetMask);
        }

        #endregion

        #region WidgetEvents

        /// <summary>
        /// Long-pressing the spinner asks for confirmation, then deletes the selected profile from
        /// memory, the JSON file and the spinner. Repeated taps and an empty profile list are
        /// ignored.
        /// </summary>
        private void LoginProfileSpinnerOnLongClick(object sender, View.LongClickEventArgs longClickEventArgs)
        {
            var selector = sender as Spinner;

            if (selector == null || AndroidModalHandler.HasMultiClick(selector))
            {
                return;
            }

            if (ProfileClients == null || ProfileClients.Count <= 0)
                return;

            using (var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(cw))
            {
                builder.SetTitle("CONFIRMATION");
                builder.SetMessage("Are you sure you want to delete the profile?");
                // A null handler means CANCEL only closes the dialog.
                builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>) null);
                builder.SetPositiveButton("OK", delegate
                    {
                        // The selected row position is used directly as an index into
                        // ProfileClients.
                        ProfileClients.Remove(ProfileClients[selector.SelectedItemPosition]);
                        AndroidFileWriter.SetFilepath("profileList", "json");
                        // The shortened list is saved before the spinner row is removed, so the
                        // file already reflects the deletion if the UI update fails.
                        FileWriter.SaveFile(ProfileClients);
                        ((ArrayAdapter<string>) selector.Adapter).Remove(
                            ((ArrayAdapter<string>) selector.Adapter).GetItem(selector.SelectedItemPosition));
                        ((ArrayAdapter<string>) selector.Adapter).NotifyDataSetInvalidated();
                        ((ArrayAdapter<string>) selector.Adapter).NotifyDataSetChanged();
                    });
                builder.Show();
            }
        }

        private void LoginProfileSpinnerOnItemLongClick(object sender,
                                                        AdapterView.ItemLongClickEventArgs itemLongClickEventArgs)
        {
        }

        /// <summary>
        /// Opens the demo settings dialog on the same BackdoorInfo instance that the demo connect
        /// button reads.
        /// </summary>
        private void DemoSettingsButtonOnClick(object sender, EventArgs eventArgs)
        {
            var settingBtn = sender as ImageButton;
            if (settingBtn == null || AndroidModalHandler.HasMultiClick(settingBtn))
                return;

            var backDoorDialog = new DemoSettingsDialog(BackdoorInfo);
            backDoorDialog.Show(FragmentManager, string.Empty);
        }

        /// <summary>
        /// Starts a demo connection from a profile built out of BackdoorInfo. The other identity
        /// fields are fixed placeholders, and the IsConnectingToDemo flag set here is cleared again
        /// by the disconnect and failure handlers.
        /// </summary>
        private void DemoConnectButtonOnClick(object sender, EventArgs eventArgs)
        {
            var demoBtn = sender as Button;
            if (demoBtn == null || AndroidModalHandler.HasMultiClick(demoBtn))
                return;
            CalvonexGlobalComponents.Client.IsConnectingToDemo = true;

            SelectedProfile = new CalvonexProfileClient()
                {
                    IPAddress = BackdoorInfo.hostname,
                    Name = "Demo-User",
                    Password = BackdoorInfo.password,
                    Port = BackdoorInfo.port,
                    SerialNo = "UNKNOWN",
                    SSID = "UNKNOWN",
                    UserID = 2380,
                    UserName = BackdoorInfo.username,
                    UserSerialNo = "UNKNOWN"
                };

            // LocalIP, LocalPort and CurrentProfile must be set before StartConnect.
            // ClientOnRetrievedGatewayInfo later reads CurrentProfile for the login credentials.
            CalvonexGlobalComponents.UserDataHandler.user.LocalIP = BackdoorInfo.hostname;
            CalvonexGlobalComponents.UserDataHandler.user.LocalPort = BackdoorInfo.port;
            CalvonexGlobalComponents.UserDataHandler.CurrentProfile = SelectedProfile;
            CalvonexGlobalComponents.Client.StartConnect();
        }

        /// <summary>
        /// Connects with the profile selected in the spinner. Without saved profiles it shows a
        /// toast instead.
        /// </summary>
        private void LoginConnectButtonOnClick(object sender, EventArgs eventArgs)
        {
            var loginButton = sender as Button;
            if (loginButton == null || AndroidModalHandler.HasMultiClick(loginButton))
                return;

            if (ProfileClients == null || ProfileClients.Count == 0)
            {
                Toast.MakeText(this, "Please search for a gateway first", ToastLength.Short).Show();
                return;
            }

            var selectedItem = LoginProfileSpinner.SelectedItem.ToString();
            // Maps the row text back to a profile. It takes the first profile whose UserName and
            // UserSerialNo both appear in the text, for example "admin (S01)" matches UserName
            // "admin" and UserSerialNo "S01".
            SelectedProfile = ProfileClients.Find(client => (selectedItem.Contains(client.UserName) && selectedItem.Contains(client.UserSerialNo)));
            if (SelectedProfile == null)
                return;

            CalvonexGlobalComponents.UserDataHandler.user.LocalIP = SelectedProfile.IPAddress;
            CalvonexGlobalComponents.UserDataHandler.user.LocalPort = SelectedProfile.Port;
            CalvonexGlobalComponents.UserDataHandler.CurrentProfile = SelectedProfile;

            // An existing connection is stopped before a new one starts, so only one connection
            // attempt runs at a time.
            if (CalvonexGlobalComponents.Client.IsConnected())
            {
                CalvonexGlobalComponents.Client.StopConnect();
            }

            CalvonexGlobalComponents.Client.StartConnect();
        }

        #endregion

        #region NetworkEvents

        /// <summary>
        /// Client events may arrive off the UI thread, so each handler from here on routes its UI
        /// work through RunOnUiThread.
        /// </summary>
        private void ClientOnChangeDialogMessage(object sender, ChangeConnectDialogMessageHandlerArgs args)
        {
            RunOnUiThread(() => SDialogHandler.ChangeConnectDialogTitle(args.Message));
        }

        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // For one fixed server host the dialog shows the word "server" instead of the host
                // name.
                if (args.HostNameOrAddress.Contains("calvonex.example"))
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = String.Format("Connecting to {0} .", "server");
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
                else
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = String.Format("Connecting to {0} .",
                                                                                   args.HostNameOrAddress);
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
                }
            });
        }

        /// <summary>
        /// Handles a network that has come back. It dismisses the notice, stops any current
        /// connection and restarts it when the active network no longer fits the connection type.
        /// It shows the notice again if no network is active.
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            System.Console.WriteLine("••••• SLoginActivity::ClientOnNetworkAvailable() •••••");
            RunOnUiThread(() =>
                {

                    if (CurrentDialog != null)
                    {
                        if (CurrentDialog.IsShowing)
                        {
                            CurrentDialog.Dismiss();
                        }
                    }

                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        // A mismatch means Wi-Fi while connected through Cloud, or mobile data
                        // while connected over LAN. For example, moving from mobile data to Wi-Fi
                        // during a Cloud connection stops it and restarts with IsReconnecting set.
                        // In every other connected case the connection is only stopped.
                        if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi &&
                             CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Cloud) ||
                            (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.DataNetwork &&
                             CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.LAN))
                        {
                            CalvonexGlobalComponents.Client.StopConnect();
                            CalvonexGlobalComponents.Client.IsReconnecting = true;
                            CalvonexGlobalComponents.Client.StartConnect();

                        }
                        else
                        {
                            CalvonexGlobalComponents.Client.StopConnect();
                        }
                    }

                    // Checked after the reconnect logic, so the notice reappears if the event
                    // arrived while ActiveNetwork is still None.
                    if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.None)
                    {
                        var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                        AlertDialog.Builder builder = new AlertDialog.Builder(cw);
                        builder.SetTitle("NOTICE");
                        builder.SetMessage("Please connect Wifi or turn on Data connection.");
                        builder.SetCancelable(false);

                        CurrentDialog = builder.Create();
                        CurrentDialog.Show();
                    }
                });
        }

        /// <summary>
        /// Handles the loss of all networks. It cancels every progress and connect dialog, stops
        /// broadcasting and connecting, and shows the non-cancelable notice until a network
        /// returns.
        /// </summary>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
                {
                    SDialogHandler.CancelConnectDialog();
                    SDialogHandler.CancelLoadingDialog();
                    SDialogHandler.CancelLoadingCommandProgressDialog();
                    if (CurrentDialog != null)
                    {
                        if (CurrentDialog.IsShowing)
                        {
                            CurrentDialog.Dismiss();
                        }
                    }

                    // Broadcasting is stopped only when it is running, while StopConnect is called
                    // unconditionally.
                    if (CalvonexGlobalComponents.Client.IsBroadcasting())
                    {
                        CalvonexGlobalComponents.Client.StopBroadcasting();
                    }
                    CalvonexGlobalComponents.Client.StopConnect();

                    var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    AlertDialog.Builder builder = new AlertDialog.Builder(cw);
                    builder.SetTitle("NOTICE");
                    builder.SetMessage("Please connect Wifi or turn on Data connection.");
                    builder.SetCancelable(false);

                    CurrentDialog = builder.Create();
                    CurrentDialog.Show();
                });
        }

        /// <summary>
        /// Closes the connect dialog, clears the demo flag and reports the failure. The client's
        /// message is appended only when it is not null or empty.
        /// </summary>
        private void ClientOnDisconnected(object sender, DisconnectedHandlerArgs args)
        {
            RunOnUiThread(() =>
                {
                    SDialogHandler.CancelConnectDialog();
                    if (CalvonexGlobalComponents.Client.IsConnectingToDemo)
                    {
                        CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
                    }

                    var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var builder = new AlertDialog.Builder(cw);
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Unable to establish connection to the gateway. " +
                                       (!string.IsNullOrEmpty(args.Message) ? args.Message : ""));
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    builder.Show();
                });
        }

        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            RunOnUiThread(() => Toast.MakeText(this, args.Message, ToastLength.Short).Show());
        }

        /// <summary>
        /// Dispatches replies by command name. "status" and "MaxOutQueueReachedException" open an
        /// error dialog, and any other command is ignored.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// When a reply arrived with status false, it shows the gateway's message. When no reply
        /// arrived, it shows a fixed text. When a reply arrived with status true or null, the
        /// dialog still opens, with no title or message and only the OK button.
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(cw);
            if (reply && status != null && !(bool) status)
            {
                builder.SetTitle("ERROR FROM GATEWAY");
                builder.SetMessage(message);
            }
            else if (!reply)
            {
                builder.SetTitle("ERROR FROM GATEWAY");
                builder.SetMessage("Could not getting a reply from Gateway.");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Same case handling as ClientOnErrorStatus, with the title "ERROR" instead.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(cw);
            if (reply && status != null && !(bool) status)
            {
                builder.SetTitle("ERROR");
                builder.SetMessage(message);
            }
            else if (!reply)
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway.");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Runs after a gateway search. It fills the spinner with the SSID-filtered profiles and
        /// selects the current profile by SerialNo. It then saves the profile list, and with a
        /// selection it updates UserDataHandler and signals the client.
        /// </summary>
        private void ClientOnFinishBroadcasting(object sender, EventArgs eventArgs)
        {
            RunOnUiThread(() =>
                {
                    UpdateClientSSIDList();
                    ((ArrayAdapter) LoginProfileSpinner.Adapter).Clear();
                    if (ClientsUnderSameSSID.Count > 0)
                    {
                        foreach (CalvonexProfileClient profileClient in ClientsUnderSameSSID)
                        {
                            ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).Add(String.Format("{0} ({1})",
                                                                                                   profileClient.UserName
                                                                                                   ,
                                                                                                   profileClient.
                                                                                                       UserSerialNo));
                            ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).NotifyDataSetInvalidated();
                            ((ArrayAdapter<string>) LoginProfileSpinner.Adapter).NotifyDataSetChanged();
                        }
                    }

                    // FindIndex returns -1 when no filtered profile has the SerialNo of the
                    // current profile.
                    var index = ClientsUnderSameSSID.FindIndex(
                        client => client.SerialNo == CalvonexGlobalComponents.UserDataHandler.CurrentProfile.SerialNo);

                    LoginProfileSpinner.SetSelection(index);

                    if (LoginProfileSpinner.SelectedItem != null)
                    {
                        string selectedItem = LoginProfileSpinner.SelectedItem.ToString();

                        SelectedProfile =
                            ClientsUnderSameSSID.Find(
                                client =>
                                (selectedItem.Contains(client.UserName) && selectedItem.Contains(client.UserSerialNo)));
                    }

                    // Without a matching selection, nothing is saved and the client is not
                    // signalled.
                    if (SelectedProfile == null)
                        return;

                    AndroidFileWriter.SetFilepath("profileList", "json");
                    // Persists the addresses, ports, names and SSIDs that
                    // ClientOnBroadcastReceivedReply copied into the profiles.
                    FileWriter.SaveFile(ProfileClients);

                    // Refills the spinner from the full profile list, replacing the filtered rows
                    // shown above.
                    ProcessConnectionStatus();

                    CalvonexGlobalComponents.UserDataHandler.user.LocalIP = SelectedProfile.IPAddress;
                    CalvonexGlobalComponents.UserDataHandler.user.LocalPort = SelectedProfile.Port;
                    CalvonexGlobalComponents.UserDataHandler.CurrentProfile = SelectedProfile;

                    // Called only after UserDataHandler holds the selected profile, so whatever
                    // waits on this controller sees the new address and port.
                    CalvonexGlobalComponents.Client.PendingBroadcastController.Set();
                });
        }

        private void ClientOnBroadcastReceivedReply(object sender, BroadcastReceivedReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                var wifiManager = (WifiManager) GetSystemService(WifiService);
                // Profiles are matched to replies by SerialNo. The SSID is overwritten with the
                // current Wi-Fi SSID, so the next SSID filter includes the refreshed profiles.
                // With no saved profile there is nothing to match.
                if (ProfileClients == null)
                    return;
                // Every profile is compared with every reply and both are logged for each pair.
                // When several replies share a serial, the last one wins. Changes stay in memory
                // until ClientOnFinishBroadcasting saves them.
                foreach (CalvonexProfileClient profileClient in ProfileClients)
                {
                    foreach (var broadcastClient in args.ClientList)
                    {
                        CalvonexLog.WriteLog(this, String.Format("profileClient? IP: {0} Serial: {1}",
                                                              profileClient.IPAddress, profileClient.SerialNo),
                                          ELogType.Verbose);
                        CalvonexLog.WriteLog(this, String.Format("broadcastClient? IP: {0} Serial: {1}",
                                                              broadcastClient.GatewayAddress, broadcastClient.SerialNo),
                                          ELogType.Verbose);
                        if (profileClient.SerialNo == broadcastClient.SerialNo)
                        {
                            profileClient.IPAddress = broadcastClient.GatewayAddress.ToString();
                            profileClient.Port = broadcastClient.Port;
                            profileClient.Name = broadcastClient.Name;
                            profileClient.SSID = wifiManager.ConnectionInfo.SSID;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Closes the connect dialog, clears the demo flag and shows the client's message. It then
        /// stops the connection, so a new attempt starts from a clean state.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
                {
                    SDialogHandler.CancelConnectDialog();
                    if (CalvonexGlobalComponents.Client.IsConnectingToDemo)
                    {
                        CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
                    }

                    var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    var builder = new AlertDialog.Builder(cw);
                    builder.SetTitle("ERROR");
                    builder.SetMessage(args.Message);
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    builder.Show();

                    CalvonexGlobalComponents.Client.StopConnect();
                });
        }

        /// <summary>
        /// FinishAffinity closes this activity and those below it in the same task before the home
        /// activity starts, so Back does not return to the login screen.
        /// </summary>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
                {
                    SDialogHandler.CancelConnectDialog();
                    var intent = new Intent(this, typeof (SHomeActivity));
                    FinishAffinity();
                    StartActivity(intent);
                });
        }

        /// <summary>
        /// After gateway info arrives, it appends a progress dot and sends the login command. The
        /// command is built from the gateway's Seed and the stored credentials and uses a
        /// fifteen-second timeout with no retry.
        /// </summary>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText +
                                                                     ".";
                    SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                    var username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                    var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;

                    // The login command is sent only when Wi-Fi is the active network; on other
                    // networks this handler only updates the dialog text.
                    if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi)
                    {
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password), false,
                            EConnectionTimeOut.FIFTEENSECOND, RetryPolicy.NoRetry);
                    }
                });
        }

        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText +
                                                                     ".";
                    SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
                });
        }

        /// <summary>
        /// On a failed connection it closes the connect dialog, clears the demo flag and shows the
        /// error. Pressing OK stops the connection.
        /// </summary>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
                {
                    hasRebroadcastOnce = true;
                    if (hasRebroadcastOnce || !IsConnectionHasSameSSID())
                    {
                        SDialogHandler.CancelConnectDialog();
                        if (CalvonexGlobalComponents.Client.IsConnectingToDemo)
                        {
                            CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
                        }

                        using (var cw = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog))
                        using (var builder = new AlertDialog.Builder(cw))
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(args.Message);
                            builder.SetPositiveButton("OK",
                                                      delegate(object o, DialogClickEventArgs eventArgs) {
                                                              CalvonexGlobalComponents.Client.StopConnect();
                                                          }
                                                     );
                            builder.SetCancelable(false);
                            builder.Show();
                        }
                    }
                    else
                    {
                        try
                        {
                            IsConnectionHasSameSSID();
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
        }

        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() => { });
        }

        #endregion
    }
}
