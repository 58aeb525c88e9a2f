/*
 * Shows a read-only detail list for one smart button and the smart switch that carries it.
 * OnCreateDialog builds the rows once from SmartButton and hands them to an SSensorLogAdapter.
 * OnStart shows the dialog through its base call, then takes the real Refresh button and list
 * view. It attaches their handlers, plus the network UpdateStatus subscription, through
 * ReRegisterEvents; OnStop drops the network subscription again. Refresh sends a command for the
 * button's serial number, and status updates replace SmartButton on the UI thread with the
 * matching button from the received data.
 */
using System;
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

namespace BraleFen
{
    public class SSwitchInfoDialog
        : DialogFragment
        , INetworkEvents
        , IWidgetEvents
    {
        public int GatewayPosition { get; private set; }

        /// <summary>
        /// Replaced by ClientOnUpdateStatus when a status update carries a button with the same
        /// SwitchNo and SerialNo.
        /// </summary>
        public CalvonexSmartButton SmartButton { get; private set; }
        /// <summary>
        /// DialogListView and NeutralButton stay null until OnStart captures them from the shown
        /// AlertDialog.
        /// </summary>
        protected ListView DialogListView { get; set; }

        protected Button NeutralButton { get; set; }

        public SSwitchInfoDialog(int gatewayPosition, CalvonexSmartButton smartButton)
        {
            GatewayPosition = gatewayPosition;
            SmartButton = smartButton;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // The title spans two lines: the button name followed by Details, then the
                // localized serial-number label and the serial.
                builder.SetTitle(string.Format("{0} Details\n{1} : {2}", SmartButton.Name, GetText(Resource.String.SwitchSerialNo),  SmartButton.SerialNo));

                // Each row gets a numeric id, a label and a value string; text fields that may be
                // null are passed as empty strings instead.
                var dataList = new List<IAdvancedListComponent>
                { 
                    SListDetailItem.Create(1, "UserSerialNo", SmartButton.UserSerialNo ?? "", "", Activity),
                    SListDetailItem.Create(6, "Locked", string.Format("{0}", SmartButton.Locked), "", Activity),
                    SListDetailItem.Create(7, "Timeout", string.Format("{0}", SmartButton.Timeout), "", Activity),
                    SListDetailItem.Create(8, "ChannelNo", string.Format("{0}", SmartButton.ChannelNo), "", Activity),
                    SListDetailItem.Create(9, "ZoneNo", string.Format("{0}", SmartButton.ZoneNo), "", Activity),
                    SListDetailItem.Create(10, "MultiwayNo", string.Format("{0}", SmartButton.MultiwayNo), "", Activity),
                    SListDetailItem.Create(11, "SwitchNo", string.Format("{0}", SmartButton.SwitchNo), "", Activity),
                    SListDetailItem.Create(12, "SwitchMode", string.Format("{0}", SmartButton.SwitchMode), "", Activity),
                    SListDetailItem.Create(13, "RFEnabled", string.Format("{0}", SmartButton.RFEnabled), "", Activity),
                    SListDetailItem.Create(14, "KeyEnabled", string.Format("{0}", SmartButton.KeyEnabled), "", Activity),
                    SListDetailItem.Create(15, "IREnabled", string.Format("{0}", SmartButton.IREnabled), "", Activity)
                };

                // The four timer rows are added only when SwitchMode is not 4.
                if (SmartButton.SwitchMode != 4)
                {
                    dataList.Add(SListDetailItem.Create(16, "Delay Timer Time",
                        SmartButton.TimerDelayActionTime.HasValue
                            ? new DateTimeOffset(SmartButton.TimerDelayActionTime.Value,
                                new TimeSpan(8, 0, 0)).LocalDateTime.ToString("U")
                            : "None", "", Activity));
                    dataList.Add(SListDetailItem.Create(17, "TimerDelay_Enabled",
                        string.Format("{0}", SmartButton.TimerDelay_Enabled), "", Activity));
                    dataList.Add(SListDetailItem.Create(18, "Timer24H_Enabled",
                        string.Format("{0}", SmartButton.Timer24H_Enabled), "", Activity));
                    dataList.Add(SListDetailItem.Create(19, "Timer24H_EnableFlag",
                        string.Format("{0}", SmartButton.Timer24H_EnableFlag), "", Activity));
                }

                // A section header separates the button rows from the SmartSwitch rows that
                // follow.
                dataList.Add(AdvancedMenuSection.Create(0, "SmartSwitch Details", true));
                dataList.Add(SListDetailItem.Create(20, "SmartSwitch SerialNo", string.Format("{0}", SmartButton.SmartSwitch.SerialNo ?? ""), "", Activity));
                dataList.Add(SListDetailItem.Create(21, "SmartSwitch UserSerialNo", string.Format("{0}", SmartButton.SmartSwitch.UserSerialNo ?? ""), "", Activity));
                dataList.Add(SListDetailItem.Create(22, "SmartSwitch Name", string.Format("{0}", SmartButton.SmartSwitch.Name ?? ""), "", Activity));
                dataList.Add(SListDetailItem.Create(28, "SmartSwitch Model", string.Format("{0}", SmartButton.SmartSwitch.Model), "", Activity));

                var sVHAdapter = new SSensorLogAdapter(Activity, dataList);
                builder.SetAdapter(sVHAdapter, (IDialogInterfaceOnClickListener)null);

                builder.SetNegativeButton("Close", (IDialogInterfaceOnClickListener)null);
                // Refresh gets no listener here; its click handler is attached to the Button
                // object in OnStart, once the shown dialog can return it.
                builder.SetNeutralButton("Refresh", (IDialogInterfaceOnClickListener)null);
                builder.SetCancelable(false);
                return builder.Create();
            }
        }

