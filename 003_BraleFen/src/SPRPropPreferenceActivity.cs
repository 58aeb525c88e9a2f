/*
 * Shows the properties of one pocket remote as a preference screen and sends each accepted edit to
 * the gateway through the shared client. The remote arrives as JSON in the starting intent.
 * OnCreate loads it and the preference layout, then requests the device list; the DisplayData
 * reply replaces the remote with the gateway's copy, and InitPreferences redraws the screen from
 * it. OnStart attaches the connectivity receiver and the preference and client handlers, and
 * OnStop and OnDestroy detach them. Client events are moved to the UI thread, where BBReply routes
 * gateway replies by command name to dialogs and other events drive reconnection and login.
 */
using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Text;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using FenbeTra;
using Object = Java.Lang.Object;

namespace BraleFen
{
    /// <summary>
    /// The activity is locked to portrait, and because orientation is listed in ConfigChanges, a
    /// rotation is delivered to the running activity instead of recreating it and repeating
    /// OnCreate.
    /// </summary>
    [Activity(Theme = "@style/Theme.Senzostyle", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation)]
    public class SPRPropPreferenceActivity : SPreferenceActivity, INetworkEvents, IEvents
    {
        #region Properties

        /// <summary>
        /// Expression-bodied, so every access asks PreferenceManager for the default preferences
        /// again; nothing is cached.
        /// </summary>
        private ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(this);
        /// <summary>
        /// The remote being edited. Every outgoing command uses its SerialNo, and InitPreferences
        /// reads every displayed value from it, so it must be set before either runs.
        /// </summary>
        private CalvonexPocketRemote PocketRemote { get; set; }
        /// <summary>
        /// Each of these getters calls FindPreference on every access. They return null until
        /// AddPreferencesFromResource has loaded the XML, and also when a key is absent from it,
        /// which is why the event helpers check for null.
        /// </summary>
        private PreferenceCategory GlobalPropertiesCategory => FindPreference("pocket_remote_global_category") as PreferenceCategory;
        private Preference SerialNoPref => FindPreference("pocket_remote_serial_no");
        private EditTextPreference NamePref => FindPreference("pocket_remote_name") as EditTextPreference;
        private Preference VersionPref => FindPreference("pocket_remote_version");
        private CheckBoxPreference EnablePinPref => FindPreference("pocket_remote_enable_pin") as CheckBoxPreference;
        private EditTextPreference PasswordPref => FindPreference("pocket_remote_pin_number") as EditTextPreference;
        /// <summary>
        /// Holds the dialog created by the update flows so that the next UpdatePR reply or
        /// OnDestroy can dismiss and dispose it; dialogs built elsewhere are shown without being
        /// stored here.
        /// </summary>
        public AlertDialog AlertDialog { get; set; }

        #endregion

        #region ActivityLifeCycle

        /// <summary>
        /// Any exception in setup, including a missing or malformed "jsonData" extra that makes
        /// deserialization or InitPreferences throw, is caught and routed to the fail-safe dialog
        /// instead of crashing the activity.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            try
            {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);

                //Reset the Preferences, otherwise it will throw an "Index Out of Bounds" Exception 
                // Link: https://forums.xamarin.com/discussion/2482/settings-from-a-preferencescreen-throws-indexoutofboundsexception-when-navigating-to-another-preferencescreen#latest
                SharedPreferences.Edit().Clear().Commit();

                //Get the serialized objects
                PocketRemote = JsonConvert.DeserializeObject<CalvonexPocketRemote>(Intent.GetStringExtra("jsonData"));

                // The order matters: the preference objects exist only after the resource is
                // added, and InitPreferences dereferences both them and PocketRemote, so neither
                // step can move above the deserialization.
                AddPreferencesFromResource(Resource.Xml.profile_preferences);
                InitPreferences();

