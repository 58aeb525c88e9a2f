/*
 * Dialog that edits the demo login's connection details. OnCreateDialog inflates the layout, fills
 * the four fields from the BackdoorLoginInfo passed to the constructor, and builds a dialog with
 * SAVE and CANCEL buttons. SAVE copies the fields back into that same object, so the caller sees
 * the new values through its own reference. CANCEL changes nothing.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using BraleFen;

namespace FenbeTra.Source.Demo
{
    /// <summary>
    /// Edits the demo login's host, port, user and password. SAVE writes them into the given
    /// BackdoorLoginInfo, which the login screen's demo button connects with.
    /// </summary>
    public class DemoSettingsDialog : DialogFragment
    {
        /// <summary>
        /// Shared with the caller and written in place. It may be null, in which case the fields
        /// start empty and SAVE does nothing.
        /// </summary>
        private readonly BackdoorLoginInfo backdoorInfo;

        private EditText HostEditText { get; set; }
        private EditText PortEditText { get; set; }
        private EditText UserEditText { get; set; }
        private EditText PasswordEditText { get; set; }

        public DemoSettingsDialog(BackdoorLoginInfo backdoorInfo)
        {
            this.backdoorInfo = backdoorInfo;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var view = Activity.LayoutInflater.Inflate(Resource.Layout.DemoSettingsDialog, null))
            {
                HostEditText = view.FindViewById<EditText>(Resource.Id.DemoSettingsHostEditText);
                PortEditText = view.FindViewById<EditText>(Resource.Id.DemoSettingsPortEditText);
                UserEditText = view.FindViewById<EditText>(Resource.Id.DemoSettingsUserEditText);
                PasswordEditText = view.FindViewById<EditText>(Resource.Id.DemoSettingsPasswordEditText);

                if (backdoorInfo != null)
                {
                    HostEditText.Text = backdoorInfo.hostname;
                    // A port with no value shows as an empty field rather than a number.
                    PortEditText.Text = backdoorInfo.port.HasValue ? backdoorInfo.port.Value.ToString() : string.Empty;
                    UserEditText.Text = backdoorInfo.username;
                    PasswordEditText.Text = backdoorInfo.password;
                }

                builder.SetTitle("Demo Settings");
                builder.SetView(view);
                // Back presses and outside taps do not dismiss the dialog, so it closes only
                // through its buttons.
                builder.SetCancelable(false);
                builder.SetPositiveButton("SAVE", SaveButtonOnClick);
                // A null handler lets CANCEL just close the dialog; the cast selects the overload
                // that takes an EventHandler.
                builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>)null);

                return builder.Create();
            }
        }

        private void SaveButtonOnClick(object sender, DialogClickEventArgs args)
        {
            // Without an info object there is nothing to keep the values in.
            if (backdoorInfo == null)
                return;

            int port;
            // Host and user are trimmed, but the password is stored exactly as typed.
            backdoorInfo.hostname = HostEditText.Text.Trim();
            // A port that is not a number is left unset.
            backdoorInfo.port = int.TryParse(PortEditText.Text.Trim(), out port) ? port : (int?)null;
            backdoorInfo.username = UserEditText.Text.Trim();
            backdoorInfo.password = PasswordEditText.Text;
        }
    }
}
