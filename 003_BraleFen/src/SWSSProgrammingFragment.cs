/*
 * Shows a programming screen for one wireless sensor: a header naming the device above a view
 * pager of programming pages with a tab indicator. The state names used to load commands depend on
 * the sensor model and are chosen once in NewInstance. On start the content is hidden, the adapter
 * is created or reused and the handlers are attached; on resume the sensor's commands are
 * requested through the shared client. A command-mode event loads the commands, shows the content
 * and replaces the adapter while keeping the selected page. Replies to setting commands and
 * entering setup mode arrive through one reply event and become dialogs on the UI thread; OnStop
 * detaches only the network handlers.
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
    public partial class SWSSProgrammingFragment : SFragment, ViewPager.IOnPageChangeListener, INetworkEvents, IWidgetEvents
    {
        /// <summary>
        /// Passed to LoadCommands with every received command set; filled by NewInstance from the
        /// sensor model.
        /// </summary>
        private List<string> stateNames;
        private CalvonexWirelessSensor WirelessSensor { get; set; }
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
        /// Holds only the setup prompt; every reply handler clears it before showing its own
        /// dialog.
        /// </summary>
        public AlertDialog Dialog { get; private set; }

        /// <summary>
        /// Command string resent by the Retry button of both error dialogs.
        /// </summary>
        private string retryCommand;
        /// <summary>
        /// Selected page index, kept by OnPageSelected and reapplied after each adapter swap;
        /// starts at 0.
        /// </summary>
        private int currentPageItem = 0;

        /// <summary>
        /// The sensor must be non-null: its Model is read here and other members in OnStart and
        /// OnResume.
        /// </summary>
        public static SWSSProgrammingFragment NewInstance(CalvonexWirelessSensor wirelessSensor)
        {
            var fragment = new SWSSProgrammingFragment
            {
                WirelessSensor = wirelessSensor
            };

            // Model 130 gets "Trigger" and "close"; every other model gets "Open" and "Close", in
            // that order.
            switch (wirelessSensor.Model)
            {
                case 130:
                    fragment.stateNames = new List<string> { "Trigger", "close" };
                    break;
                default:
                    fragment.stateNames = new List<string> { "Open", "Close" };
                    break;
            }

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
            // indicator the sensor indicator style.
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

            // Content stays hidden until ClientOnCommandModeReceived has loaded commands and shows
            // it again.
            ContentLayout.Visibility = ViewStates.Gone;
            // Falls back to the model name when the name is null or empty.
            HeaderTitle.Text = !string.IsNullOrEmpty(WirelessSensor.Name) ? WirelessSensor.Name : WirelessSensor.ModelName;
            HeaderSubtitle.Text = WirelessSensor.UserSerialNo;

            Indicator.SetOnPageChangeListener(this);
            Pager.SetOnPageChangeListener(this);
            Pager.IsPagingEnabled = true;

            // On the first start there is no adapter; on a later start of the same view the
            // existing one is kept and given the current sensor object.
            if (Pager.Adapter == null)
            {
                cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
                Pager.Adapter = cachedAdapter;

                // -- Store current page
                currentPageItem = Pager.CurrentItem;
            }
            else
            {
                // -- Update adapter
                cachedAdapter = (SProgrammingAdapter)Pager.Adapter;
                cachedAdapter.UpdateDevice(WirelessSensor);
                Pager.Adapter.NotifyDataSetChanged();
            }

            Indicator.SetViewPager(Pager);

            // Both controls move to the stored page without animation, so a restart returns to the
            // last page selected.
            Indicator.SetCurrentItem(currentPageItem);
            Pager.SetCurrentItem(currentPageItem, false);

            // The button handler is replaced here on every start, since OnStop leaves it attached.
            ReRegisterEvents();
        }

        public override void OnResume()
        {
            base.OnResume();

            // Sent on every resume, so the pages are reloaded each time the screen comes back.
            this.Activity.RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSensorCommands_Command(WirelessSensor.SerialNo), true, 15000, 0);
            });
        }

        #region NetWork And Widgets Events

        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler however often this
        /// runs, since removing an unsubscribed handler does nothing.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Commands are loaded and the content shown before the Pager check, which guards only the
        /// adapter work.
        /// </summary>
        private void ClientOnCommandModeReceived(object sender, CommandModeReceivedHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
            {
                ContentLayout.Visibility = ViewStates.Visible;
                WirelessSensor.LoadCommands(args.ProgrammingModeHandler.States, stateNames);

                if (Pager == null)
                {
                    return;
                }

                if (Pager.Adapter == null)
                {
                    cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
                    Pager.Adapter = cachedAdapter;

                    // -- Store current page
                    currentPageItem = Pager.CurrentItem;
                }
                else
                {
                    // -- Keep current adapter, it is freed after the new one is attached
                    var oldAdapter = Pager.Adapter;

                    // -- Always create new pager adapter, the cache fail when re-switch from sTrigger
                    cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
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
                    case "SetSensorCommands":
                        ClientOnSetSensorCommands(args.Reply, args.Status, args.Message);
                        break;
                    case "EnterSetupMode":
                        ClientOnEnterSetupMode(args.Reply, args.Status, args.Message);
                        break;
                }
            });
        }

        /// <summary>
        /// Outcomes: a reply with status false shows the received message with Retry and OK; a
        /// reply with status true or no status counts as success and its OK finishes the activity;
        /// no reply shows a fixed gateway error with Retry.
        /// </summary>
        private void ClientOnSetSensorCommands(bool reply, bool? status, string message)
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
                        builder.SetMessage("Siren Sensor has been programmed successfully!");
                        builder.SetPositiveButton("OK", (o, eventArgs) => Activity.Finish());
                    }
                }
                else
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Siren Sensor has been programmed successfully!");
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

            // The user must pick a button; this result dialog is not kept in Dialog, so no later
            // reply closes it.
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// When there is no reply or status is false, an error is shown and Dialog stays null. Otherwise the
        /// non-cancelable prompt is kept in Dialog, so the next SetSensorCommands or EnterSetupMode
        /// reply can close it.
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

            // Example: reply false with status true still lands here, and the check below then
            // picks the fixed gateway text; status false picks the received message.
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
            // Created before showing so the reference can be dismissed by a later reply.
            Dialog = builder.Create();
            Dialog.Show();
        }

        #endregion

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

        /// <summary>
        /// Only the network handlers are detached here; the button handler is swapped by
        /// ReRegisterEvents on the next OnStart.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            // -- Remove network events
            RemoveNetworkEvents();
        }

        #endregion
    }
}