                //Start registering the handlers
                if (networkStateReceiver == null)
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                else NetworkStateReceiver.Initialize(this);
                // Requests fresh device data at once; the reply comes back through DisplayData,
                // which refreshes PocketRemote and the screen.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        /// <summary>
        /// Shared by OnCreate, which creates it, ReRegisterReceiver, which registers it, and OnStop
        /// and OnDestroy, which unregister it; OnDestroy also disposes it and sets it to null.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;
        /// <summary>
        /// Pairs with OnStop: each start registers the receiver and all handlers again, and each
        /// stop removes them, so client events reach this screen only while it is started.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            try
            {
                ReRegisterReceiver();
                ReRegisterEvents();
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        /// <summary>
        /// Removal comes after base.OnStop; every step sits inside the outer try so that a failure
        /// opens the fail-safe dialog instead of propagating.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                RemovePreferenceEvents();
                RemoveNetworkEvents();
                // Android throws when unregistering a receiver that is not registered, so this
                // inner catch swallows that case and lets the stop continue.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                } //Ignore: Not registered
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        /// <summary>
        /// Repeats the OnStop cleanup because OnStop may not have run or may have failed part way;
        /// removing handlers that are not attached has no effect, and the unregister failure is
        /// swallowed.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                RemovePreferenceEvents();
                RemoveNetworkEvents();
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                } //Ignore: Not registered
                // Dismissed only if it is still showing, then disposed and cleared so the finished
                // activity keeps no reference to it.
                if (AlertDialog != null)
                {
                    if (AlertDialog.IsShowing) AlertDialog.Dismiss();
                    AlertDialog.Dispose();
                    AlertDialog = null;
                }
                // Disposed only after the unregister attempt above, and set to null so a later
                // OnCreate on this instance would build a new receiver.
                if (networkStateReceiver != null)
                {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
            finally
            {
                // base.OnDestroy is in finally, after cleanup, so it is called even when cleanup
                // fails.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// When the flag passed in is true, the network handlers are detached and attached again,
        /// so exactly one copy of each remains, and the receiver is re-registered; preference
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

        #endregion

        #region ActionBar
        /// <summary>
        /// The action bar Home button closes this screen with Finish; any other item goes to the
        /// base class, and an exception returns false after the fail-safe dialog.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {
                    case Android.Resource.Id.Home:
                        Finish();
                        return true;

                    default:
                        return base.OnOptionsItemSelected(item);
                }
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
                return false;
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Maps the integer, cast to ESensorType, to a display label; any value outside the six
        /// listed cases throws ArgumentOutOfRangeException with the parameter name.
        /// </summary>
        static string GetHumanReadableSensorType(int sensorType)
        {
            switch ((ESensorType)sensorType)
            {
                case ESensorType.MagneticSensor:
                    return "Magnetic Sensor";
                case ESensorType.VibrationSensor:
                    return "Vibration Sensor";
                case ESensorType.PirSensor:
                    return "PIR Sensor";
                case ESensorType.SmokeDetector:
                    return "Smoke Detector";
                case ESensorType.SirenSensor:
                    return "Siren Sensor";
                case ESensorType.MotionSensor:
                    return "Motion Sensor";
                default:
                    throw new ArgumentOutOfRangeException("sensorType");
            }
        }

        /// <summary>
        /// Rebuilds every preference from PocketRemote, so it can be called again after a refresh
        /// or a timeout to throw away edits the gateway has not confirmed. It does not fill
        /// PasswordPref.Text; only the checkbox state comes from the password.
        /// </summary>
        private void InitPreferences()
        {
            //Initialize Basic Properties
            SerialNoPref.Summary = PocketRemote.UserSerialNo;
            // Serial number and version are shown as summaries on disabled preferences, so they
            // can be read but not edited.
            SerialNoPref.Enabled = false;

            NamePref.DialogTitle = "Set Pocket Remote Name";
            NamePref.DialogMessage = "Enter a new name for the Pocket Remote";
            // The text and the summary are both set, so the dialog opens with the current name and
            // the list row shows it.
            NamePref.Text = PocketRemote.Name;
            NamePref.Summary = NamePref.Text;

            VersionPref.Summary = string.Format("Ver. {0}", PocketRemote.Version);
            VersionPref.Enabled = false;
 
            // The checkbox is ticked exactly when the remote has a non-empty password; for
            // example, a null or "" password leaves it unticked.
            EnablePinPref.Checked = !string.IsNullOrEmpty(PocketRemote.Password);

            PasswordPref.DialogTitle = "Set Pin Number";
            PasswordPref.DialogMessage = "Enter a 4 digit number. The digit is 1,2,3,4, or 5. For example (1235)";
            // Removing the handler before adding it keeps a single subscription no matter how many
            // times InitPreferences runs.
            PasswordPref.EditText.TextChanged -= PasswordEditTextOnTextChanged;
            PasswordPref.EditText.TextChanged += PasswordEditTextOnTextChanged;
        }

        /// <summary>
        /// Always ends with the receiver registered exactly once: the unregister attempt may throw
        /// when it is not registered, the empty catch ignores that, and the registration in finally
        /// runs either way.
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
            } finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                // Listens for the connectivity-change broadcast action, the trigger for the
                // network availability events handled below.
                RegisterReceiver(networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }

