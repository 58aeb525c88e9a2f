/*
 * Shows the entries in CalvonexLog.ConsoleLogs as colored HTML lines inside a dialog that cannot
 * be cancelled. The dialog has buttons to close it, to redraw the list, and to open a menu that
 * clears the log or writes it to a file. OnCreateDialog inflates the layout, keeps its views in
 * properties and wires the click handlers. DisplayConsoleMessages and DumpConsoleLogs each walk
 * the same shared log list and format each entry from its timestamp, sender type and message.
 * Clearing asks for YES/NO confirmation before it empties both the shared log and the text view,
 * and OnDestroy releases the views that OnCreateDialog stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Console = System.Console;
using Exception = System.Exception;
using Java.Lang;
using Newtonsoft.Json.Linq;
using FenbeTra.API;

namespace BraleFen
{
    public class SConsoleDialog : DialogFragment
    {
        /// <summary>
        /// These view references are set only in OnCreateDialog and stay null until then; OnDestroy
        /// disposes them and sets them back to null.
        /// </summary>
        private TextView DialogTitle { get; set; }
        private TextView DialogMessage { get; set; }
        private Button DialogPositiveButton { get; set; }
        private ImageButton DialogRefreshButton { get; set; }
        private ImageButton DialogOverflowButton { get; set; }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The theme wrapper, builder, inflated view and movement method are released when the
            // method returns, after Create has already built the dialog from them.
            using (ContextThemeWrapper contextThemeWrapper = new ContextThemeWrapper(Activity, 16973939))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper, Resource.Style.CalvonexAlertDialogstyle))
            using (var view = Activity.LayoutInflater.Inflate(Resource.Layout.Calvonex_Console_Dialog_Layout, null))
            using (ScrollingMovementMethod scrollingMovementMethod = new ScrollingMovementMethod())
            {
                DialogTitle = view.FindViewById<TextView>(Resource.Id.CalvonexDialogTitle);
                DialogMessage = view.FindViewById<TextView>(Resource.Id.CalvonexDialogMessage);
                DialogPositiveButton = view.FindViewById<Button>(Resource.Id.CalvonexDialogPositiveButton);
                DialogRefreshButton = view.FindViewById<ImageButton>(Resource.Id.CalvonexDialogRefreshButton);
                DialogOverflowButton = view.FindViewById<ImageButton>(Resource.Id.CalvonexDialogOverflowButton);

                DialogTitle.Text = "CONSOLE LOG";

                // A scrolling movement method lets the TextView scroll its own content, and bottom
                // gravity keeps a short log against the bottom edge, where new entries are
                // appended.
                DialogMessage.MovementMethod = scrollingMovementMethod;
                DialogMessage.Gravity = GravityFlags.Bottom;
                // The text is filled once here, so entries logged later show up only when the
                // refresh button calls this again.
                DisplayConsoleMessages(DialogMessage);

                DialogPositiveButton.Click += (sender, args) => Dialog.Dismiss();
                // Refresh rebuilds the whole text from the current log rather than appending only
                // the new entries.
                DialogRefreshButton.Click += (sender, args) => DisplayConsoleMessages(DialogMessage);
                DialogOverflowButton.Click += DialogOverflowButtonOnClick;

                builder.SetView(view);
                // With cancelling turned off, the back button and outside touches leave the dialog
                // open, so it closes through the positive button's Dismiss.
                builder.SetCancelable(false);

                return builder.Create();
            }
        }

        /// <summary>
        /// Returns early if the sender is not an ImageButton or if
        /// AndroidModalHandler.HasMultiClick reports a repeated click. Otherwise it shows a popup
        /// menu whose item ids 1 and 2 choose clearing and dumping.
        /// </summary>
        private void DialogOverflowButtonOnClick(object sender, EventArgs eventArgs)
        {
            var button = sender as ImageButton;
            if (button == null || AndroidModalHandler.HasMultiClick(button))
                return;

            using (PopupMenu popup = new PopupMenu(Activity, button))
            {
                popup.Menu.Add(0, 1, 1, "Clear Console Log");
                popup.Menu.Add(0, 2, 2, "Dump Console Log");

                popup.MenuItemClick += (o, args) =>
                {
                    // The ids here match the ones passed to Menu.Add; any other id falls through
                    // and does nothing.
                    switch (args.Item.ItemId)
                    {
                        case 1:
                            var contextThemeWrapper = new ContextThemeWrapper(Activity, 16973939);
                            var cbuilder = new AlertDialog.Builder(contextThemeWrapper);
                            cbuilder.SetTitle("CONFIRMATION");
                            cbuilder.SetMessage("Are you sure to clear the console messages?");
                            // Only YES clears the log. NO has a null handler, so it just closes
                            // the confirmation.
                            cbuilder.SetPositiveButton("YES", (sender1, clickEventArgs) => ClearConsoleMessages(DialogMessage));
                            cbuilder.SetNegativeButton("NO", (EventHandler<DialogClickEventArgs>)null);
                            cbuilder.SetCancelable(false);
                            cbuilder.Show();
                            break;
                        case 2:
                            DumpConsoleLogs();
                            break;
                    }
                };

                popup.Show();
            }
        }

        /// <summary>
        /// Builds one plain-text line per log entry, in list order, with a type label where the
        /// display uses a color, for example "WARN: &lt; 03.42.07.1234 &gt; [ Foo.cs ] message".
        /// Because "hh" is a 12-hour field with no AM/PM marker, 15:42 prints as 03. An entry type
        /// the switch does not handle throws ArgumentOutOfRangeException before any file is
        /// written.
        /// </summary>
        private void DumpConsoleLogs()
        {
            var consoleLogs = CalvonexLog.ConsoleLogs;
            List<string> logs = new List<string>();
            foreach (var log in consoleLogs)
            {
                switch (log.type)
                {
                    case ELogType.Log:
                        // The sender's runtime type name has ".cs" appended. A null sender would
                        // make GetType throw a NullReferenceException.
                        logs.Add(string.Format("{0}: < {1} > [ {2} ] {3}", "LOG",
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message));
                        break;
                    case ELogType.ToGateway:
                        logs.Add(string.Format("{0}: < {1} > [ {2} ] {3}", "ToGateway",
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message));
                        break;
                    case ELogType.FromGateway:
                        logs.Add(string.Format("{0}: < {1} > [ {2} ] {3}", "FromGateway",
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message));
                        break;
                    case ELogType.Warn:
                        logs.Add(string.Format("{0}: < {1} > [ {2} ] {3}", "WARN",
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message));
                        break;
                    case ELogType.Error:
                        logs.Add(string.Format("{0}: < {1} > [ {2} ] {3}", "ERROR",
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            DateTime now = DateTime.Now;
            // Date and time parts are not zero-padded, so 5 Mar 2024 09:07:03 gives
            // "CALVONEX_DEBUG_TEXT_2024-3-5_973"; two different times can yield the same name.
            string filename = string.Format("CALVONEX_DEBUG_TEXT_{0}-{1}-{2}_{3}{4}{5}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

            // This receives the base name and the extension "log", and it runs before the write,
            // which reads FileWriter.filepath.
            AndroidFileWriter.SetFilepath(filename, "log");

            // Any exception from the write, such as an IO or access failure, is caught and shown
            // in a toast instead of propagating.
            try
            {
                // WriteAllLines creates the file or replaces an existing one, so a name collision
                // overwrites the earlier dump.
                File.WriteAllLines(FileWriter.filepath, logs.ToArray());
                Toast.MakeText(Activity, string.Format("Console Log has been dumped to file: \"{0}.log\"", filename), ToastLength.Short).Show();
            }
            catch (Exception e)
            {
                Toast.MakeText(Activity, "Dump Failed. Reason: " + e.Message, ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Returns without touching the shared log if the view is null. Otherwise it empties
        /// CalvonexLog, blanks the displayed text and confirms with a toast.
        /// </summary>
        private void ClearConsoleMessages(TextView dialogMessage)
        {
            if (dialogMessage == null) return;

            CalvonexLog.ClearLog();

            dialogMessage.Text = string.Empty;

            Toast.MakeText(Activity, "Console Messages has been cleared", ToastLength.Short).Show();
        }

        /// <summary>
        /// Rebuilds the full HTML string on every call. Each entry adds a &lt;br&gt; and then its
        /// line wrapped in a font tag whose color follows the entry type: white for log, yellow for
        /// to-gateway, green for from-gateway, orange for warn and red for error. An empty log
        /// leaves the text as an empty string, so the view goes blank. An unknown type throws
        /// before the view is updated.
        /// </summary>
        private void DisplayConsoleMessages(TextView dialogMessage)
        {
            if (dialogMessage == null) return;

            var consoleLogs = CalvonexLog.ConsoleLogs;

            string text = string.Empty;

            foreach (var log in consoleLogs)
            {
                switch (log.type)
                    {
                        case ELogType.Log:
                            text = string.Format("{0}<br> <font color=\"#FFFFFF\"> < {1} > [ {2} ] {3}</font>", text,
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message);
                            break;
                        case ELogType.ToGateway:
                            text = string.Format("{0}<br> <font color=\"#FFFF00\"> < {1} > [ {2} ] {3}</font>", text,
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message);
                            break;
                        case ELogType.FromGateway:
                            text = string.Format("{0}<br> <font color=\"#00FF00\"> < {1} > [ {2} ] {3}</font>", text,
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message);
                            break;
                        case ELogType.Warn:
                            text = string.Format("{0}<br> <font color=\"#CA5100\"> < {1} > [ {2} ] {3}</font>", text,
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message);
                            break;
                        case ELogType.Error:
                            text = string.Format("{0}<br> <font color=\"#FF0000\"> < {1} > [ {2} ] {3}</font>", text,
                                log.timeStamp.ToString("hh.mm.ss.ffff", CultureInfo.InvariantCulture),
                                log.sender.GetType().Name + ".cs", log.message);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
            }
            // Html.FromHtml turns the accumulated markup into styled text, so the font colors show
            // instead of the raw tags.
            dialogMessage.SetText(Html.FromHtml(text), TextView.BufferType.Normal);
        }

        /// <summary>
        /// Disposes each stored view wrapper and clears its property before the base call. This
        /// depends on OnCreateDialog having set all five.
        /// </summary>
        public override void OnDestroy()
        {
            DialogTitle.Dispose();
            DialogTitle = null;
            DialogMessage.Dispose();
            DialogMessage = null;
            DialogPositiveButton.Dispose();
            DialogPositiveButton = null;
            DialogRefreshButton.Dispose();
            DialogRefreshButton = null;
            DialogOverflowButton.Dispose();
            DialogOverflowButton = null;
            base.OnDestroy();
        }

        public override void OnStart()
        {
            base.OnStart();
        }
    }
}
