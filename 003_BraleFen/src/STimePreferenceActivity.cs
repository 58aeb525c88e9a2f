/*
 * Runs the time settings screen. It loads two preferences from an XML resource, asks the user to
 * confirm an immediate gateway time sync or opens a scheduling dialog, and reacts to replies and
 * connection events raised by the shared client in CalvonexGlobalComponents. Subscriptions follow
 * the lifecycle: OnStart re-registers the connectivity broadcast receiver and re-adds the
 * preference and client handlers, OnStop and OnDestroy remove them, and OnDestroy also disposes
 * the receiver. Each client handler moves its work onto the UI thread before it touches dialogs or
 * toasts. Command replies arrive through ClientOnBbReply, which routes them by command name to one
 * of three dialog builders, while network events drive reconnects and the login that follows
 * retrieval of gateway info.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Toast = Android.Widget.Toast;

namespace BraleFen
{
    [Activity(
        Label = "Calvonex Time",
        Icon = "@drawable/icon",
        ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/Theme.Senzostyle")]
    public class STimePreferenceActivity : SPreferenceActivity , FenbeTra.INetworkEvents, IEvents
    {
        /// <summary>
        /// Receiver for connectivity broadcasts. It is created once in OnCreate, registered in
        /// OnStart and ReRegisterReceiver, unregistered in OnStop and OnDestroy, and disposed and
        /// set to null only in OnDestroy.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;
        

        //Preferences
        public Preference SyncTimePref
        {
            // Looks the preference up by key on each access, so it returns null until
            // AddPreferencesFromResource in OnCreate has loaded the XML. Adding and removing
            // handlers before that point would fail.
            get { return FindPreference("sync_time"); }
        }

        public Preference ScheduleTimeSyncPref
        {
            // The key must match the one in the preferences XML exactly as spelled here, or
            // FindPreference returns null and handler registration throws.
            get { return FindPreference("shcedule_time_sync"); }
        }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                // Base OnCreate runs first so the preference screen exists before the resource is
                // added and before the ActionBar is used.
                base.OnCreate(bundle);

                //**Set Preferences**
                AddPreferencesFromResource(Resource.Xml.time_preferences);
                // Shows the up arrow; a tap on it reaches OnOptionsItemSelected as
                // Android.Resource.Id.Home.
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetHomeButtonEnabled(true);

                //Register Network State Receiver
                if (networkStateReceiver == null)
                {
                    // The application context is passed to the receiver, so the receiver does not
                    // hold this activity.
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                }
                else
                {
                    NetworkStateReceiver.Initialize(this);
                }
            }
            catch (Exception e)
            {
                // Any failure during setup is routed to the fail-safe dialog instead of crashing
                // the activity.
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnStart()
        {
            // Base OnStart is called outside the try, so an exception from the base class is not
            // caught by the fail-safe handler.
            base.OnStart();

            try
            {
                //Register Network State Receiver
                ReRegisterReceiver();
                // Event registration happens on every start, and ReRegisterEvents removes handlers
                // first, so a stop and start cycle does not stack duplicate subscriptions.
                ReRegisterEvents();
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Base OnStop runs before the cleanup here, inside the try, so a failure in it
                // also skips the handler removal below.
                base.OnStop();

                //Remove Preference Event
                RemovePreferenceEvents();

                //Remove Client events
                RemoveNetworkEvents();
                // Android throws when a receiver that is not registered is unregistered; the empty
                // catch swallows that so a second unregister, for example in OnDestroy after
                // OnStop, is harmless.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    // The log line runs only when unregistering succeeded, because the throw skips
                    // it.
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch { }
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
            }
        }

        protected override void OnDestroy()
        {
            // Removes the same handlers as OnStop. Unsubscribing a handler that is not attached is
            // a no-op for C# events, so repeating the removal is harmless.
            try
            {
                //Remove Preference Event
                RemovePreferenceEvents();

                //Remove Client events
                RemoveNetworkEvents();
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch { }

                // The null check guards against a receiver that OnCreate never assigned because it
                // failed early.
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


        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            // The base class provides wasInBackground. Only a return from the background triggers
            // the refresh below.
            base.OnApplicationBackgrounded(wasInBackground);

            if (wasInBackground)
            {
                //Register Event
                RemoveNetworkEvents();
                // Removing before adding keeps exactly one subscription per client event. This
                // path does not touch the preference click handlers.
                AddNetworkEvents();
                ReRegisterReceiver();
            }
        }


        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {
                    case Android.Resource.Id.Home:

                        // Closes this screen so the previous activity on the back stack shows,
                        // instead of starting a new parent activity.
                        Finish(); //Finish as if stack
                        return true;
                    default:
                        return base.OnOptionsItemSelected(item);
                }
            }
            catch (Exception e)
            {
                FailSafeHandler.OpenFailSafeDialog(this, e);
                // Returning false after an error reports the menu item as unhandled.
                return false;
            }
        }

        public void ReRegisterReceiver()
        {
            try
            {
                try
                {
                    // Unregisters first because a receiver registered twice would get each
                    // connectivity broadcast twice. The inner catch absorbs the exception thrown
                    // when it is not yet registered.
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch { }
            }
            finally
            {
                // The finally block guarantees registration even if the unregister step fails.
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                // Listens for the platform connectivity-change broadcast, which
                // NetworkStateReceiver receives whenever the network state changes.
                RegisterReceiver(networkStateReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            }
        }


        /// <summary>
        /// Called from OnStart. The remove-then-add order is the invariant: each += adds another
        /// invocation, so adding without removing would make every client event fire its handler
        /// twice after a restart.
        /// </summary>
        public void ReRegisterEvents()
        {
            //prevent duplicate event registration
            RemoveNetworkEvents();
            RemovePreferenceEvents();

            //event registration
            AddPreferenceEvents();
            AddNetworkEvents();
        }

        public void RemoveNetworkEvents()
        {
            // Each -= here mirrors a += in AddNetworkEvents. A new client event must be added to
            // both lists, or it leaks a subscription that keeps this activity reachable from the
            // global client.
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -=
               ClientOnStartCommandProgressDialog;

            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -=
                ClientOnStopCommandProgressDialog;

            CalvonexGlobalComponents.Client.EventManager.BBReply -=
                ClientOnBbReply;

            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -=
                ClientOnConnectionSuccess;

            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -=
                ClientOnConnectionFailed;

            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -=
                ClientOnRetrievedServerInfo;

            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -=
                ClientOnRetrievedGatewayInfo;

            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -=
                ClientOnLoginSuccessful;

            CalvonexGlobalComponents.Client.EventManager.LoginFailed -=
                ClientOnLoginFailed;

            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -=
                ClientOnNetworkAvailable;

            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -=
                ClientOnNetworkUnavailable;

            CalvonexGlobalComponents.Client.EventManager.ConnectDialog -=
                ClientOnConnectDialog;
        }


        private void RemovePreferenceEvents()
        {
            // Both properties call FindPreference, so this throws if the preferences are not
            // loaded yet. The callers are OnStart, OnStop and OnDestroy, which all run after
            // OnCreate.
            SyncTimePref.PreferenceClick -= SyncTimePrefOnPreferenceClick;
            ScheduleTimeSyncPref.PreferenceClick -= ScheduleTimeSyncPrefOnPreferenceClick;
        }

        /// <summary>
        /// Subscribes to the shared global client's event manager. Because the client outlives this
        /// activity, these handlers stay attached until RemoveNetworkEvents runs.
        /// </summary>
        public void AddNetworkEvents()
        {
            //client event
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog +=
                ClientOnStartCommandProgressDialog;

            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog +=
                ClientOnStopCommandProgressDialog;

            CalvonexGlobalComponents.Client.EventManager.BBReply +=
                ClientOnBbReply;

            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess +=
                ClientOnConnectionSuccess;

            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed +=
                ClientOnConnectionFailed;

            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo +=
                ClientOnRetrievedServerInfo;

            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo +=
                ClientOnRetrievedGatewayInfo;

            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful +=
                ClientOnLoginSuccessful;

            CalvonexGlobalComponents.Client.EventManager.LoginFailed +=
                ClientOnLoginFailed;

            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable +=
               ClientOnNetworkAvailable;

            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable +=
                ClientOnNetworkUnavailable;

            CalvonexGlobalComponents.Client.EventManager.ConnectDialog +=
                ClientOnConnectDialog;
        }

        private void AddPreferenceEvents()
        {
            // Attached in ReRegisterEvents right after RemovePreferenceEvents, so each click fires
            // one handler.
            SyncTimePref.PreferenceClick += SyncTimePrefOnPreferenceClick;
            ScheduleTimeSyncPref.PreferenceClick += ScheduleTimeSyncPrefOnPreferenceClick;
        }



       



        private void ScheduleTimeSyncPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var switchPreference = sender as Preference;
            // A non-Preference sender, or HasMultiClick reporting true, ends the handler early, so
            // rapid repeated taps do not open several dialogs.
            if (switchPreference == null || switchPreference.HasMultiClick())
            {
                return;
            }

            var dialog = new SScheduleTimeSyncDialog();
            // The dialog is shown through the activity's FragmentManager with an empty tag, so it
            // cannot be looked up by tag later.
            dialog.Show(FragmentManager, "");
        }



        #region Button Events

        private void SyncTimePrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {  
            var timePref = sender as Preference;
            // Same early-return guard as the schedule handler: a null cast or a repeated click
            // shows no confirmation.
            if (timePref == null || timePref.HasMultiClick())
            {
                return;
            }

            // The dialog is built on a Holo light dialog theme wrapper instead of the activity
            // theme.
            var dialogThem = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog)
            {};

            var dialog = new AlertDialog.Builder(dialogThem);
            dialog.SetTitle("Confirmation");
            dialog.SetMessage("Synchronize the time now?");
            dialog.SetPositiveButton("OK", (o, args) =>
            {
                // DateTime.UtcNow is read when OK is tapped, not when the dialog opens, so the
                // time sent to the gateway is the moment of confirmation. The reply comes back
                // through ClientOnBbReply under "SyncTimeNow".
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SyncTimeNowCommand(DateTime.UtcNow));
            });
            // A null handler means Cancel only dismisses the dialog.
            dialog.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
            // Not cancelable, so the back key or a tap outside cannot close it; the user must pick
            // OK or Cancel.
            dialog.SetCancelable(false);
            dialog.Show();


        }

        #endregion


        #region Client Events

        //Response Checker
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            // Reply events can be raised off the UI thread, and the dialog builders below must run
            // on it, so the routing happens inside RunOnUiThread.
            RunOnUiThread(() =>
            {
                // Routes by exact, case-sensitive command name; a reply for any other command is
                // ignored by this screen.
                switch (args.Command)
                {
                    case "SyncTimeNow":
                        ClientOnSyncTimeNow(args.Reply, args.Status, args.Message);
                        break;
                    case "status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        //ConnectionSuccess
        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            // Nothing happens on a successful connection; the visible progress comes from the
            // server info and gateway info events that follow.
            RunOnUiThread(() =>
            {
            });
        }

        //RetrievedServerInfo
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                // Adds one dot per connection step to the shared dialog text. Starting from
                // "Connecting to server ." set in ClientOnConnectDialog, this makes it "Connecting
                // to server ..", and ClientOnRetrievedGatewayInfo makes it "Connecting to server
                // ...".
                CalvonexGlobalComponents.Client.ConnectDialogText =string.Concat(CalvonexGlobalComponents.Client.ConnectDialogText, ".");
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        //RetrievedGatewayInfo
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                // Second progress dot, appended the same way as in ClientOnRetrievedServerInfo,
                // before login starts.
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);

                //Send Login Commands
                string username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                string password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                // The toast shows the username only; the password is passed straight to the login
                // command.
                Toast.MakeText(this, string.Format("Username:{0}", username), ToastLength.Short).Show();

                // Login needs the seed from GatewayInfo, so it is sent only after gateway info has
                // arrived. The outcome comes back as LoginSuccessful or LoginFailed.
                CalvonexGlobalComponents.Client.SendCommand(
                   CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password), false);
            });
        }

        //ConnectionFailed
        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                //clear all progress dialogs
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();

            });
        }


        //Login successful
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                //clear all progress dialogs
                SDialogHandler.CancelConnectDialog();

                // ANDROID GUIDELINES - Do not show any Toast after the app goes into background
                //incoming user requests are ignored (stack up)
                //thus, to prevent confusion, toast after application background will not show

                try
                {
                    // The cast assumes the application object is SApplication; any exception here,
                    // including a failed cast, falls through to the catch, which logs the same
                    // message instead of showing a toast.
                    if (!((SApplication)Application).WasInBackground)
                    {
                        // The using block disposes the managed toast wrapper after Show has queued
                        // the toast for display.
                        using (Toast connectToast =  Toast.MakeText(this, string.Format("Connected to {0}",
                      (CalvonexGlobalComponents.Client.IsUsingCloudServer ?
                      "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)), ToastLength.Short))
                        {
                            connectToast.SetGravity(GravityFlags.Center, 0, 0);
                            connectToast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this, string.Format("Connected to {0}",
                        (CalvonexGlobalComponents.Client.IsUsingCloudServer ?
                        "Calvonex Server" : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress)), ELogType.Info);
                }
                

                //incase reconnecting
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    // The flag is cleared before resending, so the replay happens once per
                    // reconnect.
                    CalvonexGlobalComponents.Client.IsReconnecting = false;

                    // Replays the command that was pending when the connection dropped, if one was
                    // recorded; an empty or null value means nothing to resend.
                    if (!String.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand, false);
                    }
                }

            });
        }

        //Login failed
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                //clear all progress dialogs
                SDialogHandler.CancelConnectDialog();

                ContextThemeWrapper dialogThem = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                AlertDialog.Builder dialog = new AlertDialog.Builder(dialogThem);
                dialog.SetTitle("ERROR");
                dialog.SetMessage(args.Message);
                // OK stops an open connection, finishes this activity and all activities below it
                // in the task, and starts SStartActivity as a fresh start.
                dialog.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    //finish connection if exist
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }

                    //RESTART EVERYTHING
                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                // Not cancelable, so the restart path through OK is the only way out of this
                // dialog.
                dialog.SetCancelable(false);
                dialog.Show();
            });
        }


        //Network available
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // && binds tighter than ||, so this reads as (Wifi and Server) or (Mobile and
                // Zigbee). For example, Mobile with Server fails both pairs and falls to the later
                // branches, while Wifi with Server forces a full stop and reconnect.
                if (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Wifi && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Server
                    || CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Mobile && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Zigbee)
                {
                    CalvonexGlobalComponents.Client.StopConnect();
                    // Set between stop and start so ClientOnLoginSuccessful knows to resend
                    // LastDisconnectedCommand after the new login.
                    CalvonexGlobalComponents.Client.IsReconnecting = true;  //indicates if any previous command send when being disconnected by network
                    CalvonexGlobalComponents.Client.StartConnect();
                }

                //When client is already connected
                    //it is also when network from not connected changes to new connect
                else if (CalvonexGlobalComponents.Client.IsConnected())
                {
                    //when client login status different, stop and reconnect
                    if (CalvonexGlobalComponents.Client.LoginStatus != ELoginState.LoggedIn)
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                        CalvonexGlobalComponents.Client.IsReconnecting = true;  //indicates if any previous command send when being disconnected by network
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                    //when client is reconnecting, already resume login progress, let it continue
                    else
                    {
                        //do nothing
                    }
                }
                else
                //when client is not connected
                //start connection when not failed at start
                {
                    // Connects from scratch only when some network is active; with
                    // ENetworkType.None nothing is started.
                    if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                    {
                        CalvonexGlobalComponents.Client.StartConnect();
                    }
                }
                
                

            });
        }


        //Network unavailable
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // Losing the network closes every progress dialog and stops the client. A later
                // NetworkAvailable event starts the connection again.
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
                CalvonexGlobalComponents.Client.StopConnect();

            });
        }


        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {

                //*CONSTANT*
                if (args.HostNameOrAddress.Contains("gateway-cloud.example"))
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
                    // The text is stored on the client before it is shown, because later handlers
                    // append to it and call ChangeConnectDialogTitle with it.
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText);
                }
                else
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
                    SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText);
                }
            });
        }

        #endregion


        #region Commands

        private void ClientOnSyncTimeNow(bool reply, bool? status, string message)
        {
            // Called from ClientOnBbReply inside RunOnUiThread, so the dialog is built on the UI
            // thread.
            var dialogThem = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog)
            { };

            AlertDialog.Builder dialog = new AlertDialog.Builder(dialogThem);

            //reply from gateway
            if (reply)
            {
                //either success or error
                if (status != null)
                {
                    // Inside the null check, GetValueOrDefault returns the actual status value.
                    if (!status.GetValueOrDefault())
                    {
                        dialog.SetTitle("ERROR");
                        dialog.SetMessage(message);
                    }
                    else
                    {
                        dialog.SetTitle("SUCCESS");
                        dialog.SetMessage("Gateway Time has been synchronized!");
                    }
                }
                //just status, no errors
                else
                {
                    dialog.SetTitle("SUCCESS");
                    dialog.SetMessage("Gateway Time has been synchronized!");
                }
            }
            else
            {
                dialog.SetTitle("ERROR");
                dialog.SetMessage("Could not getting a reply from Gateway");
            }

            dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            dialog.SetCancelable(false);
            dialog.Show();
        }

        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var dialogThem = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog)
            { };

            AlertDialog.Builder dialog = new AlertDialog.Builder(dialogThem);

            // The title is fixed for every case. A reply whose status is true or null sets no
            // message, so the dialog shows only the title and OK.
            dialog.SetTitle("ERROR FROM GATEWAY");

            //reply from gateway
            if (reply)
            {
                if (status != null)
                {
                    if (!status.GetValueOrDefault())
                    {
                        dialog.SetMessage(message);
                    }
                }
            }
            else
            {
                dialog.SetMessage("Could not getting a reply from Gateway");
            }

            dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            dialog.SetCancelable(false);
            dialog.Show();
        }

        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            var dialogThem = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog)
            { };

            AlertDialog.Builder dialog = new AlertDialog.Builder(dialogThem);

            // Same structure as ClientOnErrorStatus with a shorter title: the message is set only
            // for a missing reply or a false status.
            dialog.SetTitle("ERROR");

            //reply from gateway
            if (reply)
            {
                if (status != null)
                {
                    if (!status.GetValueOrDefault())
                    {
                        dialog.SetMessage(message);
                    }
                }
            }
            else
            {
                dialog.SetMessage("Could not getting a reply from Gateway");
            }

            dialog.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            dialog.SetCancelable(false);
            dialog.Show();
        }

        #endregion


        #region Command Progress Dialogs

        //Command Progress Dialogs
        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            // The method group is passed directly, so the cancel call runs on the UI thread with
            // no wrapping lambda.
            RunOnUiThread(SDialogHandler.CancelLoadingCommandProgressDialog);
        }

        //Command Progress Dialogs
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                // Shown with this activity as context. The matching StopCommandProgressDialog
                // event, or a connection failure or network loss, cancels it.
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
            });
        }

        #endregion

    }
}
