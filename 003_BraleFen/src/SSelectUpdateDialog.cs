/*
 * Shows the download server's firmware or software versions as a tappable list, and sends the
 * chosen one after a second, confirming dialog. The list rows are built in the same order as
 * versionList, so the row index the tap handler receives picks the matching entry. VersionOnClick
 * then builds the confirmation on the activity it has kept. That dialog's UPDATE button sends the
 * firmware or software update command with the version's url, then shows a progress dialog on that
 * activity. updateType, fixed at construction, chooses the title, the message wording and which
 * command is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Lists the versions offered on the download server; choosing one and confirming sends the
    /// gateway the update command with that version's url. The reply is handled by the screen
    /// below, as for its own update checks.
    /// </summary>
    public class SSelectUpdateDialog : DialogFragment
    {
        /// <summary>
        /// Chooses the list title, the confirmation wording and which of the two update commands is
        /// sent.
        /// </summary>
        public enum EUpdateType
        {
            Firmware,
            Software
        }

        private readonly List<CalvonexUpdateVersionInfo> versionList;
        private readonly EUpdateType updateType;

        public SSelectUpdateDialog(List<CalvonexUpdateVersionInfo> versionList, EUpdateType updateType)
        {
            this.versionList = versionList;
            this.updateType = updateType;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                builder.SetTitle(updateType == EUpdateType.Firmware ? "Firmware Versions" : "Software Versions");
                // Each row keeps the index of its version: tapping the third row gives args.Which
                // 2 in VersionOnClick, which reads versionList[2].
                var items = versionList.Select(v => string.Format("Version {0}: {1}", v.version, v.note)).ToList();
                builder.SetAdapter(
                    new ArrayAdapter<string>(Activity, Android.Resource.Layout.SelectDialogItem, items), VersionOnClick);
                // A null handler means CANCEL only dismisses the list; nothing is sent.
                builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>)null);

                return builder.Create();
            }
        }

        private void VersionOnClick(object sender, DialogClickEventArgs args)
        {
            var versionInfo = versionList[args.Which];
            // The dialog closes on the tap, so the activity is kept for the confirmation.
            var activity = Activity;

            var contextThemeWrapper = new ContextThemeWrapper(activity, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            builder.SetTitle("UPDATE");
            // For a firmware entry with version "2.1" the message reads "Update the gateway
            // firmware to version 2.1?".
            builder.SetMessage(string.Format("Update the gateway {0} to version {1}?",
                updateType == EUpdateType.Firmware ? "firmware" : "software", versionInfo.version));
            // The handler captures versionInfo and the saved activity, so it still works after
            // this fragment has closed.
            builder.SetNeutralButton("UPDATE", (o, eventArgs) =>
            {
                if (updateType == EUpdateType.Firmware)
                {
                    CalvonexGlobalComponents.Client.SendCommand(
                        CalvonexCommands.UpdateGatewayFirmwareCommand(versionInfo.url), false, -1);
                    // The progress dialog goes on the saved activity, not on this fragment, which
                    // is already gone by now.
                    SDialogHandler.ShowConnectDialog(activity, "Updating Firmware", true);
                }
                else
                {
                    CalvonexGlobalComponents.Client.SendCommand(
                        CalvonexCommands.UpdateDaemonSoftwareCommand(versionInfo.url), false, -1);
                    SDialogHandler.ShowConnectDialog(activity, "Updating Software.", true);
                }
            });
            builder.SetNegativeButton("CANCEL", (EventHandler<DialogClickEventArgs>)null);
            // Back or an outside tap can't close the confirmation, so it ends only through UPDATE
            // or CANCEL.
            builder.SetCancelable(false);
            builder.Show();
        }
    }
}
