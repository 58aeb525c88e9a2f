/*
 * Launcher screen that shows the app version, checks whether any saved gateway profiles exist, and
 * offers buttons to the login and broadcast screens. OnCreate builds the layout, creates the
 * connectivity receiver and runs the profile check. OnStart, and a return from background,
 * register the receiver and attach button and network handlers. OnStop and OnDestroy detach them
 * again. A single CurrentDialog is shared by the profile prompt and the no-connection notice, and
 * each path dismisses the open one before showing its own, so at most one is visible.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Portrait is fixed, and orientation changes are declared as handled, so rotation does not
    /// recreate the activity or rerun the profile check.
    /// </summary>
    [Activity(Label = "SStartActivity", MainLauncher = true, ConfigurationChanges = ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SStartActivity : SActivity, IWidgetEvents, INetworkEvents
    {
        /*
         * Views
         */
        private Button StartLoginButton { get { return FindViewById<Button>(Resource.Id.startLoginButton); } }
        /// <summary>
        /// These properties call FindViewById on every access, so they return usable views only
        /// after SetContentView has run in OnCreate.
        /// </summary>
        private Button StartSearchGatewayButton { get { return FindViewById<Button>(Resource.Id.startSearchGatewayButton); } }
        private TextView VersionNumTextView { get { return FindViewById<TextView>(Resource.Id.activity_start_versionNumber); } }

        /// <summary>
        /// Created once per activity instance in OnCreate, registered in OnStart, unregistered in
        /// OnStop, and disposed and cleared in OnDestroy.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        /*
         * Dialogs for notice
         */
        private Android.App.AlertDialog CurrentDialog { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                // The theme and the NoTitle feature are applied before SetContentView, because
                // Android rejects window features requested after content is set.
                SetTheme(Android.Resource.Style.ThemeHoloLightNoActionBar);
                RequestWindowFeature(WindowFeatures.NoTitle);
                SetContentView(Resource.Layout.SStartLayout);

                // Reads the installed package's version name, so a VersionName of "1.2" shows as
                // "V 1.2".
                VersionNumTextView.Text = String.Format("V {0}", PackageManager.GetPackageInfo(this.PackageName, PackageInfoFlags.MetaData).VersionName);

                // On a fresh instance the field is null and a receiver is built on the application
                // context. Otherwise the static Initialize is called with this activity instead of
                // creating a second receiver.
                if (networkStateReceiver == null)
                {
                    networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
                }

                else
                {
                    NetworkStateReceiver.Initialize(this);
                }

                // Runs once per creation. Because OnStart follows, a missing-network notice shown
                // there dismisses any profile prompt opened here.
                CheckProfileLists();
            }
            catch (Exception e) // Open a fail safe activity if there are unexpected crash.
            {
                // Any exception during setup is handed to the fail-safe dialog instead of crashing
                // the launcher.
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();

            try
            {
                // The receiver and handlers are attached before the connectivity check, so a
                // change that arrives right after the check still reaches the handlers.
                ReRegisterReceiver();
                ReRegisterEvents();

                // With no active network, a notice is shown that has no buttons and cannot be
                // cancelled. Only a later network event, or destruction of the activity, dismisses
                // it.
                if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.None)
                {
                    if (CurrentDialog != null && CurrentDialog.IsShowing)
                    {
                        CurrentDialog.Dismiss();
                    }

                    Android.Views.ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(contextThemeWrapper);
                    builder.SetTitle("NOTICE");
                    builder.SetMessage("Please connect Wifi or turn on Data connection.");
                    builder.SetCancelable(false);

                    CurrentDialog = builder.Create();
                    CurrentDialog.Show();
                }
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnStop()
        {
            base.OnStop();

            try
            {
                // Detaching on stop keeps network and click events from reaching a screen that is
                // no longer visible.
                RemoveWidgetEvents();
                RemoveNetworkEvents();

                // UnregisterReceiver throws when the receiver is not registered, for example after
                // an earlier unregister, so that failure is swallowed here.
                try
                {
                    this.UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {

                }
            }
            catch(Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                // The detach steps from OnStop are repeated so that destruction without a prior
                // stop still leaves nothing attached.
                RemoveWidgetEvents();
                RemoveNetworkEvents();

                try
                {
                    this.UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {

                }

                if (CurrentDialog != null)
                {
                    if (CurrentDialog.IsShowing)
                    {
                        CurrentDialog.Dismiss();
                    }

                    // The dialog is dismissed before it is disposed, and the field is cleared so
                    // later code sees null instead of a disposed object.
                    CurrentDialog.Dispose();
                    CurrentDialog = null;
                }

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
                // Running the base call in finally guarantees it happens even when cleanup throws.
                base.OnDestroy();
            }
        }

        /// <summary>
        /// the method that detect if the app is on the background
        /// </summary>
        /// <param name="wasInBackground">true when the app is on the background</param>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);

            if (wasInBackground)
            {
                // Handlers are removed before being added, so coming back from the background
                // never attaches them twice. The receiver is then registered again.
                RemoveNetworkEvents();
                AddNetworkEvents();
                ReRegisterReceiver();
            }
        }

        /// <summary>
        /// Loads the profileList in the filereader and check if it has enough profiles.
        /// </summary>
        private void CheckProfileLists()
        {
            // Load the file if no profiles exist.
            AndroidFileWriter.SetFilepath("profileList", "json");
            // The file path is set immediately before the load. A null result and an empty list
            // both lead to the prompt.
            List<CalvonexProfileClient> result = FileWriter.LoadFile<List<CalvonexProfileClient>>();

            if (result != null && result.Count > 0)
            {
                return; // Proceed with the other actions.
            }
            else
            {
                if (CurrentDialog != null && CurrentDialog.IsShowing)
                {
                    CurrentDialog.Dismiss();
                }

                Android.Views.ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(contextThemeWrapper);
                builder.SetTitle("NOTICE");
                builder.SetMessage("It seems that you do not have any saved Gateway profiles in this network. Would you like to add one?");
                // OK opens the broadcast screen to add a profile. Cancel passes a null handler, so
                // the dialog simply closes.
                builder.SetPositiveButton("OK", (sender, args) =>
                {
                    // Start the broadcast activity.
                    Intent i = new Intent(this, typeof(SBroadcastActivity));
                    this.StartActivity(i);
                });
                builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
                // Not cancelable, so the user must choose one of the two buttons.
                builder.SetCancelable(false);

                CurrentDialog = builder.Create();
                CurrentDialog.Show();
            }
        }

        /*
         * REGARDING THE RECEIVER 
         * This has to be in it's own method since data connectivity requires us to 
         * use the method in SActivity that detects AppForeground
         */
        public void ReRegisterReceiver()
        {
            try
            {
                try
                {
                    // Unregistering first means repeated calls from OnStart and
                    // OnApplicationBackgrounded leave a single registration. If the receiver was
                    // not registered, the error is absorbed.
                    this.UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch (Exception)
                {
                    // Absorb fail exception
                }
            }

            finally
            {
                // Registration sits in finally, so it runs whether or not the unregister
                // succeeded.
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
                var filter = new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE");
                this.RegisterReceiver(networkStateReceiver, filter);
            }
        }

        public void ReRegisterEvents()
        {
            // Every handler is removed before any is added. This keeps each handler attached
            // exactly once, however many times the method runs.
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        public void RemoveWidgetEvents()
        {
            StartLoginButton.Click -= StartLoginButtonOnClick;
            StartSearchGatewayButton.Click -= StartSearchGatewayButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            StartLoginButton.Click += StartLoginButtonOnClick;
            StartSearchGatewayButton.Click += StartSearchGatewayButtonOnClick;
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
        }

        private void StartSearchGatewayButtonOnClick(object sender, EventArgs eventArgs)
        {
            Button button = sender as Button;
            // A non-button sender, or a tap that HasMultiClick flags, returns early, so a burst of
            // taps opens only one broadcast screen.
            if (button == null || AndroidModalHandler.HasMultiClick(button)) return;

            Intent i = new Intent(this, typeof(SBroadcastActivity));
            this.StartActivity(i);
        }

        private void StartLoginButtonOnClick(object sender, EventArgs eventArgs)
        {
            Button button = sender as Button;
            // The same guard as the search button, so repeated taps do not stack login screens.
            if (button == null || AndroidModalHandler.HasMultiClick(button)) return;

            Intent i = new Intent(this, typeof(SLoginActivity));
            this.StartActivity(i);
        }


        /*
         * NetworkAvailable() and NetworkUnavailable() pertains to Data connectivity
         */
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            // Dialogs must be touched on the UI thread, so the whole body is posted there. A
            // finishing activity is skipped to avoid showing a dialog on a closing window.
            this.RunOnUiThread(() =>
            {
                if (this.IsFinishing)
                {
                    return;
                }

                if (CurrentDialog != null && CurrentDialog.IsShowing)
                {
                    CurrentDialog.Dismiss();
                }

                // The outcome depends on args.Connected, not on which event fired. Connected=true
                // only clears the notice, while false replaces it with a fresh no-connection
                // notice.
                if (args.Connected)
                {
                    return;
                }

                try
                {
                    Android.Views.ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(contextThemeWrapper);
                    builder.SetTitle("NOTICE");
                    builder.SetMessage("Please connect Wifi or turn on Data connection.");
                    builder.SetCancelable(false);

                    CurrentDialog = builder.Create();
                    CurrentDialog.Show();
                }
                catch (Exception)
                {
                    // Absorb this
                    if (CurrentDialog != null && CurrentDialog.IsShowing)
                    {
                        // If building or showing the notice fails, any dialog left showing is
                        // closed and the error is dropped.
                        CurrentDialog.Dismiss();
                    }
                }
            });
        }

        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            // Same flow as ClientOnNetworkUnavailable. A NetworkAvailable event carrying
            // Connected=false still shows the no-connection notice.
            this.RunOnUiThread(() =>
            {
                if (this.IsFinishing)
                {
                    return;
                }

                Console.WriteLine("••••• SStartActivity::ClientOnNetworkAvailable() •••••");

                if (CurrentDialog != null && CurrentDialog.IsShowing)
                {
                    CurrentDialog.Dismiss();
                }

                // A connected state leaves no dialog open, since the previous one was dismissed
                // just above.
                if (args.Connected)
                {
                    return;
                }

                try
                {
                    Android.Views.ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                    Android.App.AlertDialog.Builder builder = new AlertDialog.Builder(contextThemeWrapper);
                    builder.SetTitle("NOTICE");
                    builder.SetMessage("Please connect Wifi or turn on Data connection.");
                    builder.SetCancelable(false);

                    CurrentDialog = builder.Create();
                    CurrentDialog.Show();
                }
                catch (Exception)
                {
                    // Absorb this
                    if (CurrentDialog != null && CurrentDialog.IsShowing)
                    {
                        // Failures while showing the notice are absorbed, and any dialog left
                        // showing is dismissed.
                        CurrentDialog.Dismiss();
                    }
                }
            });
        }
    }
}
