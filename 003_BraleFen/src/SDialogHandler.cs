/*
 * Holds the app's dialogs in static fields and offers show/cancel pairs for them: plain alerts
 * with fixed error texts, a ProgressDialog for loading, a custom connecting dialog whose Back key
 * can ask for confirmation, and a command-sending dialog with its own confirmation. Each kind has
 * one field, so at most one of each is tracked. ShowConnectDialog and
 * ShowLoadingCommandProgressDialog first tear down any previous instance, while ShowLoadingDialog
 * does nothing if one is already visible. The Cancel methods close the dialog, dispose it and null
 * the field. Because the fields are static, a dialog built on an Activity stays referenced until
 * its Cancel or the next Show clears it.
 */
using FenbeTra;
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Garrolia.Xamarin.Android.v17.Graphics;
using Color = Android.Graphics.Color;

namespace BraleFen
{
    /// <summary>
    /// Calvonex dialog manager.
    /// </summary>
    public static class SDialogHandler
    {
        /// <summary>
        /// Text shown by ShowNetworkErrorDialog.
        /// </summary>
        const string NetworkErrorMessage = "Could not connect to Calvonex, please check your network connections and try again in a few seconds.\n\nTips:\n\t1. Ensure the Calvonex Gateway is running.\n\n\t2. Ensure username, password and port number are matched with Calvonex Gateway.\n\n\t3. Ensure you have Internet access.\n\n\t4. Check If your Router/Windows firewall ports are open and correct.\n\n\t5. Check your local hostname or external hostname are correct.\n\n\t6. Check your port number & specifies the port number are correct.";

        /// <summary>
        /// Text shown by ShowLoginErrorDialog.
        /// </summary>
        const string LoginErrorMessage = "Unable to Log In. Please check your Username and Password.\n\nTips:\n\n\t1. Ensure the Calvonex Gateway is running.\n\n\t2. Ensure username, password and port number a match with Calvonex Gateway.";

        /// <summary>
        /// Loading dialog. It stays non-null until CancelLoadingDialog disposes and clears it.
        /// </summary>
        private static ProgressDialog progressDialog;
        /// <summary>
        /// Command-sending dialog from ShowLoadingCommandProgressDialog.
        /// </summary>
        private static Dialog commandProgressDialog;
        /// <summary>
        /// Connecting dialog from ShowConnectDialog.
        /// </summary>
        private static Dialog connectDialog;
        /// <summary>
        /// Confirmation opened by Back on the command dialog. It is kept so that later calls can
        /// close it together with that dialog.
        /// </summary>
        private static AlertDialog confirmationDismissProgressDialog;

