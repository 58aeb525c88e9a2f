/*
 * Shows a programming screen for one wireless alarm: a header naming the device above a view pager
 * of programming pages with a tab indicator. On start the content is hidden, the pager adapter is
 * created or reused, and the network and header-button handlers are attached. On resume a request
 * for the alarm's IO interface commands is sent through the shared client. When a command-mode
 * event arrives, its states are loaded into the alarm, the content is shown and a new adapter
 * replaces any old one, keeping the selected page. Replies to setting commands and entering setup
 * mode arrive through one reply event and are shown as dialogs on the UI thread.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using FenbeTra;
using Android.App;
using Android.Content;
using Newict.Xamarin.Android.v17;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
    public partial class SWAProgrammingFragment : SFragment, ViewPager.IOnPageChangeListener, INetworkEvents, IWidgetEvents
    {
        /// <summary>
        /// State names passed to LoadCommands with every received command set; NewInstance sets a
        /// single "Trigger" entry.
        /// </summary>
        private List<string> stateNames;
        private CalvonexWirelessAlarm WirelessAlarm { get; set; }
        /// <summary>
        /// Adapter last attached to Pager; a new one is built on every command-mode event.
        /// </summary>
        private SProgrammingAdapter cachedAdapter;
        private LinearLayout ContentLayout { get; set; }
        public NewictViewPager Pager { get; private set; }
        private TabPageIndicator Indicator { get; set; }

        private LinearLayout HeaderLayout { get; set; }
        private TextView HeaderTitle { get; set; }
        private TextView HeaderSubtitle { get; set; }
        private ImageButton HeaderMoreOverflowImageButton { get; set; }

        /// <summary>
        /// Holds only the non-cancelable prompt from ClientOnEnterSetupMode; both reply handlers
        /// dismiss, dispose and clear it before showing their own dialog.
        /// </summary>
        public AlertDialog Dialog { get; private set; }

        /// <summary>
        /// Command string resent by the Retry button of both error dialogs.
        /// </summary>
        private string retryCommand;
        /// <summary>
        /// Selected page index, updated by OnPageSelected and reapplied after the adapter is
        /// attached or replaced; starts at 0.
        /// </summary>
        private int currentPageItem = 0;

        /// <summary>
        /// The alarm must be non-null, because OnStart, OnResume and the command-mode handler read
        /// its members directly.
        /// </summary>
        public static SWAProgrammingFragment NewInstance(CalvonexWirelessAlarm calvonexDevice)
        {
            var fragment = new SWAProgrammingFragment
            {
                WirelessAlarm = calvonexDevice,
                stateNames = new List<string>{"Trigger"}
            };

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Without this OnCreateOptionsMenu is not called and the Apply item never appears.
            SetHasOptionsMenu(true);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Inflating through a clone of the inflater in this themed context gives the tab
            // indicator the sensor indicator style instead of the activity theme.
            var themedContext = new ContextThemeWrapper(Activity, Resource.Style.ThemeTabPagerIndicatorDefaultSensor);
            var view = inflater.CloneInContext(themedContext).Inflate(Resource.Layout.sprogramming, container, false);

            ContentLayout = view.FindViewById<LinearLayout>(Resource.Id.ContentLayout);
            Pager = view.FindViewById<NewictViewPager>(Resource.Id.pager);
            HeaderLayout = view.FindViewById<LinearLayout>(Resource.Id.HeaderLayout);
            Indicator = view.FindViewById<TabPageIndicator>(Resource.Id.indicator);
            HeaderTitle = view.FindViewById<TextView>(Resource.Id.HeaderTitle);
            HeaderSubtitle = view.FindViewById<TextView>(Resource.Id.HeaderSubtitle);
            HeaderMoreOverflowImageButton = view.FindViewById<ImageButton>(Resource.Id.HeaderMoreOverflowImageButton);

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Content stays hidden until ClientOnCommandModeReceived has loaded commands and made
            // it visible again.
            ContentLayout.Visibility = ViewStates.Gone;
            // Falls back to the model name when the name is null or empty.
            HeaderTitle.Text = !string.IsNullOrEmpty(WirelessAlarm.Name) ? WirelessAlarm.Name : WirelessAlarm.ModelName;
            HeaderSubtitle.Text = WirelessAlarm.UserSerialNo;

            Indicator.SetOnPageChangeListener(this);
            Pager.SetOnPageChangeListener(this);
            Pager.IsPagingEnabled = true;

            // On the first start the pager has no adapter; on a later start of the same view the
            // existing adapter is kept and given the current alarm object.
            if (Pager.Adapter == null)
            {
                cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessAlarm);
                Pager.Adapter = cachedAdapter;

                // -- Store current page
                currentPageItem = Pager.CurrentItem;
            }
            else
            {
                // -- Update adapter
                cachedAdapter = (SProgrammingAdapter)Pager.Adapter;
                cachedAdapter.UpdateDevice(WirelessAlarm);
                Pager.Adapter.NotifyDataSetChanged();
            }

            Indicator.SetViewPager(Pager);

            // Both controls move to the stored page without animation, so a restart returns to the
            // page last selected.
            Indicator.SetCurrentItem(currentPageItem);
            Pager.SetCurrentItem(currentPageItem, false);

            // Handlers are attached here and detached in OnStop, so the shared client only calls
            // into the fragment while it is started.
            ReRegisterEvents();
        }

        public override void OnResume()
        {
            base.OnResume();

            // Sent on every resume, so the pages are reloaded each time the screen comes back.
            this.Activity.RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetIOInterfaceCommands_Command(WirelessAlarm.SerialNo), true, 15000, 0);
            });
        }

        /// <summary>
        /// Detaches both handler sets; OnStart attaches them again through ReRegisterEvents.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            // -- Remove network events
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        #region NetWork And Widgets Events

        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler however often this
        /// runs, since removing a handler that is not subscribed does nothing.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        #region INetworkEvents implementation

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.CommandModeReceived -= ClientOnCommandModeReceived;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.CommandModeReceived += ClientOnCommandModeReceived;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
        }

        /// <summary>
        /// Replies are moved to the UI thread before any dialog is touched; commands other than the
        /// two listed are ignored.
        /// </summary>
        void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                switch (args.Command)
                {
                    case "SetIOInterfaceCommands":
                        ClientOnSetAlarmInterfaceCommands(args.Reply, args.Status, args.Message);
                        break;
                    case "EnterSetupMode":
                        ClientOnEnterSetupMode(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// Outcomes: a reply with status false shows the given message with Retry and OK; a reply
        /// with status true or no status counts as success and its OK finishes the activity; no
        /// reply shows a fixed gateway error with Retry.
        /// </summary>
        private void ClientOnSetAlarmInterfaceCommands(bool reply, bool? status, string message)
        {
            // -- Hide updating dialog
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                        builder.SetNeutralButton("Retry", (sender, args) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
                        });
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless Alarm has been programmed successfully!");
                        builder.SetPositiveButton("OK", (o, eventArgs) => Activity.Finish());
                    }
                }
                else
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Wireless Alarm has been programmed successfully!");
                    builder.SetPositiveButton("OK", (o, eventArgs) => Activity.Finish());
                }


            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
                builder.SetNeutralButton("Retry", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
                });
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            }

            // The user must pick a button; this result dialog is not stored in Dialog, so a later
            // reply does not close it.
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// On no reply or status false an error is shown and Dialog stays null. For example reply
        /// false with status true gives the fixed gateway text, while status false gives the
        /// received message. Otherwise the button-less, non-cancelable prompt is kept in Dialog
        /// until the next reply handler dismisses it.
        /// </summary>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message)
        {
            // -- Hide updating dialog
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);

            if (!reply || status == false)
            {
                builder.SetTitle("ERROR");

                if (status.HasValue && !status.Value)
                {
                    builder.SetMessage(message);
                }
                else
                {
                    builder.SetMessage("Could not getting a reply from Gateway");
                }

                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.Show();
                return;
            }

            builder.SetTitle("INFORMATION");
            builder.SetMessage("Please press the button on the gateway");
            builder.SetCancelable(false);
            // Created before showing so the reference can be dismissed later.
            Dialog = builder.Create();
            Dialog.Show();
        }

        #endregion

        /// <summary>
        /// The commands are loaded and the content shown before the Pager check, which guards only
        /// the adapter work.
        /// </summary>
        private void ClientOnCommandModeReceived(object sender, CommandModeReceivedHandlerArgs args)
        {
            Activity.RunOnUiThread(()=>
            {
                ContentLayout.Visibility = ViewStates.Visible;
                WirelessAlarm.LoadCommands(args.ProgrammingModeHandler.States, stateNames);

                if (Pager == null)
                {
                    return;
                }

                if (Pager.Adapter == null)
                {
                    cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessAlarm);
                    Pager.Adapter = cachedAdapter;

                    // -- Store current page
                    currentPageItem = Pager.CurrentItem;
                }
                else
                {
                    // -- Keep current adapter, it is freed after the new one is attached
                    var oldAdapter = Pager.Adapter;

                    // -- Always create new pager adapter, the cache fail when re-switch from sTrigger
                    cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessAlarm);
                    Pager.Adapter = cachedAdapter;
                    // The old adapter is disposed only after the new one is attached, so the pager
                    // never holds a disposed adapter.
                    oldAdapter.Dispose();
                }

                Indicator.SetViewPager(Pager);
                Indicator.SetCurrentItem(Pager.CurrentItem);
                // The index stored by OnPageSelected puts the user back on the page they had open
                // before the swap.
                Pager.SetCurrentItem(currentPageItem, false);

            });
        }

        public void RemoveWidgetEvents()
        {
            HeaderMoreOverflowImageButton.Click -= HeaderMoreOverflowImageButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            HeaderMoreOverflowImageButton.Click += HeaderMoreOverflowImageButtonOnClick;
        }

        private void HeaderMoreOverflowImageButtonOnClick(object sender, EventArgs eventArgs)
        {
            var moreOverflowImageButton = sender as ImageButton;
            // Ignores senders that are not image buttons and clicks for which HasMultiClick
            // returns true; otherwise only a toast is shown.
            if (moreOverflowImageButton == null || moreOverflowImageButton.HasMultiClick())
            {
                return;
            }

            Toast.MakeText(Activity, "Coming soon in the future version", ToastLength.Short).Show();
        }

        #endregion

        #region ViewPager Implementation

        public void OnPageScrollStateChanged(int state)
        {
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
        }

        /// <summary>
        /// Only selection is tracked; the two scroll callbacks above do nothing.
        /// </summary>
        public void OnPageSelected(int position)
        {
            currentPageItem = position;
        }
        #endregion

        #region Apply new changes

        /// <summary>
        /// Id 1 is the Apply item added in OnCreateOptionsMenu and runs ApplyNewCommands; Home
        /// finishes the activity; any other id goes to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case 1:
                    {
                        ApplyNewCommands();
                        return true;
                    }
                case Android.Resource.Id.Home:
                    {
                        Activity.Finish();
                        return true;
                    }
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Group 0, id 1, order 1; the id must stay equal to case 1 in OnOptionsItemSelected.
            menu.AddSubMenu(0, 1, 1, "Apply").Item.SetShowAsAction(ShowAsAction.IfRoom | ShowAsAction.WithText);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        #endregion
    }
}
