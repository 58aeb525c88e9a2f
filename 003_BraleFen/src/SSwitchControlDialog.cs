/*
 * Shows the two 24-hour timer slots of one smart switch in an alert dialog and keeps them current
 * from the shared network client. OnCreateDialog pairs each slot's layout and detail text in
 * Hour24Section, writes each summary, tags each layout with its slot index, and hides both slots
 * in macro mode. OnStart wires layout clicks to open S24HDialog for that slot and the Refresh
 * button to send a command. It also wires UpdateData to ClientOnUpdateData, which replaces
 * SmartButton and repeats the same rendering. OnStop removes these handlers again.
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
    public class SSwitchControlDialog : DialogFragment, INetworkEvents, IWidgetEvents
    {
        public int GatewayPosition { get; private set; }
        /// <summary>
        /// Replaced by ClientOnUpdateData with the latest switch of the same Name and SerialNo. Its
        /// Timer24H entries feed the slot texts.
        /// </summary>
        public CalvonexSmartButton SmartButton { get; private set; }

        protected Button NeutralButton { get; set; }
        
        public SSwitchControlDialog(int gatewayPosition, CalvonexSmartButton smartSwitch)
        {
            GatewayPosition = gatewayPosition;
            SmartButton = smartSwitch;
        }

        /// <summary>
        /// Index i pairs with SmartButton.Timer24H[i] and with the Integer tag on its layout.
        /// OnCreateDialog adds two entries.
        /// </summary>
        public List<Hour24Widget> Hour24Section = new List<Hour24Widget>();

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var dialogBuilder = new AlertDialog.Builder(contextThemeWrapper))
            using (var contentLayout = Activity.LayoutInflater.Inflate(Resource.Layout.Dialog_ControlEdit_SwitchTimer, null))
            {
                #region 24H Timer

                // Each entry pairs a slot's clickable layout with its summary TextView from the
                // inflated layout.
                Hour24Section.Add(new Hour24Widget()
                {
                    Hour24Layout =
                        contentLayout.FindViewById<RelativeLayout>(Resource.Id.s_24htimer_layout),
                    Hour24DetailTextView =
                        contentLayout.FindViewById<TextView>(Resource.Id.s_24htimer_detail)
                });

                Hour24Section.Add(new Hour24Widget()
                {
                    Hour24Layout =
                        contentLayout.FindViewById<RelativeLayout>(Resource.Id.s_24htimer_layout2),
                    Hour24DetailTextView =
                        contentLayout.FindViewById<TextView>(Resource.Id.s_24htimer_detail2)
                });


                for (var i = 0; i < Hour24Section.Count; i++)
                {
                    var detailText = string.Empty;

                    // When Timer24H_Enabled is set, the text starts with ACTIVE: and then gets an
                    // ON part, an OFF part, or both, for whichever times are enabled. With only
                    // the on time enabled it reads ACTIVE:  | ON - time, days, where the time uses
                    // the short t pattern of the current culture.
                    if (SmartButton.Timer24H_Enabled)
                    {
                        detailText = "ACTIVE: ";

                        if (SmartButton.Timer24H[i].OnTimeEnabled)
                        {
                            detailText = string.Format("{0} | ON - {1}, {2}", detailText,
                                      Convert.ToDateTime(SmartButton.Timer24H[i].OnTime).ToString("t"),
                                      SmartButton.Timer24H[i].GetOnDaySelectedText(false));
                        }

                        if (SmartButton.Timer24H[i].OffTimeEnabled)
                        {
                            detailText = string.Format("{0} | OFF - {1}, {2}", detailText,
                                      Convert.ToDateTime(SmartButton.Timer24H[i].OffTime).ToString("t"),
                                      SmartButton.Timer24H[i].GetOffDaySelectedText(false));
                        }

                    }

                    {
                        Hour24Widget widgetCnt = Hour24Section[i];
                        // A slot with neither time enabled shows INACTIVE even when the timer is
                        // enabled. A slot with a time enabled but Timer24H_Enabled false gets the
                        // empty string.
                        widgetCnt.Hour24DetailTextView.Text = SmartButton.Timer24H[i].OnTimeEnabled || SmartButton.Timer24H[i].OffTimeEnabled ? detailText : "INACTIVE";

                        {
                            var widget = Hour24Section[i];
                            // Any earlier tag is released, first its Java class handle and then
                            // the tag itself, before the new tag is stored.
                            if (widget.Hour24Layout.Tag != null)
                            {
                                var widgetsss = Hour24Section[i];
                                widgetsss.Hour24Layout.Tag.Class.Dispose();
                                var widgetss = Hour24Section[i];
                                widgetss.Hour24Layout.Tag.Dispose();
                                var widgets = Hour24Section[i];
                                widgets.Hour24Layout.Tag = null;
                            }

                            // The Java Integer holds the slot index. Hour24ButtonOnClick reads it
                            // back with an int cast to know which slot was tapped.
                            using (var tag = new Java.Lang.Integer(i))
                            {
                                var widgetsssss = Hour24Section[i];
                                widgetsssss.Hour24Layout.Tag = tag;
                            }
                        }
                    }
                }

                // Macro mode hides both timer slots; every other mode shows both.
                if (SmartButton.SwitchMode == (int)ESwitchMode.Macro)
                {
                    var widg = Hour24Section[0];
                    widg.Hour24Layout.Visibility = ViewStates.Gone;

                    var widg1 = Hour24Section[1];
                    widg1.Hour24Layout.Visibility = ViewStates.Gone;
                }
                else
                {
                    var widg = Hour24Section[0];
                    widg.Hour24Layout.Visibility = ViewStates.Visible;

                    Hour24Section[1].Hour24Layout.Visibility = ViewStates.Visible;
                }

                #endregion

                dialogBuilder.SetView(contentLayout);
                dialogBuilder.SetTitle("SmartSwitch Timer Control");
                dialogBuilder.SetNegativeButton("Close", (EventHandler<DialogClickEventArgs>)null);
                // No listener here: OnStart attaches OnNeutralButtonOnClick to the button's Click,
                // which replaces its default handler, so Refresh leaves the dialog open.
                dialogBuilder.SetNeutralButton("Refresh", (EventHandler<DialogClickEventArgs>)null);
                dialogBuilder.SetCancelable(false);


              

                return dialogBuilder.Create();
            }
        }


        /// <summary>
        /// Ignores senders that are not a RelativeLayout, and clicks that
        /// AndroidModalHandler.HasMultiClick reports as repeated. It then opens S24HDialog for the
        /// tapped slot and passes this dialog along.
        /// </summary>
        private void Hour24ButtonOnClick(object sender, EventArgs eventArgs)
        {
            var senderLayout = sender as RelativeLayout;
           
            if (senderLayout == null || AndroidModalHandler.HasMultiClick(sender)) return;

            // This is the tag set in OnCreateDialog or ClientOnUpdateData, so it is 0 for the
            // first slot and 1 for the second.
            var position = (int)senderLayout.Tag;

            var sdiag = new S24HDialog(SmartButton, position, this);

            sdiag.Show(Activity.FragmentManager, "");
        }

        public override void OnStart()
        {
            // The buttons exist only once base.OnStart has shown the dialog, so NeutralButton is
            // read after this call.
            base.OnStart();

            var d = Dialog as AlertDialog;

            if (d != null)
            {
                NeutralButton = d.GetButton((int) DialogButtonType.Neutral);
            }

            // Removing and then adding keeps one subscription per handler across repeated starts.
            ReRegisterEvents();
        }

        private void OnNeutralButtonOnClick(object sender, EventArgs args)
        {
            // Sends GetFireLevelCommand for this switch's serial number, with the same true and
            // 15000 arguments that the sensor log requests use.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetFireLevelCommand(SmartButton.SerialNo),true,15000);
        }

        /// <summary>
        /// Posted to the UI thread because it updates views. The nested loops scan every switch in
        /// every smart-switch entry, and when several match by Name and SerialNo the last one wins.
        /// The rest repeats the slot rendering of OnCreateDialog, so a change to one copy must be
        /// made in the other.
        /// </summary>
        private void ClientOnUpdateData(object sender, UpdateDataHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                foreach (var switchmessage in args.SmartData.SmartSwitchList)
                {
                    foreach (var switchbutton in switchmessage.SwitchList)
                    {
                        if (switchbutton.Name != SmartButton.Name || switchbutton.SerialNo != SmartButton.SerialNo)
                            continue;

                        SmartButton = switchbutton;
                    }
                }

                for (var i = 0; i < Hour24Section.Count; i++)
                {
                    var detailText = string.Empty;

                    if (SmartButton.Timer24H_Enabled)
                    {
                        detailText = "ACTIVE: ";

                        if (SmartButton.Timer24H[i].OnTimeEnabled)
                        {
                            detailText = string.Format("{0} | ON - {1}, {2}", detailText,
                                      Convert.ToDateTime(SmartButton.Timer24H[i].OnTime).ToString("t"),
                                      SmartButton.Timer24H[i].GetOnDaySelectedText(false));
                        }

                        if (SmartButton.Timer24H[i].OffTimeEnabled)
                        {
                            detailText = string.Format("{0} | OFF - {1}, {2}", detailText,
                                      Convert.ToDateTime(SmartButton.Timer24H[i].OffTime).ToString("t"),
                                      SmartButton.Timer24H[i].GetOffDaySelectedText(false));
                        }
                    }

                    {
                        Hour24Widget widgetCnt = Hour24Section[i];
                        widgetCnt.Hour24DetailTextView.Text =
                            SmartButton.Timer24H[i].OnTimeEnabled || SmartButton.Timer24H[i].OffTimeEnabled ? detailText : "INACTIVE";

                        {
                            var widget = Hour24Section[i];

                            if (widget.Hour24Layout.Tag != null)
                            {
                                var widgetsss = Hour24Section[i];
                                widgetsss.Hour24Layout.Tag.Class.Dispose();
                                var widgetss = Hour24Section[i];
                                widgetss.Hour24Layout.Tag.Dispose();
                                var widgets = Hour24Section[i];
                                widgets.Hour24Layout.Tag = null;
                            }

                            using (var tag = new Java.Lang.Integer(i))
                            {
                                var widgetsssss = Hour24Section[i];
                                widgetsssss.Hour24Layout.Tag = tag;
                            }
                        }
                    }
                }

                if (SmartButton.SwitchMode == (int)ESwitchMode.Macro)
                {
                    var widg = Hour24Section[0];
                    widg.Hour24Layout.Visibility = ViewStates.Gone;

                    var widg1 = Hour24Section[1];
                    widg1.Hour24Layout.Visibility = ViewStates.Gone;
                }
                else
                {
                    var widg = Hour24Section[0];
                    widg.Hour24Layout.Visibility = ViewStates.Visible;

                    Hour24Section[1].Hour24Layout.Visibility = ViewStates.Visible;
                }
            });
     
        }

        public override void OnStop()
        {
            base.OnStop();

            // The handlers removed here are added back by ReRegisterEvents when the dialog starts
            // again.
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData -= ClientOnUpdateData;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData += ClientOnUpdateData;
        }

        /// <summary>
        /// Uses NeutralButton, so it relies on OnStart having set it before ReRegisterEvents or
        /// OnStop calls this.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            foreach (var widget in Hour24Section)
            {
                widget.Hour24Layout.Click -= Hour24ButtonOnClick;
            }

            NeutralButton.Click -= OnNeutralButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            foreach (var widget in Hour24Section)
            {
                widget.Hour24Layout.Click += Hour24ButtonOnClick;
            }

            NeutralButton.Click += OnNeutralButtonOnClick;
        }

        /// <summary>
        /// Because this is a struct, Hour24Section[i] returns a copy. Setting properties of the
        /// referenced views through the copy works, but assigning Hour24Layout or
        /// Hour24DetailTextView on the copy would not change the list entry.
        /// </summary>
        public struct Hour24Widget
        {
            public RelativeLayout Hour24Layout { get; set; }
            public TextView Hour24DetailTextView { get; set; }
        }
    }
}
