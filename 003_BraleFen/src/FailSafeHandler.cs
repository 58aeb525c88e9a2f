using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using OS = Android.OS;

namespace BraleFen
{
    /// <summary>
    /// This will handle all Fatal Exception on whole App.
    /// </summary>
    public static class FailSafeHandler
    {
        /// <summary>
        /// This will allows the App still can continue if the user try ignore the informative messages.
        /// </summary>
        public static void OpenFailSafeDialog(Context context, Exception ex)
        {
            using (var cw = new ContextThemeWrapper(context, global::Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(cw))
            {
                builder.SetTitle("FATAL ERROR");
                var msg = String.Format(
                    "An Error in this app has caused the app to shut down. Below are the error that has been occured.\n\n");
                msg += String.Format("Error Message: {0}\n\n", ex.Message);
                msg += String.Format("Stack Trace: {0}", ex.StackTrace);
                builder.SetMessage(msg);
                // Not cancelable, so Back and outside touches do nothing; EXIT is the only way out
                // of this dialog.
                builder.SetCancelable(false);
                // EXIT rethrows the exception from the click handler, so it propagates only after
                // the user has seen the message and stack trace.
                builder.SetPositiveButton("EXIT", (object sender, DialogClickEventArgs args) => { throw ex; });
                builder.Show();
            }
        }
    }
}
