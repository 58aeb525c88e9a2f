/*
 * Shows the smart switches of one gateway as a sectioned list: a header for each smart switch
 * followed by a row for each of its inner switches. OnStart finds the views, subscribes to the
 * shared client's DisplayData, UpdateData and DeviceTimedOut events and renders
 * CalvonexGlobalComponents.SmartDataHandler through DisplayList. Live renders also write the smart
 * switch list to a SmartSwitch JSON file through FileWriter. The timed-out handler reads that file
 * back and marks every switch as timed out before rebuilding the rows. OnStop detaches the button
 * and network handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen {
    public class SSwitchSubFragment : SSubFragment {
        public TextView SubtitleTextView { get; set; }
        public ListView SwitchList { get; set; }
        public RelativeLayout NoSwitchLayout { get; set; }
        public Button AddSwitchButton { get; set; }
        /// <summary>
        /// Flat list of sections and items; for two smart switches holding 2 and 1 switches it
        /// becomes [section 0, item 0/0, item 0/1, section 1, item 1/0], five entries.
        /// </summary>
        public List<IAdvancedListComponent> SwitchData { get; set; }

        /// <summary>
        /// Taken from the "gatewayPosition" argument in OnCreate and passed to every section and
        /// item.
        /// </summary>
        public int gatewayPosition;

        public override void OnCreate (Bundle savedInstanceState) {
            base.OnCreate (savedInstanceState);
            // Arguments must be set before creation; Bundle.GetInt yields 0 when the key is
            // missing.
            gatewayPosition = Arguments.GetInt ("gatewayPosition");
            SwitchData = new List<IAdvancedListComponent> ();
        }

        public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            return inflater.Inflate (Resource.Layout.SwitchSubFragment, container, false);
        }

        public override void OnStart () {
            base.OnStart ();

            // Views are looked up on each start, so handlers check SwitchList for null before use.
            SubtitleTextView = View.FindViewById<TextView> (Resource.Id.SwitchSubtitle);
            SwitchList = View.FindViewById<ListView> (Resource.Id.SwitchListView);
            NoSwitchLayout = View.FindViewById<RelativeLayout>(Resource.Id.NoSwitchLayout);
            AddSwitchButton = View.FindViewById<Button> (Resource.Id.AddSwitchButton);

            // Starts in the empty state until DisplayList or ClientOnUpdateData finds smart
            // switches.
            SwitchList.Visibility = ViewStates.Gone;
            NoSwitchLayout.Visibility = ViewStates.Visible;

            // Removing first keeps a single subscription per handler across repeated starts;
            // removing an unattached handler does nothing.
            RemoveNetworkEvents ();

            AddNetworkEvents ();

            AddSwitchButton.Click -= AddSwitchButtonOnClick;
            AddSwitchButton.Click += AddSwitchButtonOnClick;

            // Any exception from this first render is discarded, leaving the empty state until an
            // event refreshes the list.
            try {
                DisplayList (CalvonexGlobalComponents.SmartDataHandler);
            } catch (Exception) {
            }
        }

        private void AddSwitchButtonOnClick (object sender, EventArgs eventArgs) {
            var button = sender as Button;
            // Ignores the click when the sender is not a Button or
            // AndroidModalHandler.HasMultiClick reports a repeat tap on it.
            if (button == null || AndroidModalHandler.HasMultiClick (button))
                return;

            StartActivity (new Intent (Activity, typeof (SAddSmartSwitchActivity)));
        }

        private void RemoveNetworkEvents () {
            CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayData;
            CalvonexGlobalComponents.Client.EventManager.UpdateData -= ClientOnUpdateData;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;

        }

        private void AddNetworkEvents () {
            CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayData;
            CalvonexGlobalComponents.Client.EventManager.UpdateData += ClientOnUpdateData;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;

        }

        /// <summary>
        /// Same cache reload as ClientOnDeviceTimedOut, with every switch flagged as timed out.
        /// </summary>
        private void ClientOnConnectionFailed (object sender, ConnectionFailedHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                if (SwitchList == null)
                    return;
                if (SwitchList.Adapter == null)
                    return;
                if (SwitchData == null)
                    return;
                AndroidFileWriter.SetFilepath ("SmartSwitch", "json");
                List<CalvonexSmartSwitch> loadSmartSwitchList = FileWriter.LoadFile<List<CalvonexSmartSwitch>> ();
                if (loadSmartSwitchList == null)
                    return;
                if (loadSmartSwitchList.Count <= 0) {
                    Android.Widget.Toast.MakeText (Activity, "There is no switch in the gateway", ToastLength.Short).Show ();
                    return;
                }
                SwitchData.Clear ();
                for (int i = 0; i < loadSmartSwitchList.Count; i++) {
                    SwitchData.Add (SSwitchDataSection.Create (loadSmartSwitchList [i], gatewayPosition));
                    for (int j = 0; j < loadSmartSwitchList [i].SwitchList.Count; j++) {
                        loadSmartSwitchList [i].SwitchList [j].Timeout = true;
                        loadSmartSwitchList [i].SwitchList [j].SmartSwitch = loadSmartSwitchList [i];
                        SwitchData.Add (SSwitchDataItem.Create (loadSmartSwitchList [i].SwitchList [j], gatewayPosition, i, j));
                    }
                }
                ((SSwitchListAdapter)SwitchList.Adapter).UpdateData (SwitchData);
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetInvalidated ();
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetChanged ();
            });
        }

        /// <summary>
        /// Marshals to the UI thread and returns until an adapter exists, then rebuilds the rows
        /// from the SmartSwitch JSON file written by DisplayList and ClientOnUpdateData.
        /// </summary>
        private void ClientOnDeviceTimedOut (object sender, DeviceTimedOutHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                if (SwitchList == null)
                    return;
                if (SwitchList.Adapter == null)
                    return;
                if (SwitchData == null)
                    return;
                AndroidFileWriter.SetFilepath ("SmartSwitch", "json");
                List<CalvonexSmartSwitch> loadSmartSwitchList = FileWriter.LoadFile<List<CalvonexSmartSwitch>> ();
                if (loadSmartSwitchList == null)
                    return;
                // An empty cache shows a toast and keeps the current rows.
                if (loadSmartSwitchList.Count <= 0) {
                    Android.Widget.Toast.MakeText (Activity, "There is no switch in the gateway", ToastLength.Short).Show ();
                    return;
                }
                SwitchData.Clear ();
                for (int i = 0; i < loadSmartSwitchList.Count; i++) {
                    SwitchData.Add (SSwitchDataSection.Create (loadSmartSwitchList [i], gatewayPosition));
                    for (int j = 0; j < loadSmartSwitchList [i].SwitchList.Count; j++) {
                        // Each cached switch is flagged Timeout and given its parent as
                        // SmartSwitch before its row is built.
                        loadSmartSwitchList [i].SwitchList [j].Timeout = true;
                        loadSmartSwitchList [i].SwitchList [j].SmartSwitch = loadSmartSwitchList [i];
                        SwitchData.Add (SSwitchDataItem.Create (loadSmartSwitchList [i].SwitchList [j], gatewayPosition, i, j));
                    }
                }
                ((SSwitchListAdapter)SwitchList.Adapter).UpdateData (SwitchData);
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetInvalidated ();
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetChanged ();
            });
        }

        /// <summary>
        /// Unlike the timed-out handler, this one creates the adapter itself when none exists, so
        /// an update arriving before the first render still fills the list.
        /// </summary>
        private void ClientOnUpdateData (object sender, UpdateDataHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                if (SwitchList == null)
                    return;
                if (SwitchData == null)
                    return;
                if (SwitchList.Adapter == null)
                    SwitchList.Adapter = new SSwitchListAdapter (Activity, SwitchData);
                // With no smart switches it only shows a toast; rows and visibility from the
                // previous render stay as they are.
                if (args.SmartData.SmartSwitchList.Count <= 0) {
                    Android.Widget.Toast.MakeText (Activity, "There is no switch in the gateway", ToastLength.Short).Show ();
                    return;
                }
                SwitchData.Clear ();
                for (int i = 0; i < args.SmartData.SmartSwitchList.Count; i++) {
                    SwitchData.Add (SSwitchDataSection.Create (args.SmartData.SmartSwitchList [i], gatewayPosition));
                    for (int j = 0; j < args.SmartData.SmartSwitchList [i].SwitchList.Count; j++) {
                        // Each inner switch gets its parent set before its row is built; Timeout
                        // is not changed here.
                        args.SmartData.SmartSwitchList [i].SwitchList [j].SmartSwitch = args.SmartData.SmartSwitchList [i];
                        SwitchData.Add (SSwitchDataItem.Create (args.SmartData.SmartSwitchList [i].SwitchList [j], gatewayPosition, i, j));
                    }
                }

                SwitchList.Visibility = ViewStates.Visible;
                NoSwitchLayout.Visibility = ViewStates.Gone;
                ((SSwitchListAdapter)SwitchList.Adapter).UpdateData (SwitchData);
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetInvalidated ();
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetChanged ();

                // Writes the incoming list to the SmartSwitch JSON file that the timed-out handler
                // reads back.
                AndroidFileWriter.SetFilepath ("SmartSwitch", "json");
                FileWriter.SaveFile<List<CalvonexSmartSwitch>> (args.SmartData.SmartSwitchList);
                string temp = FileWriter.filepath;
                List<CalvonexSmartSwitch> loadSmartSwitchList = FileWriter.LoadFile<List<CalvonexSmartSwitch>> ();
                return;
            });
        }

        /// <summary>
        /// Used by OnStart and the DisplayData handler; a null handler leaves everything unchanged,
        /// and the rows are built before SwitchList is checked.
        /// </summary>
        private void DisplayList (CalvonexSmartDataHandler smartData) {
            if (smartData == null)
                return;
            SwitchData.Clear ();
            for (int i = 0; i < smartData.SmartSwitchList.Count; i++) {
                SwitchData.Add (SSwitchDataSection.Create (smartData.SmartSwitchList [i], gatewayPosition));
                for (int j = 0; j < smartData.SmartSwitchList [i].SwitchList.Count; j++) {
                    SwitchData.Add (SSwitchDataItem.Create (smartData.SmartSwitchList [i].SwitchList [j], gatewayPosition, i, j));
                }
            }
            // Set before the SwitchList check, so the subtitle updates even when the list view is
            // missing.
            SubtitleTextView.Text = "Gateway " + gatewayPosition;
            if (SwitchList == null)
                return;
            // An empty list shows the empty panel and returns before the save below, so the file
            // keeps the last non-empty list.
            if (smartData.SmartSwitchList.Count <= 0) {
                SwitchList.Visibility = ViewStates.Gone;
                NoSwitchLayout.Visibility = ViewStates.Visible;
                return;
            } else {
                SwitchList.Visibility = ViewStates.Visible;
                NoSwitchLayout.Visibility = ViewStates.Gone;
            }
            // The adapter is created on the first non-empty render; later renders reuse it through
            // UpdateData and both notify calls.
            if (SwitchList.Adapter == null)
                SwitchList.Adapter = new SSwitchListAdapter (Activity, SwitchData);
            else {
                ((SSwitchListAdapter)SwitchList.Adapter).UpdateData (SwitchData);
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetInvalidated ();
                ((SSwitchListAdapter)SwitchList.Adapter).NotifyDataSetChanged ();
            }
            // Reached only after a non-empty list was shown; this cache feeds the timed-out
            // handler.
            AndroidFileWriter.SetFilepath ("SmartSwitch", "json");
            FileWriter.SaveFile<List<CalvonexSmartSwitch>> (smartData.SmartSwitchList);
        }

        private void TestFileWriting () {
            AndroidFileWriter.SetFilepath ("SmartSwitch", "json");
            string temp = FileWriter.filepath;
            List<CalvonexSmartSwitch> smartSwitchList = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList;
            FileWriter.SaveFile<List<CalvonexSmartSwitch>> (smartSwitchList);
            List<CalvonexSmartSwitch> loadSmartSwitchList = FileWriter.LoadFile<List<CalvonexSmartSwitch>> ();
        }

        /// <summary>
        /// Re-renders from the event's data on the UI thread.
        /// </summary>
        private void ClientOnDisplayData (object sender, DisplayDataHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                DisplayList (args.Data);
            });
        }

        /// <summary>
        /// Undoes what OnStart attached, including the click handler, which OnStart adds again on
        /// the next start.
        /// </summary>
        public override void OnStop () {
            base.OnStop ();
            AddSwitchButton.Click -= AddSwitchButtonOnClick;
            RemoveNetworkEvents ();
        }
    }
}