        /// <summary>
        /// This will show an AlertDialog.
        /// </summary>
        /// <param name="context">App context.</param>
        /// <param name="title">Pop-up window title.</param>
        /// <param name="message">Pop-up window message.</param>
        public static void ShowAlertDialog(Context context, string title, string message)
        {
            // Gives the alert the Holo light dialog theme, whatever theme the caller's context
            // has.
            using (var cw = new ContextThemeWrapper(context, global::Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(cw))
            {
                builder.SetTitle(title);
                builder.SetMessage(message);
                // Pressing OK also closes any loading dialog, so an error reported during loading
                // ends that loading state too.
                builder.SetPositiveButton("OK", (object o, DialogClickEventArgs eventArgs) => {

                    CancelLoadingDialog();
                });
                // Back and outside taps do not close it; only OK does.
                builder.SetCancelable(false);
                builder.Show();
            }
        }

        /// <summary>
        /// Shows a 'No Network' Error Dialog
        /// </summary>
        /// <param name="context">Context.</param>
        public static void ShowNetworkErrorDialog(Context context)
        {
            ShowAlertDialog(context, "ERROR", NetworkErrorMessage);
        }

        /// <summary>
        /// Shows a 'Login Error' Error Dialog
        /// </summary>
        /// <param name="context">Context.</param>
        public static void ShowLoginErrorDialog(Context context)
        {
            ShowAlertDialog(context, "ERROR", LoginErrorMessage);
        }

        /// <summary>
        /// Is the progress dialog showing right now?
        /// </summary>
        /// <returns>True if is showing</returns>
        public static bool IsProgressDialogShowing()
        {
            // A dialog that was dismissed but not yet cleared counts as not showing.
            return progressDialog != null && progressDialog.IsShowing;

        }

        /// <summary>
        /// Is the progress connecting dialog showing right now?
        /// </summary>
        /// <returns>True if is showing</returns>
        public static bool IsConnectDialogShowing()
        {
            return connectDialog != null && connectDialog.IsShowing;
        }

        /// <summary>
        /// Change the connect to Gateway dialog title
        /// </summary>
        /// <param name="newTitle">title</param>
        public static void ChangeConnectDialogTitle(string newTitle)
        {
            // Does nothing unless the connecting dialog is visible.
            if (connectDialog == null || !connectDialog.IsShowing)
                return;

            // Looks up the title view inside the content that ShowConnectDialog set.
            using (var connectText = connectDialog.FindViewById<TextView>(Resource.Id.title))
            {
                connectText.Text = newTitle;
            }
        }

        /// <summary>
        /// Shows a connecting dialog
        /// </summary>
        /// <param name="activity">Context (Activity).</param>
        /// <param name="title">Main Title.</param>
        /// <param name="cancellable">If set to <c>true</c> cancellable.</param>
        public static void ShowConnectDialog(Activity activity, string title, bool cancellable = false)
        {
            // dont cal the rest if activity stopped
            if (activity == null || activity.IsFinishing)
                return;

            // close the old one

            if (connectDialog != null) {
                // An old dialog is disposed even if it is no longer showing, so a hidden one left
                // in the field is cleaned up here.
                if(connectDialog.IsShowing) {
                    connectDialog.Cancel ();
                }

                connectDialog.Dispose ();
                connectDialog = null;
            }

            // If building or showing fails, the catch disposes and clears the field and swallows
            // the exception, so IsConnectDialogShowing then reports false.
            try
            {
                // show new one

                connectDialog = new Dialog(activity, Resource.Style.CustomDialog);

                using (var progressView = activity.LayoutInflater.Inflate(Resource.Layout.gateway_connecting_dialog, null))
                using (var progressBar = progressView.FindViewById<ProgressBar>(Resource.Id.progress))
                using (var connectText = progressView.FindViewById<TextView>(Resource.Id.title))
                {

                    // A null or empty title keeps the layout's default text.
                    if (!string.IsNullOrEmpty(title))
                        connectText.Text = title;

                    // Tints the indeterminate spinner with a fixed opaque color using multiply.
                    progressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);

                    connectDialog.SetContentView(progressView);
                    // Back never closes the dialog directly. When cancellable is true, Back
                    // instead opens the confirmation below.
                    connectDialog.SetCancelable(false);

                    if (cancellable) {

                        // Acts only on key-up of Back, so one press opens one confirmation rather
                        // than one for down and one for up.
                        connectDialog.KeyPress += delegate(object sender, DialogKeyEventArgs args) {
                            
                            if(args.Event.Action == KeyEventActions.Up) {
                                if(args.KeyCode != Keycode.Back) {
                                    return;
                                }

                                using(var cw = new ContextThemeWrapper(activity, global::Android.Resource.Style.ThemeHoloLightDialog))
                                using (var builder = new AlertDialog.Builder(cw)) {
                                    builder.SetTitle("CONFIRMATION");
                                    builder.SetMessage("Are you sure you want to cancel?");
                                    builder.SetNegativeButton("NO", delegate(object o, DialogClickEventArgs eventArgs) {
                                    });
                                    // YES closes the connecting dialog first, then asks the client
                                    // to stop connecting.
                                    builder.SetPositiveButton("YES", delegate(object o, DialogClickEventArgs eventArgs) {

                                        CancelConnectDialog();
                                        CalvonexGlobalComponents.Client.StopConnect();
                                    });
                                    builder.SetCancelable(false);
                                    builder.Show();
                                }
                            }
                        };
                    }

                    // Shown only after content and handlers are set.
                    connectDialog.Show();
                }
            }
            catch (Exception)
            {
                // dialog cleanup safety

                if (connectDialog != null)
                {
                    // Same teardown as at the start, so a half-built dialog is not left in the
                    // field.
                    if (connectDialog.IsShowing)
                    {
                        connectDialog.Cancel();
                    }

                    connectDialog.Dispose();
                    connectDialog = null;
                }
            }

        }

