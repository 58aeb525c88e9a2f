/*
 * Runs the portrait home screen of a gateway client app: a navigation drawer that swaps three
 * fragments into a content frame, plus an action bar menu, an offline banner and a connection-type
 * indicator. Every view is reached through a FindViewById property, so nothing works before
 * SetContentView in OnCreate. On each start the activity re-registers a connectivity broadcast
 * receiver, re-attaches widget handlers and eighteen shared client event handlers, then requests
 * system info and the device list. OnStop and OnDestroy detach them again. Client events may
 * arrive off the UI thread, so each handler marshals its work through RunOnUiThread. The handlers
 * share the global client, the CurrentDialog field, the setup-mode flag and the pending-delete
 * state on the command factory.
 */
namespace BraleFen
{
    #region

    using System;
    using System.Collections.Generic;

    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Runtime;
    using Android.Support.V4.App;
    using Android.Support.V4.Widget;
    using Android.Views;
    using Android.Widget;

    using Newict.Xamarin.Android.v17.Widget;

    using FenbeTra;

    using Object = Java.Lang.Object;

    #endregion

    /// <summary>
    ///     The app's home page
    /// </summary>
    [Activity(Label = "", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SHomeActivity : SActivity, INetworkEvents, IWidgetEvents, IEvents
    {
        #region Fields

        /// <summary>
        ///     The network state receiver
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        /// <summary>
        /// The is debugging
        /// </summary>
        private bool IsDebugging;

        /// <summary>
        /// The is gateway in setup mode
        /// </summary>
        private bool isGatewayInSetupMode;


        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the main menu
        /// </summary>
        private IMenu MainMenu { get; set; }

        /// <summary>
        ///     Gets or sets the drawer toggle
        /// </summary>
        private ActionBarDrawerToggle DrawerToggle { get; set; }

        /// <summary>
        ///     Gets the drawer layout
        /// </summary>
        private DrawerLayout DrawerLayout
        {
            get
            {
                // Each access runs a fresh lookup against the inflated HomeLayout rather than
                // caching, so this and every sibling view property only return a view after
                // SetContentView has run in OnCreate.
                return FindViewById<DrawerLayout>(Resource.Id.DrawerLayout);
            }
        }

        /// <summary>
        ///     Gets the drawer list view
        /// </summary>
        private ListView DrawerListView
        {
            get
            {
                // Holds the three navigation entries; SetNavigationDrawer sets its adapter, and
                // its ItemClick handler forwards the tapped position to SelectMenuItem.
                return FindViewById<ListView>(Resource.Id.DrawerListView);
            }
        }

        /// <summary>
        ///     Gets the drawer title text view
        /// </summary>
        private TextView DrawerTitleTextView
        {
            get
            {
                return FindViewById<TextView>(Resource.Id.TitleTextView);
            }
        }

        /// <summary>
        ///     Gets the drawer sub-title text view
        /// </summary>
        private TextView DrawerSubTitleTextView
        {
            get
            {
                // Receives the "<user name>'s Gateway" line written once in OnCreate.
                return FindViewById<TextView>(Resource.Id.SubTitleTextView);
            }
        }

        /// <summary>
        ///     Gets the drawer icon image view
        /// </summary>
        private ImageView DrawerIconImageView
        {
            get
            {
                return FindViewById<ImageView>(Resource.Id.IconImageView);
            }
        }

        /// <summary>
        /// Gets the left drawer.
        /// </summary>
        /// <value> The left drawer. </value>
        private RelativeLayout LeftDrawer
        {
            get
            {
                // The drawer panel itself; the menu, back-key, Menu-key and home-button logic all
                // test, open or close this exact view on DrawerLayout.
                return FindViewById<RelativeLayout>(Resource.Id.LeftDrawer);
            }
        }

        /// <summary>
        ///     Gets the exit item view
        /// </summary>
        private RelativeLayout ExitItemView
        {
            get
            {
                // Tapping this row is throttled in ExitItemViewOnClick and then opens the exit
                // confirmation.
                return FindViewById<RelativeLayout>(Resource.Id.ExitItemView);
            }
        }

        /// <summary>
        ///     Gets the logout item view
        /// </summary>
        private RelativeLayout LogoutItemView
        {
            get
            {
                // Tapping this row is throttled in LogoutItemViewOnClick and then opens the
                // sign-out confirmation.
                return FindViewById<RelativeLayout>(Resource.Id.LogoutItemView);
            }
        }

        /// <summary>
        ///     Gets the offline layout
        /// </summary>
        private LinearLayout OfflineLayout
        {
            get
            {
                // The offline banner: shown by OnStart when the client is not connected or the
                // network is not active, and by the connection-failed and network-unavailable
                // handlers; hidden on connection success or after a logged-in client sees the
                // network return.
                return FindViewById<LinearLayout>(Resource.Id.OfflineLayout);
            }
        }

        /// <summary>
        /// Gets the gateway time text view.
        /// </summary>
        /// <value> The gateway time text view. </value>
        private TextView GatewayTimeTextView
        {
            get
            {
                // Filled by ClientOnUpdateSystemInfo with the gateway's short-format time, and
                // cleared when the gateway reports no time.
                return FindViewById<TextView>(Resource.Id.GatewayTimeText);
            }
        }

        /// <summary>
        /// Gets the network debugger layout.
        /// </summary>
        /// <value> The network debugger layout. </value>
        private LinearLayout NetworkDebuggerLayout
        {
            get
            {
                // OnCreate sets this layout Invisible, which keeps its space in the layout, unlike
                // Gone.
                return FindViewById<LinearLayout>(Resource.Id.NetworkDebuggerLayout);
            }
        }

        /// <summary>
        /// Gets the receive command name.
        /// </summary>
        /// <value> The receive command name. </value>
        private TextView ReceiveCommandName
        {
            get
            {
                // This view and the three after it are the received and sent command name and time
                // fields that sit in the debugger layout.
                return FindViewById<TextView>(Resource.Id.RCName);
            }
        }

        /// <summary>
        /// Gets the receive command time.
        /// </summary>
        /// <value> The receive command time. </value>
        private TextView ReceiveCommandTime
        {
            get
            {
                return FindViewById<TextView>(Resource.Id.RCTime);
            }
        }

        /// <summary>
        /// Gets the sending command name.
        /// </summary>
        /// <value> The sending command name. </value>
        private TextView SendingCommandName
        {
            get
            {
                return FindViewById<TextView>(Resource.Id.SCName);
            }
        }

        /// <summary>
        /// Gets the sending command time.
        /// </summary>
        /// <value> The sending command time. </value>
        private TextView SendingCommandTime
        {
            get
            {
                return FindViewById<TextView>(Resource.Id.SCTime);
            }
        }

        /// <summary>
        /// Gets the connection type layout.
        /// </summary>
        /// <value> The connection type layout. </value>
        private LinearLayout ConnectionTypeLayout
        {
            get
            {
                // DisplayConnectionStatus sets this layout to Gone for NOT_CONNECTED and to
                // Visible for the other three connection types.
                return FindViewById<LinearLayout>(Resource.Id.ConnectionStatusLayout);
            }
        }

        /// <summary>
        /// Gets the connection type image view.
        /// </summary>
        /// <value> The connection type image view. </value>
        private ImageView ConnectionTypeImageView
        {
            get
            {
                return FindViewById<ImageView>(Resource.Id.ConnectionTypeIcon);
            }
        }

        /// <summary>
        /// Gets the connection type text view.
        /// </summary>
        /// <value> The connection type text view. </value>
        private TextView ConnectionTypeTextView
        {
            get
            {
                return FindViewById<TextView>(Resource.Id.ConnectionTypeText);
            }
        }

        /// <summary>
        /// The current dialog
        /// </summary>
        private AlertDialog CurrentDialog { get; set; }

        #endregion

        #region SActivity Members

        /// <summary>
        /// </summary>
        /// <param name="savedInstanceState">
        /// </param>
        protected override void OnCreate(Bundle savedInstanceState)
        {

            // Lifecycle trace to the console; every lifecycle override in this class writes a
            // similar line.
            Console.WriteLine("SHomeActivity:OnCreate() has called");
            
            // The base call runs first so the activity is initialised before the theme, layout and
            // drawer are set up inside the try block.
            base.OnCreate(savedInstanceState);
            try
            {
                // A new receiver built on the application context is created the first time; if
                // the field is already set, the static Initialize is called with this activity
                // instead of building another one.
                if (this.networkStateReceiver == null)
                {
                    this.networkStateReceiver = new NetworkStateReceiver(this.ApplicationContext);
                }
                else
                {
                    NetworkStateReceiver.Initialize(this);
                }

                // The theme is applied before SetContentView, because Android only styles views
                // inflated after SetTheme.
                this.SetTheme(Resource.Style.CustomStyleDialog);

                // Inflates HomeLayout; all view properties, SetNavigationDrawer and the lines
                // below depend on this having happened.
                this.SetContentView(Resource.Layout.HomeLayout);

                // setup navigation drawer
                this.SetNavigationDrawer(savedInstanceState);

                this.NetworkDebuggerLayout.Visibility = ViewStates.Invisible;
                // Takes the user name from the current profile, so a user named "user1" gets the
                // sub-title "user1's Gateway"; a missing profile throws and lands in the fail-safe
                // catch.
                this.DrawerSubTitleTextView.Text = string.Format("{0}'s Gateway", CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName);

                // OnCreateOptionsMenu reads this flag to decide whether to add the "Refresh
                // Gateway" item with id 1.
                this.IsDebugging = true;
                // The setup-mode flag starts false and only ClientOnEnterSetupMode changes it
                // afterwards; ClientOnEiDevDetected reads it to skip the pending delete.
                this.isGatewayInSetupMode = false;
            }
            catch (Exception ex)
            {
                // Any failure during creation goes to the fail-safe dialog instead of escaping the
                // lifecycle call.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="savedInstanceState">
        /// </param>
        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            Console.WriteLine("SHomeActivity:OnPostCreate() has called");
            
            // The toggle is synced here, after state restoration, so the drawer indicator matches
            // whether the drawer came back open or closed.
            base.OnPostCreate(savedInstanceState);
            // DrawerToggle is only assigned in SetNavigationDrawer; if OnCreate failed before that
            // point, the null access here is caught below.
            try
            {
                // Sync the toggle state after onRestoreInstanceState has occurred.
                this.DrawerToggle.SyncState();
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// </summary>
        protected override void OnStart()
        {
            Console.WriteLine("SHomeActivity:OnStart() has called");
            
            base.OnStart();
            try
            {
                // OnStop unregisters the receiver, so each start registers it again;
                // ReRegisterReceiver also tolerates it still being registered.
                this.ReRegisterReceiver();
                // Detaches and then re-attaches widget and client handlers, so a start after a
                // stop never leaves duplicate subscriptions.
                this.ReRegisterEvents();
                // Each time the screen becomes visible it asks for fresh system info and the
                // device list.
                this.RequestDeviceInfoFromServer();


                // The banner is hidden only when the client is connected and the active network
                // state is NETWORK_ACTIVE; any other combination shows it.
                if (CalvonexGlobalComponents.Client.IsConnected()
                    && CalvonexGlobalComponents.Client.ActiveNetworkState == ENetworkState.NETWORK_ACTIVE)
                {
                    this.OfflineLayout.Visibility = ViewStates.Gone;
                }
                else
                {
                    this.OfflineLayout.Visibility = ViewStates.Visible;
                }
                // An enum value outside the four handled cases throws here, and the catch below
                // turns it into the fail-safe dialog.
                this.DisplayConnectionStatus(CalvonexGlobalComponents.Client.ConnectionType);
                
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// </summary>
        protected override void OnPause()
        {
            Console.WriteLine("SHomeActivity:OnPause() has called");
            
            base.OnPause();
        }

        /// <summary>
        /// </summary>
        protected override void OnResume()
        {
            Console.WriteLine("SHomeActivity:OnResume() has called");
            
            base.OnResume();
        }

        /// <summary>
        /// </summary>
        protected override void OnStop()
        {
            Console.WriteLine("SHomeActivity:OnStop() has called");
            
            // Client and widget handlers are detached after the base call, so a stopped activity
            // no longer reacts to shared client events.
            base.OnStop();
            try
            {
                RemoveNetworkEvents();
                RemoveWidgetEvents();
                try
                {
                    // UnregisterReceiver throws when the receiver is not currently registered, so
                    // the empty catch keeps that case from reaching the fail-safe dialog.
                    this.UnregisterReceiver(this.networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                // Detaching again is harmless: removing a delegate that is not attached to a C#
                // event does nothing.
                RemoveWidgetEvents();
                RemoveNetworkEvents();
                try
                {
                    this.UnregisterReceiver(this.networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }

                Console.WriteLine("SHomeActivity:OnDestroy() has called");

                // The menu reference stored by OnCreateOptionsMenu is released and cleared so it
                // is not disposed twice.
                if (this.MainMenu != null)
                {
                    this.MainMenu.Dispose();
                    this.MainMenu = null;
                }

                // A dialog that is still on screen is dismissed before disposal; a hidden one is
                // only disposed.
                if (this.CurrentDialog != null)
                {
                    if (this.CurrentDialog.IsShowing)
                    {
                        this.CurrentDialog.Dismiss();
                    }

                    this.CurrentDialog.Dispose();
                    this.CurrentDialog = null;
                }

                // The receiver is disposed only after the unregister attempt above, and the field
                // is cleared so a later check sees no receiver.
                if (this.networkStateReceiver != null)
                {
                    this.networkStateReceiver.Dispose();
                    this.networkStateReceiver = null;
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
        /// When the flag is true, network handlers are detached then attached again and the
        /// receiver is re-registered; widget handlers are left as they are.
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
        /// </summary>
        /// <param name="newConfig">
        /// </param>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            try
            {
                // The base call is inside the try, so a failure there also lands in the fail-safe
                // dialog.
                base.OnConfigurationChanged(newConfig);

                // Pass any configuration change to the drawer toggls
                this.DrawerToggle.OnConfigurationChanged(newConfig);

            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        // Hook up the menu items

        /// <summary>
        /// </summary>
        /// <param name="menu">
        /// </param>
        /// <returns>
        /// </returns>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            try
            {
                // Show menu icons
                ISubMenu debugMenu;
                // Item ids here must match the cases in OnOptionsItemSelected: 1 is Refresh
                // Gateway (added only while IsDebugging), 2 is Add Devices, 3 is Refresh Device
                // List.
                if (this.IsDebugging)
                {
                    debugMenu = menu.AddSubMenu(0, 1, 1, "Refresh Gateway");
                    debugMenu.Item.SetIcon(Android.Resource.Drawable.IcMenuUpload);
                    // ShowAsAction.Always places the item in the action bar instead of the
                    // overflow menu.
                    debugMenu.Item.SetShowAsAction(ShowAsAction.Always);
                }

                ISubMenu addMenu = menu.AddSubMenu(0, 2, 2, "Add Devices");
                addMenu.Item.SetIcon(Resource.Drawable.Add);
                addMenu.Item.SetShowAsAction(ShowAsAction.Always);

                ISubMenu refreshMenu = menu.AddSubMenu(0, 3, 3, "Refresh Device List");
                refreshMenu.Item.SetIcon(Resource.Drawable.Refresh);
                refreshMenu.Item.SetShowAsAction(ShowAsAction.Always);

                // Kept so OnDestroy can dispose and clear it.
                this.MainMenu = menu;

                return base.OnCreateOptionsMenu(menu);
            }
            catch (Exception ex)
            {
                // Returning false after a failure means Android does not display the menu.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        // Hook up the menu items
        /// <summary>
        /// </summary>
        /// <param name="menu">
        /// </param>
        /// <returns>
        /// </returns>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            try
            {
                // While the drawer is open, every action item is hidden; when it is closed, all
                // are visible again. With three items and an open drawer, each of the three is set
                // invisible.
                bool drawerOpen = this.DrawerLayout.IsDrawerOpen(this.LeftDrawer);
                for (int i = 0; i < menu.Size(); i++)
                {
                    menu.GetItem(i).SetVisible(!drawerOpen);
                }

                return base.OnPrepareOptionsMenu(menu);
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Dispatches on ItemId: 1 confirms and sends the gateway update command, 2 and 3 go
        /// through throttled helpers, Home toggles the drawer, and 0, 4 and 5 are consumed with no
        /// action.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {

                    case 0:

                        return true;
                    case 1:

                        // The Holo light dialog theme is applied through a ContextThemeWrapper,
                        // the same pattern every dialog in this class uses.
                        var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                        var builder = new AlertDialog.Builder(alertDialogContextWrapper);
                        builder.SetTitle(@"CONFIRMATION");
                        builder.SetMessage(@"Refresh Gateway?");
                        builder.SetPositiveButton(@"OK", (sender, args) =>
                            {
                                // The OK handler sends the BBUpdateIDev command with the arguments
                                // true and -1; nothing else happens on OK.
                                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.BBUpdateIDevCommand(), true, -1);
                            });
                        // A null listener makes CANCEL just close the dialog.
                        builder.SetNegativeButton(@"CANCEL", (EventHandler<DialogClickEventArgs>)null);
                        // A non-cancelable dialog ignores the back key and outside touches, so one
                        // of the two buttons must be pressed.
                        builder.SetCancelable(false);
                        builder.Show();
                        return true;
                    case 2:

                        this.OnAddDeviceInvoked();

                        return true;
                    case 3:

                        this.OnRefreshInvoked();

                        return true;
                    case 4:
                        return true;
                    case 5:
                        return true;
                    // Enabled by SetHomeButtonEnabled in SetNavigationDrawer; the drawer is
                    // toggled here directly rather than through the toggle object.
                    case Android.Resource.Id.Home:

                        if (this.DrawerLayout.IsDrawerOpen(this.LeftDrawer))
                        {
                            this.DrawerLayout.CloseDrawer(this.LeftDrawer);
                        }
                        else
                        {
                            this.DrawerLayout.OpenDrawer(this.LeftDrawer);
                        }

                        return true;
                    default:
                        return base.OnOptionsItemSelected(item);
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="keyCode">
        /// </param>
        /// <param name="e">
        /// </param>
        /// <returns>
        /// </returns>
        public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            try
            {
                // Only the Menu key's up event is intercepted: it toggles the drawer and is
                // consumed, while every other key goes to the base handler.
                if (e.Action == KeyEventActions.Up && keyCode == Keycode.Menu)
                {

                    if (!this.DrawerLayout.IsDrawerOpen(this.LeftDrawer))
                    {
                        this.DrawerLayout.OpenDrawer(this.LeftDrawer);
                    }
                    else
                    {
                        this.DrawerLayout.CloseDrawer(this.LeftDrawer);
                    }

                    return true;
                }

                return base.OnKeyUp(keyCode, e);
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                return false;
            }
        }

        /// <summary>
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                // Back first opens a closed drawer; only when the drawer is already open does the
                // default back behaviour run, so leaving takes two presses.
                if (!this.DrawerLayout.IsDrawerOpen(this.LeftDrawer))
                {
                    this.DrawerLayout.OpenDrawer(this.LeftDrawer);
                }
                else
                {
                    base.OnBackPressed();
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Displays the type of the connection.
        /// </summary>
        /// <param name="connectionType"> Type of the connection. </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// </exception>
        private void DisplayConnectionStatus(EGatewayConnectionType connectionType)
        {
            // Maps the connection type to a label, icon and visibility: NOT_CONNECTED hides the
            // layout with a transparent image, INDIRECT is labelled "EXTERNAL", and any other
            // value throws ArgumentOutOfRangeException.
            switch (connectionType)
            {
                case EGatewayConnectionType.NOT_CONNECTED:
                    this.ConnectionTypeTextView.Text = "NOT CONNECTED";
                    this.ConnectionTypeImageView.SetImageResource(Android.Resource.Color.Transparent);
                    this.ConnectionTypeLayout.Visibility = ViewStates.Gone;
                    break;
                case EGatewayConnectionType.DIRECT:
                    this.ConnectionTypeTextView.Text = "DIRECT";
                    this.ConnectionTypeImageView.SetImageResource(Resource.Drawable.NotConnected);
                    this.ConnectionTypeLayout.Visibility = ViewStates.Visible;
                    break;
                case EGatewayConnectionType.INDIRECT:
                    this.ConnectionTypeTextView.Text = "EXTERNAL";
                    this.ConnectionTypeImageView.SetImageResource(Resource.Drawable.Connected);
                    this.ConnectionTypeLayout.Visibility = ViewStates.Visible;
                    break;
                case EGatewayConnectionType.SERVER:
                    this.ConnectionTypeTextView.Text = "SERVER";
                    this.ConnectionTypeImageView.SetImageResource(Resource.Drawable.CloudConnected);
                    this.ConnectionTypeLayout.Visibility = ViewStates.Visible;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("connectionType");
            }

        }

        /// <summary>
        /// </summary>
        private void SetNavigationDrawer(Bundle savedInstanceState)
        {
            // Entry ids 0, 1 and 2 line up with list positions, which SelectMenuItem maps to the
            // devices, settings and about fragments.
            var navItems = new List<IAdvancedListComponent>
                               {
                                   AdvancedMenuItem.Create(
                                       0, @"View Devices", null, true, Resource.Drawable.Home), 
                                   AdvancedMenuItem.Create(
                                       1, @"Settings", null, true, Resource.Drawable.Settings), 
                                   AdvancedMenuItem.Create(
                                       2, @"About", null, true, Resource.Drawable.Info), 
                               };

            this.DrawerListView.Adapter = new SNavigationDrawerAdapter(this, navItems);

            // Draws the drawer shadow along the start edge, the side the left drawer opens from.
            this.DrawerLayout.SetDrawerShadow(Resource.Drawable.drawer_shadow, (int)GravityFlags.Start);

            // The toggle links the drawer to the action bar home icon and supplies the open and
            // closed description strings.
            this.DrawerToggle = new ActionBarDrawerToggle(
                this, 
                this.DrawerLayout, 
                Resource.Drawable.CustomSquareButton, 
                Resource.String.drawer_open, 
                Resource.String.drawer_closed);

            // Registering the toggle as the drawer listener lets it follow the drawer's slide and
            // open/close state.
            this.DrawerLayout.SetDrawerListener(this.DrawerToggle);

            // Only a fresh start loads the devices fragment; after recreation the FragmentManager
            // restores the fragment that was showing.
            if (savedInstanceState == null)
            {
                this.SelectMenuItem(0);
            }

            // Together with the next line, this makes the home icon tappable so
            // OnOptionsItemSelected receives Android.Resource.Id.Home.
            this.ActionBar.SetDisplayHomeAsUpEnabled(true);
            this.ActionBar.SetHomeButtonEnabled(true);
        }

        /// <summary>
        /// </summary>
        /// <param name="position">
        /// </param>
        private void SelectMenuItem(int position)
        {
            Fragment fragment;

            // Positions 0 to 2 each build a new fragment; any other position only closes the
            // drawer and returns without a transaction.
            switch (position)
            {
                case 0:
                    fragment = new SViewDevicesFragment();
                    break;
                case 1:
                    fragment = new SSettingPreferenceFragment();
                    break;
                case 2:
                    fragment = new SAboutFragment();
                    break;
                default:
                    this.DrawerLayout.CloseDrawer(this.LeftDrawer);
                    return;
            }

            // Replace swaps out whatever sits in the content frame, and with no back stack entry
            // the back key never returns to the previous fragment.
            this.FragmentManager.BeginTransaction().Replace(Resource.Id.DrawerContentFrameLayout, fragment).Commit();

            this.DrawerListView.Selected = true;
            // Marks the chosen row checked so the list highlights the current section, then
            // scrolls to it.
            this.DrawerListView.SetItemChecked(position, true);
            this.DrawerListView.SetSelection(position);
            // The drawer is closed after every valid selection, including the first one made
            // during OnCreate.
            this.DrawerLayout.CloseDrawer(this.LeftDrawer);
        }

        /// <summary>
        /// </summary>
        private void RequestDeviceInfoFromServer()
        {
            // System info is sent with false and the device list with true as the second argument
            // to SendCommand.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), false);
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true);
        }

        /// <summary>
        /// If already connected, the connection is stopped and IsReconnecting set before starting
        /// again, so the login-success handler takes its reconnect path and replays the last
        /// disconnected command.
        /// </summary>
        private void ConnectToGateway()
        {
            if (CalvonexGlobalComponents.Client.IsConnected())
            {
                CalvonexGlobalComponents.Client.StopConnect();
                CalvonexGlobalComponents.Client.IsReconnecting = true;
            }

            CalvonexGlobalComponents.Client.StartConnect();
        }

        /// <summary>
        /// </summary>
        private void OnAddDeviceInvoked()
        {
            // prevent multi-click on UI
            // invoke only after 1 second passed
            if (AndroidModalHandler.HasMultiClick())
            {
                return;
            }

            // The add-devices screen is started only when the multi-click check lets this tap
            // through.
            this.StartActivity(new Intent(this, typeof(SAddDevicesPreferenceActivity)));
        }

        /// <summary>
        /// </summary>
        private void OnRefreshInvoked()
        {
            // Same multi-click guard as add-device, so a burst of taps sends one pair of info and
            // device requests.
            if (AndroidModalHandler.HasMultiClick())
            {
                return;
            }

            this.RequestDeviceInfoFromServer();
        }

        /// <summary>
        /// </summary>
        private void OnSignOut()
        {
            // The user data handler is read once here, and the Yes handler saves its user object.
            var userData = CalvonexGlobalComponents.UserDataHandler;
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);
            builder.SetTitle(@"CONFIRMATION");
            builder.SetMessage(@"Are you sure you want to log out from this session?");
            builder.SetPositiveButton(
                @"Yes", 
                (sender, args) =>
                    {
                        // SetFilepath chooses the store that the following FileWriter.SaveFile
                        // writes to, so it has to come first.
                        AndroidFileWriter.SetFilepath("userInfo", "json");

                        // The demo-connection flag is cleared before the session ends.
                        if (CalvonexGlobalComponents.Client.IsConnectingToDemo)
                        {
                            CalvonexGlobalComponents.Client.IsConnectingToDemo = false;
                        }

                        FileWriter.SaveFile(userData.user);

                        // Stops an open connection, then FinishAffinity clears this task's
                        // activities before the start screen is launched.
                        if (CalvonexGlobalComponents.Client.IsConnected())
                        {
                            CalvonexGlobalComponents.Client.StopConnect();
                        }
                        // clear back stack
                        this.FinishAffinity();

                        // go back to registeration page
                        this.StartActivity(new Intent(this, typeof(SStartActivity)));
                    });
            // No only closes the dialog; non-cancelable means the back key cannot dismiss it.
            builder.SetNegativeButton(@"No", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// </summary>
        private void OnExit()
        {
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);

            builder.SetTitle(@"CONFIRMATION");
            builder.SetMessage(@"Would you like to exit the application?");
            builder.SetPositiveButton(
                @"Yes", 
                (sender, args) =>
                    {
                        // Yes stops an open connection, finishes the task and this activity, then
                        // calls the base back handler directly, which skips this class's
                        // drawer-opening back logic.
                        if (CalvonexGlobalComponents.Client.IsConnected())
                        {
                            CalvonexGlobalComponents.Client.StopConnect();
                        }
                        this.FinishAffinity();
                        this.Finish();
                        base.OnBackPressed();
                    });
            builder.SetNegativeButton(@"No", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        #endregion

        #region INetworkEvents Members

        /// <summary>
        /// </summary>
        public void ReRegisterReceiver()
        {

            // Unregistering first in a swallowed try means a receiver that is or is not registered
            // both end with exactly one registration from the finally block.
            try
            {
                try
                {
                    this.UnregisterReceiver(this.networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", this.Class.SimpleName);
                }
                catch
                {
                }
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", this.Class.SimpleName);
                // Listens for the platform connectivity-change broadcast; the finally block
                // guarantees registration even if unregistering threw.
                this.RegisterReceiver(this.networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }

        /// <summary>
        /// </summary>
        public void ReRegisterEvents()
        {
            // Removal runs before addition so repeated calls never stack duplicate handlers;
            // removing a handler that is not attached does nothing.
            this.RemoveNetworkEvents();
            this.RemoveWidgetEvents();
            this.AddNetworkEvents();
            this.AddWidgetEvents();
        }

        #endregion

        #region IWidgetEvents Members

        /// <summary>
        /// </summary>
        public void RemoveWidgetEvents()
        {
            // These views come from FindViewById, so this needs the inflated layout; the four
            // handlers match those attached in AddWidgetEvents.
            this.LogoutItemView.Click -= this.LogoutItemViewOnClick;
            this.ExitItemView.Click -= this.ExitItemViewOnClick;
            this.DrawerLayout.DrawerOpened -= this.DrawerLayoutOnDrawerOpened;
            this.DrawerListView.ItemClick -= this.DrawerListViewOnItemClick;
        }

        /// <summary>
        /// </summary>
        public void AddWidgetEvents()
        {
            // Attaches the same four handlers that RemoveWidgetEvents detaches; ReRegisterEvents
            // always calls the remover first.
            this.LogoutItemView.Click += this.LogoutItemViewOnClick;
            this.ExitItemView.Click += this.ExitItemViewOnClick;
            this.DrawerLayout.DrawerOpened += this.DrawerLayoutOnDrawerOpened;
            this.DrawerListView.ItemClick += this.DrawerListViewOnItemClick;
        }

        #endregion

        #region INetworkEvents Members

        /// <summary>
        /// </summary>
        public void RemoveNetworkEvents()
        {

            // The event manager lives on the shared client, so any handler left attached would
            // keep this activity referenced and firing after it stops.
            CalvonexGlobalComponents.Client.EventManager.Disconnected -= this.ClientOnDisconnected;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= this.ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= this.ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= this.ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= this.ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= this.ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= this.ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= this.ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= this.ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.UpdateSystemInfo -= this.ClientOnUpdateSystemInfo;
            CalvonexGlobalComponents.Client.EventManager.LogToast -= this.ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= this.ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= this.ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.EIDevDetected -= this.ClientOnEiDevDetected;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= this.ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= this.ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= this.ClientOnConnectDialog;
            CalvonexGlobalComponents.Client.EventManager.ChangeDialogMessage -= this.ClientOnChangeDialogMessage;

        }

        /// <summary>
        /// </summary>
        public void AddNetworkEvents()
        {

            // Attaches the same eighteen handlers, in the same order, that RemoveNetworkEvents
            // detaches; each handler runs its work through RunOnUiThread.
            CalvonexGlobalComponents.Client.EventManager.Disconnected += this.ClientOnDisconnected;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += this.ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += this.ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += this.ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += this.ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += this.ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += this.ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += this.ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += this.ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.UpdateSystemInfo += this.ClientOnUpdateSystemInfo;
            CalvonexGlobalComponents.Client.EventManager.LogToast += this.ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.BBReply += this.ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += this.ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.EIDevDetected += this.ClientOnEiDevDetected;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += this.ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += this.ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog += this.ClientOnConnectDialog;
            CalvonexGlobalComponents.Client.EventManager.ChangeDialogMessage += this.ClientOnChangeDialogMessage;
            
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="itemClickEventArgs">
        /// </param>
        private void DrawerListViewOnItemClick(object sender, AdapterView.ItemClickEventArgs itemClickEventArgs)
        {
            // The tapped position goes straight to SelectMenuItem, so a position outside 0 to 2
            // only closes the drawer.
            this.SelectMenuItem(itemClickEventArgs.Position);
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="drawerOpenedEventArgs">
        /// </param>
        private void DrawerLayoutOnDrawerOpened(
            object sender, 
            DrawerLayout.DrawerOpenedEventArgs drawerOpenedEventArgs)
        {
            // Anything other than a DrawerLayout sender is ignored.
            var drawerLayout = sender as DrawerLayout;
            if (drawerLayout == null)
            {
                return;
            }

            // prevent multi-click on UI
            // invoke only after 1 second passed
            if (AndroidModalHandler.HasMultiClick(drawerLayout))
            {
                return;
            }

            // Each drawer opening that gets past the multi-click check asks the gateway for system
            // info again.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), false);
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="eventArgs">
        /// </param>
        private void ExitItemViewOnClick(object sender, EventArgs eventArgs)
        {
            // The cast and the per-view multi-click check both have to pass before the exit
            // confirmation opens.
            var exitItemView = sender as RelativeLayout;
            if (exitItemView == null)
            {
                return;
            }

            // prevent multi-click on UI
            // invoke only after 1 second passed
            if (AndroidModalHandler.HasMultiClick(exitItemView))
            {
                return;
            }

            this.OnExit();
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="eventArgs">
        /// </param>
        private void LogoutItemViewOnClick(object sender, EventArgs eventArgs)
        {
            // The same guard pattern as the exit row, ending in the sign-out confirmation.
            var logoutItemView = sender as RelativeLayout;
            if (logoutItemView == null)
            {
                return;
            }

            // prevent multi-click on UI
            // invoke only after 1 second passed
            if (AndroidModalHandler.HasMultiClick(logoutItemView))
            {
                return;
            }

            this.OnSignOut();
        }

        /// <summary>
        /// Clients the on change dialog message.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="args"> The arguments. </param>
        private void ClientOnChangeDialogMessage(object sender, ChangeConnectDialogMessageHandlerArgs args)
        {
            // Client events can be raised off the UI thread, so the dialog title is changed inside
            // RunOnUiThread.
            this.RunOnUiThread(
                () =>
                    {
                        SDialogHandler.ChangeConnectDialogTitle(args.Message);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // A host containing the fixed cloud host fragment is shown as "server";
                        // any other host is shown as given. The text is stored on the client so
                        // later handlers can add progress dots.
                        if (args.HostNameOrAddress.Contains("gateway-cloud.example"))
                        {
                            CalvonexGlobalComponents.Client.ConnectDialogText = string.Format(
                                "Connecting to {0} .", 
                                "server");
                            // Both branches show the connect dialog with the text just stored,
                            // passing true as the third argument.
                            SDialogHandler.ShowConnectDialog(
                                this, 
                                CalvonexGlobalComponents.Client.ConnectDialogText, 
                                true);
                        }
                        else
                        {
                            CalvonexGlobalComponents.Client.ConnectDialogText = string.Format(
                                "Connecting to {0} .", 
                                args.HostNameOrAddress);
                            SDialogHandler.ShowConnectDialog(
                                this, 
                                CalvonexGlobalComponents.Client.ConnectDialogText, 
                                true);
                        }
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        
                        // All three dialogs are closed first, so no connecting or loading spinner
                        // stays up after login.
                        SDialogHandler.CancelConnectDialog();
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                        SDialogHandler.CancelLoadingDialog();

                        try
                        {
                            // The toast is skipped when the application reports it was in the
                            // background; otherwise it names the cloud server label or the current
                            // profile's IP address.
                            if (!((SApplication)this.Application).WasInBackground)
                            {
                                // The using block disposes the managed Toast wrapper once Show has
                                // queued the toast.
                                using (Toast toast = Toast.MakeText(
                                    this, 
                                    string.Format(
                                        "Connected to {0}",
                                        CalvonexGlobalComponents.Client.IsUsingCloudServer
                                            ? @"Calvonex Server"
                                            : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress), 
                                    ToastLength.Short))
                                {
                                    toast.SetGravity(GravityFlags.CenterHorizontal | GravityFlags.CenterVertical, 0, 0);
                                    toast.Show();
                                }
                            }
                        }
                        catch
                        {
                            // If the cast or the toast throws, the same "Connected to" message
                            // goes to the log instead.
                            CalvonexLog.WriteLog(
                                this, 
                                string.Format(
                                    "Connected to {0}",
                                    CalvonexGlobalComponents.Client.IsUsingCloudServer
                                        ? @"Calvonex Server"
                                        : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress));
                        }

                        // After a reconnect the flag is cleared, a non-empty last disconnected
                        // command is resent, and then devices are requested; a plain login only
                        // requests devices. Both paths end with the device list request.
                        if ((CalvonexGlobalComponents.Client.IsReconnecting))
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
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // The connect dialog is closed before the error dialog shows the server's
                        // message.
                        SDialogHandler.CancelConnectDialog();
                        // login to server not successful
                        var alertDialogContextWrapper = new ContextThemeWrapper(
                            this, 
                            Android.Resource.Style.ThemeHoloLightDialog);
                        var builder = new AlertDialog.Builder(alertDialogContextWrapper);
                        builder.SetTitle(@"ERROR");
                        builder.SetMessage(args.Message);
                        builder.SetPositiveButton(
                            @"OK", 
                            (o, eventArgs) =>
                                {
                                    // The only button is OK, and with the dialog non-cancelable it
                                    // always stops an open connection, clears the task and returns
                                    // to the start screen.
                                    if (CalvonexGlobalComponents.Client.IsConnected())
                                    {
                                        CalvonexGlobalComponents.Client.StopConnect();
                                    }

                                    // clear back stack
                                    this.FinishAffinity();

                                    // go back to registeration page
                                    this.StartActivity(new Intent(this, typeof(SStartActivity)));
                                });
                        builder.SetCancelable(false);
                        builder.Show();
                    });
        }

        /// <summary>
        /// Dismisses a showing CurrentDialog, then sends the queued delete command only when the
        /// gateway is not in setup mode and a delete is pending.
        /// </summary>
        private void ClientOnEiDevDetected(object sender, EIDevDetectedHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Only a dialog that is showing is dismissed, disposed and cleared; a
                        // non-null dialog that is not showing stays in CurrentDialog.
                        if (this.CurrentDialog != null)
                        {
                            if (this.CurrentDialog.IsShowing)
                            {
                                this.CurrentDialog.Dismiss();
                                this.CurrentDialog.Dispose();
                                this.CurrentDialog = null;
                            }
                        }

                        // While in setup mode, device detection only closes the dialog;
                        // ClientOnEnterSetupMode sends the pending delete in that state.
                        if (this.isGatewayInSetupMode)
                        {
                            return;
                        }

                        // if device is being added or deleted
                        if (!CalvonexCommands.IsDeleteCommand)
                        {
                            return;
                        }

                        // The second argument true is the same one the delete-result OK handler
                        // uses when it refreshes the device list.
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PendingDeleteCommand, true);
                    });
        }
        
        /// <summary>
        /// Clients the on device timed out.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="DeviceTimedOutHandlerArgs"/> instance containing the event data.</param>
        private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // A fixed two-line toast; nothing else changes on a device timeout.
                        Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
                    });
        }

        /// <summary>
        /// Clients the on bb reply.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="BBReplyHandlerArgs"/> instance containing the event data.</param>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                {
                    // The reply's command string picks the handler; any string not listed here is
                    // ignored. Each handler receives the reply flag, the nullable status and the
                    // message.
                    switch (args.Command)
                    {
                        case "DeleteDevice":
                            // reply from delete device command
                            this.ClientOnDeleteDevice(
                                args.Reply, args.Status, args.Message);
                            break;
                        case "status":
                            // when something went wrong
                            this.ClientOnErrorStatus(
                                args.Reply, args.Status, args.Message);
                            break;
                        case "MaxOutQueueReachedException":
                            // when cancel logged-related issue
                            this.ClientOnMaxOutQueueReached(
                                args.Reply, args.Status, args.Message);
                            break;
                        // Only this case also passes the InSetupMode flag from the reply.
                        case "EnterSetupMode":
                            // reply from enter setup mode command
                            this.ClientOnEnterSetupMode(
                                args.Reply, args.Status, args.Message, args.InSetupMode);
                            break;
                    }
                });
        }

        /// <summary>
        /// Clients the on enter setup mode.
        /// </summary>
        /// <param name="reply"> if set to <c>true</c> [reply]. </param>
        /// <param name="status"> if set to <c>true</c> [status]. </param>
        /// <param name="message"> The message. </param>
        /// <param name="inSetupMode"> if set to <c>true</c> [in setup mode]. </param>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message, bool inSetupMode)
        {
            // Clears a showing dialog, typically the "press the button" prompt from an earlier
            // reply, before deciding what to show now.
            if (this.CurrentDialog != null)
            {
                if (this.CurrentDialog.IsShowing)
                {
                    this.CurrentDialog.Dismiss();
                    this.CurrentDialog.Dispose();
                    this.CurrentDialog = null;
                }
            }

            // show message box
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);

            // Three outcomes: reply with status false shows the message as an error; no reply
            // shows a fixed error; reply with status true or null continues to the setup handling
            // below.
            if (reply)
            {
                if (status != null && !(bool)status)
                {
                    builder.SetTitle(@"ERROR");
                    builder.SetMessage(message);
                    builder.SetPositiveButton(@"OK", (EventHandler<DialogClickEventArgs>)null);

                    builder.SetCancelable(false);

                    // Stored in CurrentDialog so a later setup reply or device detection can
                    // dismiss it.
                    this.CurrentDialog = builder.Create();
                    this.CurrentDialog.Show();
                    return;
                }
            }
            else
            {
                builder.SetTitle(@"ERROR");
                builder.SetMessage(@"Could not getting a reply from Gateway");
                builder.SetPositiveButton(@"OK", (EventHandler<DialogClickEventArgs>)null);

                builder.SetCancelable(false);

                this.CurrentDialog = builder.Create();
                this.CurrentDialog.Show();
                return;
            }

            // The flag is recorded only for replies that passed both error checks, and
            // ClientOnEiDevDetected reads it.
            this.isGatewayInSetupMode = inSetupMode;
            // In setup mode the pending delete is sent when a delete is queued; if not, nothing is
            // shown.
            if (inSetupMode)
            {
                // if device is being deleted
                if (!CalvonexCommands.IsDeleteCommand)
                {
                    return;
                }

                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PendingDeleteCommand, true);
            }
            else
            {

                // The builder is still empty here because both error paths returned, so it is
                // reused for the button-press prompt.
                builder.SetTitle(@"INFORMATION");
                builder.SetMessage(@"Please press the button on the gateway");
                builder.SetNegativeButton(
                    @"Cancel",
                    (sender, args) =>
                    {
                        // Cancel asks the gateway to leave setup mode with false; otherwise the
                        // prompt stays until a later reply or device detection dismisses it.
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ExitSetupModeCommand(false), true);
                    });

                builder.SetCancelable(false);

                this.CurrentDialog = builder.Create();
                this.CurrentDialog.Show();
            }
        }

        /// <summary>
        /// Clients the on error status.
        /// </summary>
        /// <param name="reply"> if set to <c>true</c> [reply]. </param>
        /// <param name="status"> if set to <c>true</c> [status]. </param>
        /// <param name="message"> The message. </param>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {

            // show message box
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);

            // Reply with status false shows the gateway's message; no reply shows a fixed text.
            if (reply)
            {
                if (status != null && !(bool)status)
                {
                    builder.SetTitle(@"ERROR FROM GATEWAY");
                    builder.SetMessage(message);
                }
            }
            else
            {
                builder.SetTitle(@"ERROR FROM GATEWAY");
                builder.SetMessage(@"Could not getting a reply from Gateway.");
            }

            builder.SetPositiveButton(@"OK", (EventHandler<DialogClickEventArgs>)null);

            builder.SetCancelable(false);
            // This dialog is shown directly and not kept in CurrentDialog, so the dismissal code
            // elsewhere never closes it.
            builder.Show();
        }

        /// <summary>
        /// Clients the on max out queue reached.
        /// </summary>
        /// <param name="reply"> if set to <c>true</c> [reply]. </param>
        /// <param name="status"> if set to <c>true</c> [status]. </param>
        /// <param name="message"> The message. </param>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {

            // show message box
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);

            // Same branching as the error-status handler: reply with status false shows the
            // message, no reply shows a fixed text.
            if (reply)
            {
                if (status != null && !(bool)status)
                {
                    builder.SetTitle(@"ERROR");
                    builder.SetMessage(message);
                }
            }
            else
            {
                builder.SetTitle(@"ERROR");
                builder.SetMessage(@"Could not getting a reply from Gateway.");
            }

            builder.SetPositiveButton(@"OK", (EventHandler<DialogClickEventArgs>)null);

            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Clients the on delete device.
        /// </summary>
        /// <param name="reply"> if set to <c>true</c> [reply]. </param>
        /// <param name="status"> if set to <c>true</c> [status]. </param>
        /// <param name="message"> The message. </param>
        private void ClientOnDeleteDevice(bool reply, bool? status, string message)
        {
            // show message box
            var alertDialogContextWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(alertDialogContextWrapper);

            // A null status counts as success: reply true with null or true gives SUCCESS, reply
            // true with false gives ERROR with the message, and no reply gives a fixed error.
            if (reply)
            {
                if (status != null)
                {
                    if (!(bool)status)
                    {
                        builder.SetTitle(@"ERROR");
                        builder.SetMessage(message);
                    }
                    else
                    {
                        builder.SetTitle(@"SUCCESS");
                        builder.SetMessage(@"Update Success!");
                    }
                }
                else
                {
                    builder.SetTitle(@"SUCCESS");
                    builder.SetMessage(@"Update Success!");
                }
            }
            else
            {
                builder.SetTitle(@"ERROR");
                builder.SetMessage(@"Could not getting a reply from Gateway");
            }

            builder.SetPositiveButton(
                @"OK",
                (o, eventArgs) =>
                {
                    // OK first clears the delete flag and pending command so detection or setup
                    // replies cannot resend the delete, then reloads the device list.
                    CalvonexCommands.IsDeleteCommand = false;
                    CalvonexCommands.PendingDeleteCommand = string.Empty;
                    CalvonexGlobalComponents.Client.SendCommand(
                        CalvonexCommands.GetDevicesCommand(), true);
                });

            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Each connection step appends a dot, so "Connecting to gw-host ." becomes
                        // ".." after server info and "..." after gateway info.
                        CalvonexGlobalComponents.Client.ConnectDialogText += ".";

                        SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                        // authenticate access token
                        string username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                        // Credentials come from the current profile, and the login command also
                        // takes the seed from the global gateway info.
                        string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                        // Sent with false as the second argument, the same as the system-info
                        // request.
                        CalvonexGlobalComponents.Client.SendCommand(
                            CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password), 
                            false);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Server info only advances the progress dots; unlike gateway info, it
                        // sends no login.
                        CalvonexGlobalComponents.Client.ConnectDialogText += ".";

                        SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnDisconnected(object sender, DisconnectedHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {

                        // The check runs on the UI thread, so if the client is connected again by
                        // then, the disconnect is ignored.
                        if (CalvonexGlobalComponents.Client.IsConnected())
                        {
                            return;
                        }

                        // Only the command progress dialog is closed; the offline banner and
                        // indicator are left as they are.
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // All three dialogs are closed, then the banner is shown and the indicator
                        // redrawn from the client's current connection type.
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                        SDialogHandler.CancelConnectDialog();
                        SDialogHandler.CancelLoadingDialog();


                        this.OfflineLayout.Visibility = ViewStates.Visible;
                        this.DisplayConnectionStatus(CalvonexGlobalComponents.Client.ConnectionType);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Hides the banner and redraws the indicator; login and device requests
                        // are handled by the login handlers.
                        this.OfflineLayout.Visibility = ViewStates.Gone;
                        this.DisplayConnectionStatus(CalvonexGlobalComponents.Client.ConnectionType);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // The message is written to the log and also shown as a short toast.
                        CalvonexLog.WriteLog(this, args.Message);

                        Toast.MakeText(this, args.Message, ToastLength.Short).Show();
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnStopCommandProgressDialog(
            object sender, 
            StopCommandProgressDialogHandlerArgs args)
        {
            // The cancel method is passed directly as the Action for the UI thread.
            this.RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnStartCommandProgressDialog(
            object sender, 
            StartCommandProgressDialogHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Shows the command progress dialog attached to this activity; the stop
                        // event and several other handlers cancel it.
                        SDialogHandler.ShowLoadingCommandProgressDialog(this);
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnUpdateSystemInfo(object sender, UpdateSystemInfoHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // Without a gateway time the label is cleared and the stored profiles are
                        // left untouched.
                        if (args.GatewayInfoHandler.DeviceTime != null)
                        {
                            // The "t" format is the current culture's short time pattern, so 14:05
                            // shows as "2:05 PM" under en-US.
                            this.GatewayTimeTextView.Text =
                                args.GatewayInfoHandler.DeviceTime.Value.ToString("t");

                            // SetFilepath selects the profile list store before LoadFile, and a
                            // null result becomes an empty list, which returns early.
                            AndroidFileWriter.SetFilepath(@"profileList", @"json");
                            var profileList = FileWriter.LoadFile<List<CalvonexProfileClient>>() ?? new List<CalvonexProfileClient>();

                            if (profileList.Count == 0)
                            {
                                return;
                            }

                            CalvonexProfileClient lastProfile = CalvonexGlobalComponents.UserDataHandler.CurrentProfile;
                            foreach (CalvonexProfileClient profile in profileList)
                            {
                                // The first stored profile with the same user id and password
                                // whose serial is empty or differs from the gateway's gets that
                                // serial, and the whole list is saved. If a profile stored with an
                                // empty serial sees "S1", it is saved with "S1"; the next update
                                // with "S1" writes nothing.
                                if (profile.UserID == lastProfile.UserID
                                    && profile.Password == lastProfile.Password
                                    && (string.IsNullOrEmpty(profile.SerialNo) || profile.SerialNo != args.GatewayInfoHandler.EIDevSerialNo))
                                {
                                    // Returning after the first save means at most one profile
                                    // changes per update.
                                    profile.SerialNo = args.GatewayInfoHandler.EIDevSerialNo;
                                    FileWriter.SaveFile(profileList);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            this.GatewayTimeTextView.Text = string.Empty;
                        }
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        Console.WriteLine("••••• SHomeActivity::ClientOnNetworkAvailable() •••••");

                        // Mobile data with a SERVER connection, or Wi-Fi with a DIRECT connection,
                        // always forces a reconnect before any other check.
                        if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.MOBILE_DATA
                             && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.SERVER)
                            || (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WIFI
                                && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.DIRECT))
                        {
                            // reconnect because we are no longer connected via server/direct
                            CalvonexGlobalComponents.Client.StopConnect();
                            // IsReconnecting is set between stop and start so the next login
                            // success replays the last disconnected command.
                            CalvonexGlobalComponents.Client.IsReconnecting = true;
                            CalvonexGlobalComponents.Client.StartConnect();
                            return;
                        }

                        // When connected, a successful login only hides the banner, while any
                        // other login state restarts the connection.
                        if (CalvonexGlobalComponents.Client.IsConnected())
                        {
                            // network is active, hides modal and enable buttons again
                            if (CalvonexGlobalComponents.Client.LoginStatus == ELoginState.LOGIN_SUCCESS)
                            {
                                this.OfflineLayout.Visibility = ViewStates.Gone;
                            }
                            else
                            {
                                CalvonexGlobalComponents.Client.StopConnect();
                                

                                CalvonexGlobalComponents.Client.IsReconnecting = true;
                                CalvonexGlobalComponents.Client.StartConnect();
                            }
                        }
                        else
                        {
                            // When not connected, any network other than NO_NETWORK triggers a
                            // reconnect; with no network nothing happens.
                            if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.NO_NETWORK)
                            {

                                CalvonexGlobalComponents.Client.StopConnect();
                                
                                CalvonexGlobalComponents.Client.IsReconnecting = true;
                                CalvonexGlobalComponents.Client.StartConnect();
                            }

                        }
                    });
        }

        /// <summary>
        /// </summary>
        /// <param name="sender">
        /// </param>
        /// <param name="args">
        /// </param>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            this.RunOnUiThread(
                () =>
                    {
                        // All three dialogs are closed and the banner shown; the indicator is
                        // drawn from the connection type read before StopConnect runs.
                        SDialogHandler.CancelLoadingCommandProgressDialog();
                        SDialogHandler.CancelConnectDialog();
                        SDialogHandler.CancelLoadingDialog();


                        this.OfflineLayout.Visibility = ViewStates.Visible;
                        this.DisplayConnectionStatus(CalvonexGlobalComponents.Client.ConnectionType);

                        CalvonexGlobalComponents.Client.StopConnect();
                    });
        }

        #endregion
    }
}
