/*
 * Shows the stored log of one wireless sensor in a list dialog and keeps it in step with the
 * shared network client. OnCreateDialog fills the list with 17 blank rows and builds the dialog.
 * OnStart takes the Refresh button, subscribes to the client's UpdateStatus and ReadSensorLog
 * events and sends a read-log request. Replies reach ClientOnReadSensorLog, which rebuilds
 * SensorLogData on the UI thread; Refresh sends the request again. OnStop unsubscribes and
 * OnDestroy disposes the dialog, adapter and list view, so OnCreateDialog must run before OnStart,
 * and OnStop before OnDestroy.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SSensorLogDialog : DialogFragment, INetworkEvents, IWidgetEvents
    {
        public int GatewayPosition { get; private set; }
        /// <summary>
        /// Replaced by ClientOnUpdateStatus whenever a status update carries a sensor with the same
        /// Name and SerialNo. Its SerialNo is what every log request asks for.
        /// </summary>
        public CalvonexWirelessSensor WirelessSensor { get; private set; }


        /// <summary>
        /// The same list instance is handed to the adapter, and ClientOnReadSensorLog later clears
        /// and refills it in place.
        /// </summary>
        public List<IAdvancedListComponent> SensorLogData { get; set; }
        /// <summary>
        /// Set when the dialog is built, read again from Dialog on each log reply, and cleared in
        /// OnDestroy.
        /// </summary>
        public AlertDialog SensorLogDialog { get; set; }
        public ListView SensorLogListView { get; private set; }
        /// <summary>
        /// Filled in OnStart, because AlertDialog buttons exist only once the dialog is shown.
        /// AddWidgetEvents and RemoveWidgetEvents both need it to be non-null.
        /// </summary>
        protected Button NeutralButton { get; set; }

        public SSensorLogDialog(int gatewayPosition, CalvonexWirelessSensor wirelessSensor)
        {
            GatewayPosition = gatewayPosition;
            WirelessSensor = wirelessSensor;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var dialogBuilder = new AlertDialog.Builder(contextThemeWrapper))
            using (var contentLayout = Activity.LayoutInflater.Inflate(Resource.Layout.Dialog_SensorLog_Listview, null))
            {
                SensorLogListView = contentLayout.FindViewById<ListView>(Resource.Id.slv_list);

                // The title falls back to ModelName when Name is null or empty and appends
                // UserSerialNo. For example, an unnamed sensor of model M1 with serial 7 gets Log
                // Details for M1 (7).
                dialogBuilder.SetTitle(string.Format("Log Details for {0} ({1})",
                    !string.IsNullOrEmpty(WirelessSensor.Name)
                        ? WirelessSensor.Name
                        : WirelessSensor.ModelName, WirelessSensor.UserSerialNo));

                // Seventeen placeholder rows, with ids 0 to 16 and every text empty, so the list
                // has visible rows before the first log reply replaces them.
                SensorLogData = new List<IAdvancedListComponent>
                {
                    SSensorLogItem.Create(0, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(1, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(2, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(3, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(4, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(5, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(6, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(7, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(8, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(9, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(10, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(11, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(12, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(13, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(14, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(15, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity),
                    SSensorLogItem.Create(16, string.Empty, string.Empty, string.Empty, string.Empty,string.Empty,Activity)
                };

                // The adapter receives the SensorLogData list itself, which lets a reply refill
                // that list and then notify the adapter.
                SensorLogListView.Adapter = new SSensorLogAdapter(Activity, SensorLogData);
               
                dialogBuilder.SetView(contentLayout);
                // A null listener means Close only dismisses the dialog.
                dialogBuilder.SetNegativeButton("Close", (EventHandler<DialogClickEventArgs>)null);
                // No handler is given here. OnStart attaches OnNeutralButtonOnClick to the
                // button's Click, which replaces the button's own listener, so pressing Refresh
                // does not close the dialog.
                dialogBuilder.SetNeutralButton("Refresh", (EventHandler<DialogClickEventArgs>)null);
                dialogBuilder.SetCancelable(false);

                SensorLogDialog = dialogBuilder.Create();

                return SensorLogDialog;
            }
        }

        /// <summary>
        /// Releases what OnCreateDialog built. The dialog is dismissed if still showing and its
        /// wrapper disposed; then the adapter is disposed and detached, and the list view is
        /// disposed. OnStop runs before this and has already removed the event handlers that use
        /// SensorLogListView and NeutralButton.
        /// </summary>
        public override void OnDestroy()
        {
            if (SensorLogDialog != null)
            {
                if (SensorLogDialog.IsShowing)
                {
                    SensorLogDialog.Dismiss();
                }

                SensorLogDialog.Dispose();
                SensorLogDialog = null;
            }

            ((SSensorLogAdapter)SensorLogListView.Adapter).Dispose();
            SensorLogListView.Adapter = null;

            SensorLogListView.Dispose();
            SensorLogListView = null;

            base.OnDestroy();
        }

        public override void OnStart()
        {
            // base.OnStart shows the dialog, so its buttons can be looked up only after this call.
            base.OnStart();

            var d = Dialog as AlertDialog;

            if (d != null)
            {
                NeutralButton = d.GetButton((int)DialogButtonType.Neutral);
            }

            // Removing before adding keeps exactly one subscription per handler, even when OnStart
            // runs again after the dialog comes back to the foreground.
            ReRegisterEvents();

            // Asks the shared client for this sensor's log. The answer arrives through the
            // ReadSensorLog event, which ClientOnReadSensorLog handles.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadSensorLogCommand( WirelessSensor.SerialNo), true,15000);


        }

        /// <summary>
        /// All list and adapter work is posted to the UI thread. Each log entry i becomes a row
        /// numbered i + 1 with its date-time, status and ambient light, and an ambient light of -1
        /// shows as N/A. For three entries the rows are numbered 1, 2 and 3, and the 17
        /// placeholders are gone.
        /// </summary>
        private void ClientOnReadSensorLog(object sender, ReadSensorLogHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                // Clearing first drops the placeholders or the previous reply, so rows never pile
                // up across refreshes.
                SensorLogData.Clear();

                for (var i = 0; i < args.SensorLogList.Count; i++)
                {
                    SensorLogData.Add(SSensorLogItem.Create(i, (i + 1).ToString(), args.SensorLogList[i].DateTime.ToString(),
                args.SensorLogList[i].SensorStatus.ToString(), args.SensorLogList[i].AmbientLight == -1 ? "N/A" : args.SensorLogList[i].AmbientLight.ToString(),"",Activity));
                }

                // If the fragment no longer has a dialog, the refilled list is kept but the
                // adapter is not told about it.
                SensorLogDialog = Dialog as AlertDialog;
                
                if (SensorLogDialog == null) return;

                ((SSensorLogAdapter)SensorLogListView.Adapter).UpdateData(SensorLogData);

                ((SSensorLogAdapter)SensorLogListView.Adapter).NotifyDataSetInvalidated();
                ((SSensorLogAdapter)SensorLogListView.Adapter).NotifyDataSetChanged();
            });
        }


        /// <summary>
        /// Sends the same request as OnStart, and the refreshed rows arrive again through
        /// ClientOnReadSensorLog.
        /// </summary>
        private void OnNeutralButtonOnClick(object sender, EventArgs args)
        {
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.ReadSensorLogCommand(WirelessSensor.SerialNo), true, 15000);
        }

        private void ListViewOnItemClick(object sender, AdapterView.ItemClickEventArgs itemClickEventArgs)
        {
        }

        public override void OnStop()
        {
            // Unsubscribing here pairs with ReRegisterEvents in OnStart, so the shared client
            // stops calling into a dialog that is no longer visible.
            base.OnStop();

            RemoveWidgetEvents();
            RemoveNetworkEvents();
        }

        /// <summary>
        /// Maps the sensor's type number to a display name; any type not listed yields an empty
        /// string.
        /// </summary>
        private string GetSensorTypeName()
        {
            switch ((ESensorType)WirelessSensor.SensorType)
            {
                case ESensorType.MagneticSensor:
                    return "Magnetic Sensor";
                case ESensorType.VibrationSensor:
                    return "Vibration Sensor";
                case ESensorType.PirSensor:
                    return "PIR Sensor";
                case ESensorType.SmokeDetector:
                    return "Smoke Detector";
                case ESensorType.SirenDetector:
                    return "Siren Detector";
                case ESensorType.MotionSensor:
                    return "Motion Sensor";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Swaps in the newest copy of this sensor when a status update lists one with the same
        /// Name and SerialNo. The try covers only the posting of the work, for example a
        /// NullReferenceException when Activity is null. Exceptions thrown inside the lambda are
        /// not caught here.
        /// </summary>
        private void ClientOnUpdateStatus(object sender, UpdateStatusHandlerArgs args)
        {
            try { Activity.RunOnUiThread(() => {
                // Find returns the first match or null, and null leaves the current sensor in
                // place.
                var found = args.SmartData.SensorList.Find(sensor => sensor.Name == WirelessSensor.Name && sensor.SerialNo == WirelessSensor.SerialNo);
                if (found != null) WirelessSensor = found;
            });}
            catch{}
        }

        /// <summary>
        /// Picks the text by sensor type, then by the status read as EBooleanStatus. OffClose gives
        /// Unknown for every type, while Off and On give wording for that type; a MagneticSensor
        /// with status On gives Open. A status outside these three values throws
        /// ArgumentOutOfRangeException, and an unlisted sensor type returns Unknown Sensor.
        /// </summary>
        private string GetSensorStatus()
        {
            var sensortype = (ESensorType)WirelessSensor.SensorType;

            switch (sensortype)
            {
                case ESensorType.MagneticSensor:
                    var status = (EBooleanStatus)WirelessSensor.SensorStatus;

                    switch (status)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "Close";
                        case EBooleanStatus.On:
                            return "Open";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                case ESensorType.VibrationSensor:
                    var statu = (EBooleanStatus)WirelessSensor.SensorStatus;


                    switch (statu)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "No Vibration Detected";
                        case EBooleanStatus.On:
                            return "Vibration Detected";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                case ESensorType.PirSensor:
                    var stat = (EBooleanStatus)WirelessSensor.SensorStatus;
                    switch (stat)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "PIR Close";
                        case EBooleanStatus.On:
                            return "PIR Open";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                case ESensorType.SmokeDetector:
                    var sta = (EBooleanStatus)WirelessSensor.SensorStatus;
                    switch (sta)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "No Smoke Detected";
                        case EBooleanStatus.On:
                            return "Smoke Detected";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    
                case ESensorType.SirenDetector:
                    var stattus = (EBooleanStatus)WirelessSensor.SensorStatus;
                    switch (stattus)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "No Siren Triggered";
                        case EBooleanStatus.On:
                            return "Siren Triggered";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                case ESensorType.MotionSensor:
                    var statsu = (EBooleanStatus)WirelessSensor.SensorStatus;
                    switch (statsu)
                    {
                        case EBooleanStatus.OffClose:
                            return "Unknown";
                        case EBooleanStatus.Off:
                            return "No Movement Detected";
                        case EBooleanStatus.On:
                            return "Movement Detected";
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                default:
                    return "Unknown Sensor";
            }
        }

        /// <summary>
        /// Removing a handler that was never subscribed has no effect, so this works on the first
        /// start and on later starts alike. The widget events need SensorLogListView and
        /// NeutralButton to be set already.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// The client is a shared static component, so a handler left subscribed would keep this
        /// fragment reachable and keep being invoked after the fragment stops.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus -= ClientOnUpdateStatus;
            CalvonexGlobalComponents.Client.EventManager.ReadSensorLog -= ClientOnReadSensorLog;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus += ClientOnUpdateStatus;
            CalvonexGlobalComponents.Client.EventManager.ReadSensorLog += ClientOnReadSensorLog;
        }

        /// <summary>
        /// Called from OnStop as well as from ReRegisterEvents, so it relies on OnStart having set
        /// NeutralButton.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            SensorLogListView.ItemClick -= ListViewOnItemClick;
            NeutralButton.Click -= OnNeutralButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            SensorLogListView.ItemClick += ListViewOnItemClick;
            NeutralButton.Click += OnNeutralButtonOnClick;
        }
    }
}