        /// <summary>
        /// Cancels the connecting dialog
        /// </summary>
        public static void CancelConnectDialog()
        {
            // A dialog that exists but is hidden is left in the field; the next ShowConnectDialog
            // disposes it.
            if (connectDialog == null || !connectDialog.IsShowing)
                return;

            connectDialog.Cancel();
            connectDialog.Dispose();
            connectDialog = null;
        }

        /// <summary>
        /// Shows the Pop-up loading dialog with Cancellable option
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        public static void ShowLoadingDialog(Context context, string title, string message, bool cancellable)
        {

            // A second call while one is visible is ignored, and the first title and message stay.
            // Use SetLoadingMessageDialog to change the text.
            if (progressDialog != null && progressDialog.IsShowing)
                return;

            // The field keeps the live dialog; CancelLoadingDialog disposes it and clears the
            // field.
            progressDialog = new ProgressDialog(context);
            {
                progressDialog.SetTitle(title);
                progressDialog.SetMessage(message);
                // cancellable governs Back and outside taps only; the Cancel button is always
                // added.
                progressDialog.SetCancelable(cancellable);
                // The button goes through CancelLoadingDialog, so the field is cleared as well as
                // the dialog closed.
                progressDialog.SetButton("Cancel", (object o, DialogClickEventArgs eventArgs) => {

                    CancelLoadingDialog();
                });
                progressDialog.Show();
            }
        }

        /// <summary>
        /// Sets the loading message dialog.
        /// </summary>
        /// <param name="message">Message.</param>
        public static void SetLoadingMessageDialog(string message)
        {
            if (progressDialog == null || !progressDialog.IsShowing)
                return;
            
            // Ignored unless the loading dialog is visible.
            progressDialog.SetMessage(message);
        }

        /// <summary>
        /// Cancels the loading dialog.
        /// </summary>
        public static void CancelLoadingDialog()
        {
            // A dialog that was closed some other way, for example by Back when cancellable, is
            // still referenced. It is disposed and cleared here so that the next ShowLoadingDialog
            // builds a fresh one.
            if (progressDialog == null || !progressDialog.IsShowing)
            {
                if (progressDialog != null)
                {
                    //this is important!
                    progressDialog.Dispose();
                    progressDialog = null;
                }
                return;
            }
            
            // Cancel, then dispose, then null: the same order the other cancel methods use.
            progressDialog.Cancel();
            //this is important... call dispose again!
            progressDialog.Dispose();
            progressDialog = null;
        }

