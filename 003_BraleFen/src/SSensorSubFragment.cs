/*
 * Shows the sensors of one gateway in a list, or an empty-state panel with an add button when
 * there are none. OnCreate reads the gateway position from the fragment arguments. OnStart finds
 * the views, subscribes to the shared client's event manager and renders
 * CalvonexGlobalComponents.SmartDataHandler through DisplayList. Later DisplayData, UpdateStatus
 * and DeviceTimedOut events rebuild SensorData on the UI thread and push it into the same
 * SSensorListAdapter; the timed-out path reads a cached JSON sensor list instead of live data.
 * OnStop unsubscribes from the network events.
 */
using System;
using System.Collections.Generic;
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
    public class SSensorSubFragment : SSubFragment {
        public TextView SubtitleTextView { get; set; }
        public ListView SensorList { get; set; }
        public RelativeLayout NoSensorLayout { get; set; }
        public Button AddSensorButton { get; set; }
        /// <summary>
        /// Created in OnCreate, then cleared and refilled in place by every render path before it
        /// is handed to the adapter.
        /// </summary>
        public List<IAdvancedListComponent> SensorData { get; set; }
        /// <summary>
        /// Read from the "gatewayPosition" argument; passed to every created item and shown in the
        /// subtitle.
        /// </summary>
        public int gatewayPosition;

        public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            return inflater.Inflate (Resource.Layout.SensorSubFragment, container, false);
        }

        public override void OnCreate (Bundle savedInstanceState) {
            base.OnCreate (savedInstanceState);
            // Arguments must be set before the fragment is created; Bundle.GetInt yields 0 when
            // the key is missing.
            gatewayPosition = Arguments.GetInt ("gatewayPosition");
            SensorData = new List<IAdvancedListComponent> ();
        }

        public override void OnStart () {
            base.OnStart ();

            // Views are looked up on each start rather than in OnCreateView, so the event handlers
            // below check them for null before use.
            SubtitleTextView = View.FindViewById<TextView> (Resource.Id.SensorSubtitle);
            SensorList = View.FindViewById<ListView> (Resource.Id.SensorListView);
            NoSensorLayout = View.FindViewById<RelativeLayout>(Resource.Id.NoSensorLayout);
            AddSensorButton = View.FindViewById<Button> (Resource.Id.AddSensorButton);

            // Starts in the empty state; DisplayList switches to the list only once it finds
            // sensors.
            SensorList.Visibility = ViewStates.Gone;
            NoSensorLayout.Visibility = ViewStates.Visible;

            // Removing before adding keeps a single subscription per handler across repeated
            // OnStart calls; removing a handler that is not attached does nothing.
            RemoveNetworkEvents ();
            AddNetworkEvents ();
            AddSensorButton.Click -= AddSensorButtonOnClick;
            AddSensorButton.Click += AddSensorButtonOnClick;

            // DisplayList throws when SensorList was not found; any exception from this first
            // render is discarded, leaving the empty state until a DisplayData event arrives.
            try {
                DisplayList (CalvonexGlobalComponents.SmartDataHandler);
            } catch (Exception) {
            }
        }

        private void AddSensorButtonOnClick (object sender, EventArgs eventArgs) {
            var button = sender as Button;
            // Ignores the click when the sender is not a Button or
            // AndroidModalHandler.HasMultiClick reports a repeat tap on it.
            if (button == null || AndroidModalHandler.HasMultiClick (button))
                return;

            StartActivity (new Intent (Activity, typeof (SAddWirelessSensorActivity)));
        }

        private void RemoveNetworkEvents () {
            CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayStatus;
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus -= ClientOnUpdateStatus;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
        }

        private void AddNetworkEvents () {
            CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayStatus;
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus += ClientOnUpdateStatus;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
        }

        private void ClientOnDeviceTimedOut (object sender, DeviceTimedOutHandlerArgs args) {
            // Marshals to the UI thread, since Android views may only be changed there; the checks
            // make this a no-op until DisplayList has attached an adapter.
            Activity.RunOnUiThread (() => {
                if (SensorList == null)
                    return;
                if (SensorList.Adapter == null)
                    return;
                if (SensorData == null)
                    return;
                // SetFilepath is called right before LoadFile to point FileWriter at the
                // WirelessSensor JSON cache.
                AndroidFileWriter.SetFilepath ("WirelessSensor", "json");
                List<CalvonexWirelessSensor> loadSmartSwitchList = FileWriter.LoadFile<List<CalvonexWirelessSensor>> ();
                // A null result leaves the current rows as they are; an empty list only shows a
                // toast.
                if (loadSmartSwitchList == null)
                    return;
                if (loadSmartSwitchList.Count <= 0) {
                    Android.Widget.Toast.MakeText (Activity, "There is no wireless sensors in the gateway", ToastLength.Short).Show ();
                    return;
                }
                // Unlike the live paths, no Model 130 filter is applied here, and each item gets
                // its index in the cached list.
                SensorData.Clear ();
                for (int i = 0; i < loadSmartSwitchList.Count; i++) {
                    SensorData.Add (SSensorDataItem.Create (loadSmartSwitchList [i], gatewayPosition, i));
                }
                ((SSensorListAdapter)SensorList.Adapter).UpdateData (SensorData);
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetInvalidated ();
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetChanged ();
            });
        }

        private void ClientOnUpdateStatus (object sender, UpdateStatusHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                if (SensorList == null)
                    return;
                if (SensorList.Adapter == null)
                    return;
                if (SensorData == null)
                    return;
                // The visibility choice uses the unfiltered count, taken before Model 130 entries
                // are dropped by the loop below.
                if (args.SmartData.SensorList.Count <= 0) {
                    SensorList.Visibility = ViewStates.Gone;
                    NoSensorLayout.Visibility = ViewStates.Visible;
                    return;
                } else {
                    SensorList.Visibility = ViewStates.Visible;
                    NoSensorLayout.Visibility = ViewStates.Gone;
                }
                SensorData.Clear ();
                // Model 130 entries are skipped but i stays the index in the source list: for
                // entries 0, 1, 2 with entry 1 at Model 130, items get indices 0 and 2.
                for (int i = 0; i < args.SmartData.SensorList.Count; i++) {
                    if (args.SmartData.SensorList [i].Model != 130)
                        SensorData.Add (SSensorDataItem.Create (args.SmartData.SensorList [i], gatewayPosition, i));
                }

                ((SSensorListAdapter)SensorList.Adapter).UpdateData (SensorData);
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetInvalidated ();
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetChanged ();
            });
        }

        /// <summary>
        /// Used by OnStart and the DisplayData handler; builds SensorData first, then sets subtitle
        /// and visibility, creating the adapter on the first call and refreshing it afterwards.
        /// </summary>
        private void DisplayList (CalvonexSmartDataHandler smartData) {
            SensorData.Clear ();
            for (int i = 0; i < smartData.SensorList.Count; i++) {
                if (smartData.SensorList [i].Model != 130)
                    SensorData.Add (SSensorDataItem.Create (smartData.SensorList [i], gatewayPosition, i));
            }
            SubtitleTextView.Text ="Gateway "+ gatewayPosition;
            // Thrown before any visibility change; OnStart discards it.
            if (SensorList == null)
                throw new Exception ();
           
            if (smartData.SensorList.Count <= 0) {
                SensorList.Visibility = ViewStates.Gone;
                NoSensorLayout.Visibility = ViewStates.Visible;
                return;
            } else if (smartData.SensorList.Count == 1) {
                if (smartData.SensorList [0].Model == 130) {
                    if (smartData.SensorList [0].ModelName == "Wireless Siren Sensor") {
                        SensorList.Visibility = ViewStates.Gone;
                        NoSensorLayout.Visibility = ViewStates.Visible;
                        return;
                    }
                }
            }
            SensorList.Visibility = ViewStates.Visible;
            NoSensorLayout.Visibility = ViewStates.Gone;

            // The adapter is created only here; later renders reuse it through UpdateData and both
            // notify calls.
            if (SensorList.Adapter == null)
                SensorList.Adapter = new SSensorListAdapter (Activity, SensorData);
            else {
                ((SSensorListAdapter)SensorList.Adapter).UpdateData (SensorData);
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetInvalidated ();
                ((SSensorListAdapter)SensorList.Adapter).NotifyDataSetChanged ();
            }
        }

        /// <summary>
        /// Re-renders from the event's data on the UI thread.
        /// </summary>
        private void ClientOnDisplayStatus (object sender, DisplayDataHandlerArgs args) {
            Activity.RunOnUiThread (() => {
                DisplayList (args.Data);
            });
        }

        /// <summary>
        /// Pairs with the subscription in OnStart; the click handler stays attached and is replaced
        /// on the next start.
        /// </summary>
        public override void OnStop () {
            base.OnStop ();
            RemoveNetworkEvents ();
        }
    }
}