        /// <summary>
        /// Removing before adding means calling this twice still leaves one subscription per event,
        /// since removing a handler that is not attached does nothing.
        /// </summary>
        public void ReRegisterEvents()
        {
            //Ensure there are no multiple registrations
            RemoveNetworkEvents();
            RemovePreferenceEvents();
            AddPreferenceEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Must list the same fifteen events as AddNetworkEvents; an event missing here would keep
        /// this activity subscribed to the shared client after it stops.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayData;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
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
        /// Subscribes to the shared client's event manager, which outlives this activity, so every
        /// subscription here needs its matching removal.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayData;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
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

        /// <summary>
        /// Null checks cover calls made when the preferences are not loaded, such as a stop after
        /// OnCreate failed before AddPreferencesFromResource.
        /// </summary>
        private void RemovePreferenceEvents()
        {
            if (NamePref != null)
                NamePref.PreferenceChange -= NameOnPreferenceChange;
            if (EnablePinPref != null)
                EnablePinPref.PreferenceChange -= EnablePinPrefOnPreferenceChange;
            if(PasswordPref != null)
                PasswordPref.PreferenceChange -= PasswordPrefOnPreferenceChange;
        }
        private void AddPreferenceEvents()
        {
            if (NamePref != null)
                NamePref.PreferenceChange += NameOnPreferenceChange;
            if (EnablePinPref != null)
                EnablePinPref.PreferenceChange += EnablePinPrefOnPreferenceChange;
            if (PasswordPref != null)
                PasswordPref.PreferenceChange += PasswordPrefOnPreferenceChange;
        }

        /// <summary>
        /// Filters the PIN field as the user types: it returns early when the sender is not an
        /// EditText or the text is empty, limits the field to four characters, and removes any
        /// character outside '1'–'5'.
        /// </summary>
        private void PasswordEditTextOnTextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            EditText editText = sender as EditText;
            if (editText == null) return;
            // Empty text needs no filtering, so for example clearing the field leaves it
            // unchanged.
            if (string.IsNullOrEmpty(textChangedEventArgs.Text.ToString())) return;
            // A length filter of 4 stops input beyond four characters, matching the length that
            // PasswordPrefOnPreferenceChange requires.
            InputFilterLengthFilter filterLength = new InputFilterLengthFilter(4);
            editText.SetFilters(new IInputFilter[] { filterLength });
            string text = textChangedEventArgs.Text.ToString();
            // Each character is checked against the digits 1 to 5; a failing character has every
            // occurrence removed from the original text. For example "126" becomes "12".
            foreach (char c in text)
            {
                string s = c.ToString(CultureInfo.InvariantCulture);
                if (!s.Contains("1") &&
                    !s.Contains("2") &&
                    !s.Contains("3") &&
                    !s.Contains("4") &&
                    !s.Contains("5"))
                {
                    editText.Text = text.Replace(c.ToString(CultureInfo.InvariantCulture), string.Empty);
                }
            }
            // Setting Text moves the cursor back to the start, so the selection is placed after
            // the last character.
            editText.SetSelection(editText.Text.Length);
        }

        /// <summary>
        /// Checks the new PIN and shows an error dialog on failure; only a valid PIN updates the
        /// summary and reaches the gateway.
        /// </summary>
        private void PasswordPrefOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            EditTextPreference editTextPreference = sender as EditTextPreference;
            // Returns early when the sender is not an EditTextPreference or when HasMultiClick
            // reports true for it.
            if (editTextPreference == null || AndroidModalHandler.HasMultiClick(editTextPreference)) return;

            string newValue = preferenceChangeEventArgs.NewValue.ToString();

            ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this,
                Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);

            //Validate the input
            if (newValue.Length != 4)
            {
                confirmationDialog.SetTitle("ERROR");
                confirmationDialog.SetMessage(
                    "Insufficient PIN Number. Please input 4 digits into the PIN number");
                confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                confirmationDialog.SetCancelable(false);
                confirmationDialog.Show();
                return;
            }
            // A PIN passes only with exactly four characters, each between '1' and '5'. For
            // example "1235" passes, "123" fails the length check, and "1236" fails here.
            if (newValue.Any(c => c < '1' || c > '5'))
            {
                confirmationDialog.SetTitle("ERROR");
                confirmationDialog.SetMessage(
                    "Unknown character in the PIN number. Please input in using either of the following digits: 1, 2, 3, 4, and 5");
                confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                confirmationDialog.SetCancelable(false);
                confirmationDialog.Show();
                return;
            }