        /// <summary>
        /// Shows the loading command progress dialog.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public static void ShowLoadingCommandProgressDialog(Activity activity)
        {
            // dont cal the rest if activity stopped
            if (activity == null || activity.IsFinishing)
                return;
            
            // Any leftover confirmation is closed first, because its OK handler acts on whatever
            // commandProgressDialog holds.
            if (confirmationDismissProgressDialog != null)
            {
                if (confirmationDismissProgressDialog.IsShowing)
                {
                    confirmationDismissProgressDialog.Dismiss();
                }
                
                confirmationDismissProgressDialog.Dispose();
                confirmationDismissProgressDialog = null;
            }
            
            // Replaces any previous command dialog rather than stacking a second one.
            if (commandProgressDialog != null)
            {
                if (commandProgressDialog.IsShowing)
                {
                    commandProgressDialog.Dismiss();
                }
                
                commandProgressDialog.Dispose();
                commandProgressDialog = null;
            }
            
            // On failure the catch tears down both dialogs and swallows the exception.
            try
            {
                // show new one
                commandProgressDialog = new Dialog(activity, Resource.Style.CustomDialog);

                // The inflated view is handed to the dialog by SetContentView.
                using (var progressView = activity.LayoutInflater.Inflate(Resource.Layout.command_sending_dialog, null))
                using (var progressBar = progressView.FindViewById<ProgressBar>(Resource.Id.progress))
                {
                    progressBar.IndeterminateDrawable.SetColorFilter(Color.Argb(255, 64, 191, 255), PorterDuff.Mode.Multiply);
                    
                    commandProgressDialog.SetContentView(progressView);
                    commandProgressDialog.SetCancelable(false);
                    // The dialog is not cancellable. Key-up of Back opens a confirmation. Its OK
                    // dismisses the command dialog but leaves the field set until the next Show or
                    // Cancel call disposes it.
                    commandProgressDialog.KeyPress += delegate(object sender, DialogKeyEventArgs args) {
                        
                        if(args.Event.Action == KeyEventActions.Up) {
                            if(args.KeyCode != Keycode.Back) {
                                return;
                            }
                            
                            // The wrapper and builder are not disposed here. The created dialog is
                            // kept in the field so that later calls can close it.
                            var cw = new ContextThemeWrapper(activity, global::Android.Resource.Style.ThemeHoloLightDialog);
                            var builder = new AlertDialog.Builder(cw);
                            builder.SetTitle("CONFIRMATION");
                            builder.SetMessage("Are you sure to cancel the current action? This app is still waiting response from Gateway");
                            builder.SetPositiveButton("OK", delegate(object o, DialogClickEventArgs eventArgs) {
                                // Reads the field when clicked, so it dismisses whichever command
                                // dialog is current at that moment.
                                commandProgressDialog.Dismiss();
                            });
                            builder.SetNegativeButton("CANCEL", delegate {
                            });
                            builder.SetCancelable(false);
                            // Create rather than Show, so the instance can be stored before it is
                            // displayed.
                            confirmationDismissProgressDialog = builder.Create();
                            confirmationDismissProgressDialog.Show();
                        }
                    };
                    
                    commandProgressDialog.Show();
                }
            }
            catch (Exception)
            {
                // dialog cleanup safety
                
                if (confirmationDismissProgressDialog != null)
                {
                    // Clears the confirmation first, then the command dialog, mirroring the setup
                    // order.
                    if (confirmationDismissProgressDialog.IsShowing)
                    {
                        confirmationDismissProgressDialog.Dismiss();
                    }
                    
                    confirmationDismissProgressDialog.Dispose();
                    confirmationDismissProgressDialog = null;
                }
                
                if (commandProgressDialog != null)
                {
                    if (commandProgressDialog.IsShowing)
                    {
                        commandProgressDialog.Dismiss();
                    }
                    
                    commandProgressDialog.Dispose();
                    commandProgressDialog = null;
                }
            }
        }

        /// <summary>
        /// Cancels the loading command progress dialog.
        /// </summary>
        public static void CancelLoadingCommandProgressDialog()
        {
            // The confirmation is closed regardless of whether the command dialog is still
            // showing.
            if (confirmationDismissProgressDialog != null)
            {
                if (confirmationDismissProgressDialog.IsShowing)
                {
                    confirmationDismissProgressDialog.Dismiss();
                }
                
                confirmationDismissProgressDialog.Dispose();
                confirmationDismissProgressDialog = null;
            }


            // A command dialog that is hidden but still referenced stays in the field until the
            // next ShowLoadingCommandProgressDialog disposes it.
            if (commandProgressDialog == null || !commandProgressDialog.IsShowing)
                return;
            
            commandProgressDialog.Cancel();
            commandProgressDialog.Dispose();
            commandProgressDialog = null;
        }
    }
}
