/*
 * Lists wireless alarm sensors for a given wireless alarm. OnCreateDialog copies the global sensor
 * list, leaving out entries whose Model is 130, into list items shown by an SWASensorListAdapter
 * built with WirelessAlarm. While the dialog is started, it listens for BBReply events. A
 * SetIOInterfacePropSensorList reply closes the host activity's dialog if it is showing, then pops
 * a SUCCESS or ERROR alert.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Preferences;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Timer = System.Timers.Timer;

namespace BraleFen
{
    public class SWASensorListPropertiesDialog 
        : DialogFragment
        , INetworkEvents

    {
        /// <summary>
        /// Set only by the two-argument constructor and handed to the list adapter.
        /// </summary>
        private CalvonexWirelessAlarm WirelessAlarm { get; set; }

        private Preference WASensorListPreference { get; set; }

        /// <summary>
        /// Rebuilt from scratch each time OnCreateDialog runs.
        /// </summary>
        private List<IAdvancedListComponent> SensorZoneData { get; set; }

        private ListView SensorListView { get; set; }

        public SWASensorListPropertiesDialog()
        {
        }
        
        public SWASensorListPropertiesDialog(CalvonexWirelessAlarm wirelessAlarm, Preference preference)
        {
            WirelessAlarm = wirelessAlarm;
            WASensorListPreference = preference;
        }
        
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.WASensorListPropertiesDialog, null))
            {
                SensorZoneData = new List<IAdvancedListComponent>();

                // i is the position in the global SensorList, not in SensorZoneData, so skipped
                // sensors leave gaps. For example, if entry 1 is skipped, the items carry indices
                // 0, 2, 3.
                for (var i = 0; i < CalvonexGlobalComponents.SmartDataHandler.SensorList.Count; i++)
                {
                    if (CalvonexGlobalComponents.SmartDataHandler.SensorList[i].Model == 130)
                        continue;

                    var sliderData = CalvonexGlobalComponents.SmartDataHandler.SensorList[i];
                    // Row text is the name, the user serial, floor and location joined by a space,
                    // and "Zone " followed by the area value.
                    SensorZoneData.Add(SWASensorListDataItem.Create(sliderData, i, sliderData.Name, sliderData.UserSerialNo, string.Format("{0} {1}", sliderData.FloorName, sliderData.LocationName),
                        "Zone " + sliderData.Area, "", Activity));
                }

                SensorListView = dialogView.FindViewById<ListView>(Resource.Id.WA_SensorList_ListView);
                SensorListView.Adapter = new SWASensorListAdapter(Activity, SensorZoneData, WirelessAlarm);
                builder.SetView(dialogView);
                builder.SetTitle("WA Sensor List");
                builder.SetPositiveButton("OK", (IDialogInterfaceOnClickListener)null);
                builder.SetNegativeButton("Cancel", (IDialogInterfaceOnClickListener)null);
                builder.SetCancelable(false);
                return builder.Create();
            }
        }

        /// <summary>
        /// Disposes the adapter before the list view that holds it; requires OnCreateDialog to have
        /// set SensorListView.
        /// </summary>
        public override void OnDestroy()
        {
            SensorListView.Adapter.Dispose();
            SensorListView.Adapter = null;
            SensorListView.Dispose();
            SensorListView = null;

            base.OnDestroy();
        }

        public override void OnStart()
        {
            base.OnStart();

            // The subscription follows the started state: it is added here and removed in OnStop,
            // so replies that arrive while the dialog is stopped are not handled.
            ReRegisterEvents();
        }

        public override void OnStop()
        {
            base.OnStop();
            RemoveNetworkEvents();
        }

        #region Methods & Helpers

        #region Methods

        #region INetworkEvent - Implementations

        public void ReRegisterEvents()
        {
            // Removing before adding keeps a single BBReply subscription across restarts.
            RemoveNetworkEvents();
            AddNetworkEvents();
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
        }

        #endregion


        #endregion

        #region Helpers

        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            // Handling, including showing the result alert, is moved onto the UI thread. Commands
            // other than SetIOInterfacePropSensorList are ignored.
            Activity.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "SetIOInterfacePropSensorList":
                        ClientOnSetIOInterfacePropSensorList(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        private void ClientOnSetIOInterfacePropSensorList(bool reply, bool? status, string message)
        {
            //Dismiss progress dialog
            var propPreferenceActivity = Activity as SWAPropPreferenceActivity;
            if (propPreferenceActivity != null)
            {
                if (propPreferenceActivity.Dialog != null && propPreferenceActivity.Dialog.IsShowing)
                {
                    propPreferenceActivity.Dialog.Dismiss();
                }
            }

            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // No reply gives ERROR with fixed text. A reply with status false gives ERROR with
                // the message passed in. A reply with status true or null counts as SUCCESS.
                if (reply)
                {
                    if(status != null)
                    {
                        if (status.Value == false)
                        {
                            builder.SetTitle("ERROR");
                            builder.SetMessage(message);
                        }
                        else
                        {
                            builder.SetTitle("SUCCESS");
                            builder.SetMessage("Wireless Alarm Sensor Zone List has been configured!");
                        }
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless Alarm Sensor Zone List has been configured!");
                    }
                }
                else
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage("Could not getting a reply from Gateway");
                }

                builder.SetPositiveButton("OK", (IDialogInterfaceOnClickListener)null);
                builder.SetCancelable(false);
                // Show builds and displays a new alert on top of this dialog.
                builder.Show();
            }
        }

        #endregion

        #endregion
    }
}