            //Update the summary and save the value for immediate feedback
            editTextPreference.Summary = preferenceChangeEventArgs.NewValue.ToString();
            // The PIN is wrapped in plain quotes and sent as the "Password" property for this
            // serial number. Escaping is not needed because validation allows only digits.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetPocketRemotePropCommand(PocketRemote.SerialNo, "Password", string.Format("\"{0}\"", preferenceChangeEventArgs.NewValue)), true, 10000);
        }

        /// <summary>
        /// bool.Parse reads NewValue as "True" or "False". Ticking sends the current PIN,
        /// substituting "1234" when none is set; unticking sends an empty quoted string, which
        /// clears the password.
        /// </summary>
        private void EnablePinPrefOnPreferenceChange(object sender,
            Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            CheckBoxPreference checkBoxPreference = sender as CheckBoxPreference;
            if (checkBoxPreference == null || AndroidModalHandler.HasMultiClick(checkBoxPreference)) return;

            if (bool.Parse(preferenceChangeEventArgs.NewValue.ToString()))
            {
                if (string.IsNullOrEmpty(PasswordPref.Text))
                {
                    // The default is written into PasswordPref.Text as well, so the PIN dialog
                    // shows the value that was just sent.
                    PasswordPref.Text = "1234";
                }
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetPocketRemotePropCommand(PocketRemote.SerialNo, "Password", string.Format("\"{0}\"", PasswordPref.Text)), true, 10000);
            }
            else
            {
                // Produces the two-character value "" (an empty string in quotes), the same form
                // the check in InitPreferences treats as no password.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetPocketRemotePropCommand(PocketRemote.SerialNo, "Password", string.Format("\"{0}\"", "")), true, 10000);
            }
        }

        /// <summary>
        /// Updates the summary before the gateway replies and sends the new name as the "Name"
        /// property.
        /// </summary>
        private void NameOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            EditTextPreference editTextPreference = sender as EditTextPreference;
            if (editTextPreference == null || AndroidModalHandler.HasMultiClick(editTextPreference)) return;
            editTextPreference.Summary = preferenceChangeEventArgs.NewValue.ToString();
            // JsonConvert.ToString quotes and escapes the name, since unlike the PIN it can
            // contain any character. For example He said "hi" is sent as "He said \"hi\"".
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetPocketRemotePropCommand(PocketRemote.SerialNo, "Name", JsonConvert.ToString(preferenceChangeEventArgs.NewValue.ToString())), true, 10000);
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Shows a short toast and then calls InitPreferences, so the screen goes back to the last
        /// known PocketRemote values after an edit the gateway never answered.
        /// </summary>
        private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
                });
                InitPreferences();
            });
        }

        /// <summary>
        /// The progress dialog shown here is closed by the matching stop event; both calls are
        /// moved to the UI thread because client events can arrive on other threads.
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() => SDialogHandler.ShowLoadingCommandProgressDialog(this));
        }

        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        /// <summary>
        /// Shows the client's log message in an alert titled "LOGTOAST".
        /// </summary>
        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            RunOnUiThread(() => SDialogHandler.ShowAlertDialog(this, "LOGTOAST", args.Message));
        }

        /// <summary>
        /// Replaces PocketRemote with the entry in the received list that has the same SerialNo.
        /// When no entry matches, the old object is kept, and the screen is redrawn either way.
        /// </summary>
        private void ClientOnDisplayData(object sender, DisplayDataHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (args.Data.PocketRemoteList.Exists(remote => remote.SerialNo == PocketRemote.SerialNo))
                {
                    PocketRemote = args.Data.PocketRemoteList.Find(remote => remote.SerialNo == PocketRemote.SerialNo);
                }
                InitPreferences();
            });
        }

        /// <summary>
        /// Routes each gateway reply by its command name on the UI thread. Command names not listed
        /// in the switch are ignored.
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
                    case "SetPocketRemoteProp":
                        ClientOnPocketRemoteProperties(args.Reply, args.Status, args.Message);
                        break;
                    case "UpdatePR":
                        ClientOnUpdatePocketRemote(args.Reply, args.Status, args.Message);
                    break;
                    case "MaxOutQueueReachedException":
                    ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                    break;
                }
            });
        }

        /// <summary>
        /// Shows the message only when there was a reply whose status is explicitly false. With no
        /// reply it shows a fixed text, and with a true or null status the dialog has a title and
        /// an OK button but no message.
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);
            confirmationDialog.SetTitle("ERROR FROM GATEWAY");
            if (reply)
            {
                if (status.HasValue && !status.Value)
                {
                    confirmationDialog.SetMessage(message);
                }
            }
            else
            {
                confirmationDialog.SetMessage("Could not getting a reply from Gateway");
            }
            confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            confirmationDialog.SetCancelable(false);
            confirmationDialog.Show();
        }

        /// <summary>
        /// Same decision as ClientOnErrorStatus, used when the client reports its outgoing queue as
        /// full, but titled "ERROR".
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this,
                Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);
            confirmationDialog.SetTitle("ERROR");
            if (reply)
            {
                if (status.HasValue && !status.Value)
                {
                    confirmationDialog.SetMessage(message);
                }
            }
            else
            {
                confirmationDialog.SetMessage("Could not getting a reply from Gateway");
            }
            confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            confirmationDialog.SetCancelable(false);
            confirmationDialog.Show();
        }

        /// <summary>
        /// Shows the final result of an update. It first dismisses and releases a dialog still
        /// showing in AlertDialog, typically the waiting dialog from
        /// ClientOnPocketRemoteProperties, so that one replaces the other.
        /// </summary>
        private void ClientOnUpdatePocketRemote(bool reply, bool? status, string message)
        {
            if (AlertDialog != null && AlertDialog.IsShowing)
            {
                AlertDialog.Dismiss();
                AlertDialog.Dispose();
                AlertDialog = null;
            }
            ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this,
                Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);
            if (reply)
            {
                // A reply with a null status counts as success, just like a true status; only an
                // explicit false shows the gateway's message as an error.
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        confirmationDialog.SetTitle("ERROR");
                        confirmationDialog.SetMessage(message);
                        confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    else
                    {
                        confirmationDialog.SetTitle("SUCCESS");
                        confirmationDialog.SetMessage("Pocket Remote successfully updated.");
                        confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                }
                else
                {
                    confirmationDialog.SetTitle("SUCCESS");
                    confirmationDialog.SetMessage("Pocket Remote successfully updated.");
                    confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                }
            }
            else
            {
                confirmationDialog.SetTitle("ERROR");
                confirmationDialog.SetMessage("Could not getting a reply from Gateway");
                confirmationDialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            }
            confirmationDialog.SetCancelable(false);
            AlertDialog = confirmationDialog.Create();
            AlertDialog.Show();
        }

        /// <summary>
        /// Handles the reply to a property change. On failure or no reply it shows an error and
        /// returns; on success it shows a waiting dialog asking the user to press the program
        /// button.
        /// </summary>
        private void ClientOnPocketRemoteProperties(bool reply, bool? status, string message)
        {
            ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);
            if (reply)
            {
                // Only an explicit false status is a failure; a true or null status falls through
                // to the waiting dialog below.
                if (status.HasValue && !status.Value)
                {
                    confirmationDialog.SetTitle("ERROR");
                    confirmationDialog.SetMessage(message);
                    confirmationDialog.SetPositiveButton("OK", (o, eventArgs) =>
                    {
                        // Pressing OK asks for the device list again, so DisplayData restores the
                        // values the gateway actually holds.
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
                    });
                    confirmationDialog.SetCancelable(false);
                    AlertDialog = confirmationDialog.Create();
                    AlertDialog.Show();
                    return;
                }
            }
            else
            {
                confirmationDialog.SetTitle("ERROR");
                confirmationDialog.SetMessage("Could not getting a reply from Gateway");
                confirmationDialog.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
                });
                confirmationDialog.SetCancelable(false);
                AlertDialog = confirmationDialog.Create();
                AlertDialog.Show();
                return;
            }
            // Builds a custom title row: the text on the left and an indeterminate spinner on the
            // right, showing that the app is waiting for the remote.
            LinearLayout layoutTitle = new LinearLayout(this) { Orientation = Orientation.Horizontal };
            layoutTitle.SetGravity(GravityFlags.CenterVertical);
            layoutTitle.SetPadding(10, 0, 10, 0);
            TextView textViewTitle = new TextView(this)
            {
                Text = "UPDATE POCKET REMOTE",
                Gravity = GravityFlags.CenterVertical,
                TextSize = 20f,
            };
            textViewTitle.SetTextColor(Color.Rgb(64, 191, 255));
            ProgressBar progressBar = new ProgressBar(this) { Indeterminate = true };
            // The values -2 are WRAP_CONTENT and the weight of 1 lets the title take the spare
            // width, which pushes the spinner to the right edge.
            layoutTitle.AddView(textViewTitle, new LinearLayout.LayoutParams(-2, -2, 1f));
            layoutTitle.AddView(progressBar);

            confirmationDialog.SetCustomTitle(layoutTitle);
            confirmationDialog.SetMessage("To start updating your Pocket Remote, please press the program button until it beeps.");
            confirmationDialog.SetCancelable(false);
            confirmationDialog.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);

            // Stored in AlertDialog so the later UpdatePR reply can dismiss it; Cancel only closes
            // the dialog.
            AlertDialog = confirmationDialog.Create();
            AlertDialog.Show();
        }

        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() => { });
        }

        /// <summary>
        /// Each connection stage adds a dot to the shared dialog text. For example "Connecting to
        /// server ." becomes "Connecting to server .." after server info and "Connecting to server
        /// ..." after gateway info.
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        /// <summary>
        /// Gateway info is the step that leads to login; the login command needs the seed that the
        /// gateway info supplies.
        /// </summary>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText += ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                //gateway.login
                String userName = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                String userCredentials = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                // Sends the login using the current profile's user name and password together with
                // the gateway seed, with false as the second argument.
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, userName, userCredentials), false);
            });
        }

        /// <summary>
        /// A failed connection closes all three kinds of client dialog so none is left spinning.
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
        /// Closes the connect dialog, shows a toast unless the application is flagged as having
        /// been in the background, and then asks for the device list again.
        /// </summary>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();
                try
                {
                    // If showing the toast throws, the catch writes the same "Connected to" text
                    // to the log instead, so the login handling still continues.
                    if (!((SApplication)Application).WasInBackground)
                    {
                        using (
                        Toast toast = Toast.MakeText(this, string.Format("Connected to {0}",
                            CalvonexGlobalComponents.Client.IsUsingCloudServer
                                ? "Calvonex Server"
                                : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ToastLength.Short))
                        {
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this, string.Format("Connected to {0}",
                            CalvonexGlobalComponents.Client.IsUsingCloudServer
                                ? "Calvonex Server"
                                : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), ELogType.STUB);
                }
                // After a reconnect the flag is cleared, and the command that was pending at the
                // disconnect is sent again when one is recorded, before the device list request;
                // both branches end by asking for the devices.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;
                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand, false);
                    }
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false);
                }
                else
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false);
                }
            });
        }

        /// <summary>
        /// Shows the login error without a cancel option. OK stops the connection if it is open,
        /// closes all activities of this task with FinishAffinity, and starts SStartActivity.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();
                ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder confirmationDialog = new AlertDialog.Builder(contextThemeWrapper);
                confirmationDialog.SetTitle("ERROR");
                confirmationDialog.SetMessage(args.Message);
                confirmationDialog.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected()) CalvonexGlobalComponents.Client.StopConnect();
                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                confirmationDialog.SetCancelable(false);
                confirmationDialog.Show();
            });
        }

        /// <summary>
        /// Decides whether to restart the connection when a network appears.
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // Wifi with a local connection, or cellular with a cloud connection, always forces
                // a restart flagged as a reconnect, so the next login resends the pending command.
                if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wifi
                     && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Local)
                    || (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Cellular
                        && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Cloud))
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                }
                else
                {
                    // An open connection that is already logged in is left alone. An open
                    // connection without a successful login is restarted as a reconnect.
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.SUCCESSFUL) return;
                        CalvonexGlobalComponents.Client.StopConnect();
                        CalvonexGlobalComponents.Client.IsReconnecting = true;
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                    else if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                    {
                        // With no connection and some active network, the connection starts
                        // normally; IsReconnecting is not set, so login only asks for the device
                        // list.
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                }
            });
        }

        /// <summary>
        /// Losing the network closes every client dialog and stops the connection;
        /// ClientOnNetworkAvailable starts it again.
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
        /// Sets the shared connect text that the server and gateway info handlers later extend with
        /// dots, and shows it in the connect dialog.
        /// </summary>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // A host containing this name is shown as "server"; any other host is shown by its
                // own name or address.
                if (args.HostNameOrAddress.Contains("cloud-gateway.example"))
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
        #endregion
    }
}