        /// <summary>
        /// Assumes OnStart captured the button and list view. The adapter is disposed before the
        /// list that holds it, and each reference is then cleared.
        /// </summary>
        public override void OnDestroy()
        {
            NeutralButton.Dispose();
            NeutralButton = null;

            DialogListView.Adapter.Dispose();
            DialogListView.Adapter = null;

            DialogListView.Dispose();
            DialogListView = null;

            base.OnDestroy();
        }

        public override void OnStart()
        {
            // The base call shows the dialog, so GetButton and ListView return live views only
            // after it.
            base.OnStart();

            var dialog = Dialog as AlertDialog;
            if (dialog != null)
            {
                NeutralButton = dialog.GetButton((int)DialogButtonType.Neutral);
                DialogListView = dialog.ListView;
            }

            // Runs on every start, so handlers are bound to the current views without stacking
            // subscriptions.
            ReRegisterEvents();
        }

        public override void OnStop()
        {
            base.OnStop();

            // Only the network subscription is dropped here; the widget handlers stay until the
            // next OnStart re-registers them.
            RemoveNetworkEvents();
        }

        #region Events Handlers

        private void OnNeutralButtonOnClick(object sender, EventArgs e)
        {
            // Reads the current SmartButton. A status update can swap that object, but by the
            // matching rule its serial number stays the same.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetFireLevelCommand(SmartButton.SerialNo), true, 15000, 0);
        }

        private void ListViewOnItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            
        }

        #endregion

        #region Network Events

        private void ClientOnUpdateStatus(object sender, UpdateStatusHandlerArgs args)
        {
            try
            {

                // The scan runs on the UI thread, the same thread as the dialog's handlers. The
                // surrounding catch covers only the scheduling of this delegate, not exceptions
                // raised when the delegate later runs.
                Activity.RunOnUiThread(delegate
                {
                    foreach (var smartSwitch in args.SmartData.SmartSwitchList)
                    {
                        foreach (var smartButton in smartSwitch.SwitchList)
                        {
                            // A match needs both SwitchNo and SerialNo. If several buttons match,
                            // the last one seen wins; with no match, SmartButton is kept.
                            if (smartButton.SwitchNo != SmartButton.SwitchNo || smartButton.SerialNo != SmartButton.SerialNo)
                                continue;
                            SmartButton = smartButton;
                        }
                    }
                });
            }
            catch
            {
                
            }
        }

        #endregion

        #region Methods & Helpers

        #region Methods

        #region INetworkEvents - Implementations

        /// <summary>
        /// Removing first keeps repeated OnStart calls from leaving more than one subscription of
        /// each handler.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus -= ClientOnUpdateStatus;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateStatus += ClientOnUpdateStatus;
        }

        #endregion

        #region IWidgetEvent - Implementations

        /// <summary>
        /// Needs DialogListView and NeutralButton to have been set by OnStart.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            DialogListView.ItemClick -= ListViewOnItemClick;
            NeutralButton.Click -= OnNeutralButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            DialogListView.ItemClick += ListViewOnItemClick;
            NeutralButton.Click += OnNeutralButtonOnClick;
        }

        #endregion

        #endregion

        #endregion
    }
}
