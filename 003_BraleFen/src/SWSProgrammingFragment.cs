/*
 * Shows a wireless sensor's programmable commands as pages in a view pager and sends changes back
 * to the gateway. NewInstance picks the sensor's state names from its model and type. OnStart
 * fills the header, hides the content and sets up the adapter, and OnResume asks the gateway for
 * the sensor's commands. When CommandModeReceived arrives, the commands are loaded into the sensor
 * with those state names, a fresh adapter is built and the content is shown. The Apply menu item
 * calls ApplyNewCommands, and BBReply replies for EnterSetupMode and SetSensorCommands are shown
 * as alerts.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Support.V4.View;
using Android.OS;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;
using Newict.Xamarin.Android.v17;
using Newict.Xamarin.Android.v17.Widget;
using Newtonsoft.Json.Linq;
using FenbeTra;

namespace BraleFen
{
    public partial class SWSProgrammingFragment : SFragment, ViewPager.IOnPageChangeListener, 
        INetworkEvents, IWidgetEvents{
        /// <summary>
        /// Filled by NewInstance and passed to WirelessSensor.LoadCommands with each command set
        /// received.
        /// </summary>
        private List<string> stateNames;
        private CalvonexWirelessSensor WirelessSensor { get; set; }
        // Adapter
        SProgrammingAdapter cachedAdapter;
        // View
        private LinearLayout ContentLayout { get; set; }
        public NewictViewPager Pager { get; private set; }
        private TabPageIndicator Indicator { get; set; }
        private LinearLayout HeaderLayout { get; set; }
        private TextView HeaderTitle { get; set; }
        private TextView HeaderSubtitle { get; set; }
        private ImageButton HeaderMoreOverflowImageButton { get; set; }
        /// <summary>
        /// Holds the prompt asking the user to press the gateway button, so that the next reply can
        /// dismiss it before showing its own alert.
        /// </summary>
        public AlertDialog Dialog { get; private set; }

        // Retry
        private string retryCommand;

        // page
        private int currentPageItem;

        public static SWSProgrammingFragment NewInstance(
            CalvonexWirelessSensor wirelessSensor)
        {
            var fragment = new SWSProgrammingFragment
            {
                WirelessSensor = wirelessSensor
            };
            // Check Model of the sensor
            switch (wirelessSensor.Model)
            {
                // For SWS the list depends on SensorType: 0 gives trigger and close, 1 gives
                // trigger only, and any other value gives Open and Close. An unlisted model also
                // falls back to Open and Close.
                case (int)CalvonexConstants.ModelNames.SWS:
                    if (wirelessSensor.SensorType == 0)
                    {
                        fragment.stateNames = new List<string>()
                        {
                            "trigger",
                            "close"
                        };
                    }
                    else if (wirelessSensor.SensorType == 1)
                    {
                        fragment.stateNames = new List<string>()
                        {
                            "trigger"
                        };
                    }
                    else
                    {
                        fragment.stateNames = new List<string>()
                        {
                            "Open",
                            "Close"
                        };
                    }
                    break;
                case (int)CalvonexConstants.ModelNames.SBS:
                    fragment.stateNames = new List<string>()
                    {
                        "trigger",
                        "close"
                    };
                    break;
                case (int)CalvonexConstants.ModelNames.SWRAS:
                    fragment.stateNames = new List<string>()
                    {
                        "trigger"
                    };
                    break;
                case (int)CalvonexConstants.ModelNames.SBRAS:
                    fragment.stateNames = new List<string>()
                    {
                        "trigger",
                        "close"
                    };
                    break;
                case (int)CalvonexConstants.ModelNames.SLDS:
                    fragment.stateNames = new List<string>()
                    {
                        "dark",
                        "bright"
                    };
                    break;
                default:
                    fragment.stateNames = new List<string>()
                    {
                        "Open",
                        "Close"
                    };
                    break;
            }
            return fragment;
        }

        // Basic function

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Check if we have Options Menu
            SetHasOptionsMenu(true);
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            ContextThemeWrapper ctw =
                    new ContextThemeWrapper(Activity, Resource.Style.AppTheme);
            // Inflating through a clone themed with AppTheme makes the layout use the app theme,
            // whatever the host context's theme is.
            LayoutInflater lf = inflater.CloneInContext(ctw);
            // Inflate the layout for this fragment
            var view = lf.Inflate(Resource.Layout.Fragment_Programming, container, false);

            ContentLayout = view.FindViewById<LinearLayout>(Resource.Id.contentLayout);

            //Init ViewPager
            Pager = view.FindViewById<NewictViewPager>(Resource.Id.vp_command_edit);
            // Init Header
            HeaderLayout = view.FindViewById<LinearLayout>(Resource.Id.include_header);
            Indicator = view.FindViewById<TabPageIndicator>(Resource.Id.indicator_programming);
            HeaderTitle = view.FindViewById<TextView>(Resource.Id.tv_header_title);
            HeaderSubtitle = view.FindViewById<TextView>(Resource.Id.tv_header_subtitle);
            HeaderMoreOverflowImageButton =
                    view.FindViewById<ImageButton>(Resource.Id.ib_header_more_options);

            return view;
        }
        public override void OnStart()
        {
            base.OnStart();

            // The content stays hidden until the gateway's command set arrives in
            // ClientOnCommandModeReceived.
            ContentLayout.Visibility = ViewStates.Gone;
            

            // Init Header View
            HeaderTitle.Text = !string.IsNullOrEmpty(WirelessSensor.Name) ? WirelessSensor.Name : WirelessSensor.ModelName;
            HeaderSubtitle.Text = WirelessSensor.UserSerialNo;

            Indicator.SetOnPageChangeListener(this);
            Pager.SetOnPageChangeListener(this);
            Pager.IsPagingEnabled = true;
            // The first start creates the adapter. A later start whose pager still has an adapter
            // reuses it, passes it the sensor again and asks the pager to refresh.
            if (Pager.Adapter == null)
            {
                cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
                Pager.Adapter = cachedAdapter;
                currentPageItem = Pager.CurrentItem;
            }
            else
            {
                cachedAdapter = (SProgrammingAdapter)Pager.Adapter;
                cachedAdapter.UpdateDevice(WirelessSensor);
                Pager.Adapter.NotifyDataSetChanged();
            }
            Indicator.SetViewPager(Pager);
            Indicator.SetCurrentItem(Pager.CurrentItem);
            // Returns, without animation, to the page last recorded by OnPageSelected.
            Pager.SetCurrentItem(currentPageItem, false);

            // Handlers are registered on every start because OnStop removes both groups.
            ReRegisterEvents();

        }
        public override void OnResume()
        {
            base.OnResume();
            // Send GetActionTable command
            Activity.RunOnUiThread(
                () =>
                    CalvonexGlobalComponents.Client.SendCommand(
                        CalvonexCommands.GetSensorCommands_Command(WirelessSensor.SerialNo), true, 15000, 0));

        }
        public override void OnStop()
        {
            base.OnStop();

            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }  
        // Actionbar
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Item id 1 is the value OnOptionsItemSelected checks before running ApplyNewCommands.
            menu.AddSubMenu(0, 1, 1, "Apply").Item
                .SetShowAsAction(ShowAsAction.WithText | ShowAsAction.Always);
            base.OnCreateOptionsMenu(menu, inflater);
        }
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            var itemId = item.ItemId;
            if (itemId == 1)
            {
                ApplyNewCommands();
                return true;
            }
            else if (itemId == Android.Resource.Id.Home)
            {
                Activity.Finish();
                return true;
            }
            else
            {
                return base.OnOptionsItemSelected(item);
            }
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
        }
        
        public void OnPageScrollStateChanged(int state)
        {
        }

        public void OnPageSelected(int position)
        {
            // Tracked so that OnStart and ClientOnCommandModeReceived can return to the same page
            // after rebuilding the adapter.
            currentPageItem = position;
        }

        // Network Events

        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddWidgetEvents();
            AddNetworkEvents();
        }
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
        private void ClientOnCommandModeReceived(object sender, CommandModeReceivedHandlerArgs args)
        {
            Activity.RunOnUiThread(
                () =>
                {
                    ContentLayout.Visibility = ViewStates.Visible;
                    // The content is shown first, then LoadCommands receives the received states
                    // together with this model's state names.
                    WirelessSensor.LoadCommands(args.ProgrammingModeHandler.States, stateNames);
                    // Without a pager, the update stops here, after the commands are loaded but
                    // before any adapter work.
                    if (Pager == null) return;
                    if (Pager.Adapter == null)
                    {
                        cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
                        Pager.Adapter = cachedAdapter;
                        currentPageItem = Pager.CurrentItem;
                    }
                    else
                    {
                        // Each command set received gets a new adapter. The old one is disposed
                        // only after the pager points at the new one. currentPageItem is not
                        // reset, so the same page is selected again below.
                        var oldAdapter = Pager.Adapter;
                        cachedAdapter = new SProgrammingAdapter(this, FragmentManager, WirelessSensor);
                        Pager.Adapter = cachedAdapter;
                        oldAdapter.Dispose();
                    }
                    Indicator.SetViewPager(Pager);
                    Indicator.SetCurrentItem(Pager.CurrentItem);
                    Pager.SetCurrentItem(currentPageItem, false);
                });
        }

        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            Activity.RunOnUiThread(
                () =>
                {
                    // Only these two commands are handled. Other replies are ignored.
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
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message)
        {
            // Clean up
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }


            var ctw = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
            var alertDialogBuilder = new AlertDialog.Builder(ctw);
            // It is an error when reply is false or status is false. Status false shows the
            // gateway's message even when reply is also false; otherwise a fixed no-reply text is
            // shown. A reply with status true or null shows the prompt instead.
            if (!reply || status == false)
            {
                alertDialogBuilder.SetTitle("ERROR");
                if (status != null && status == false)
                {
                    alertDialogBuilder.SetMessage(message);
                }
                else
                {
                    alertDialogBuilder.SetMessage("Could not getting a reply from Gateway");
                }
                alertDialogBuilder.SetPositiveButton("OK", (sender, args) => { });
                alertDialogBuilder.SetCancelable(false);
                alertDialogBuilder.Show();
            }
            else
            {
                alertDialogBuilder.SetTitle("INFORMATION");
                alertDialogBuilder.SetMessage("Please press the button on the gateway");
                alertDialogBuilder.SetCancelable(false);
                // Created rather than only shown so it can be kept in Dialog. It has no buttons
                // and cannot be cancelled, so it closes only when a later reply, such as
                // SetSensorCommands, dismisses it.
                Dialog = alertDialogBuilder.Create();
                Dialog.Show();
            }
        }
        /// <summary>
        /// A reply with status null counts as success, like true, and its OK button finishes the
        /// activity. Errors offer Retry, which resends retryCommand, and OK, which only closes the
        /// alert.
        /// </summary>
        private void ClientOnSetSensorCommands(bool reply, bool? status, string message)
        {
            // Clean up
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }
            // Set Dialog 
            var ctw = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
            var alertDialogBuilder = new AlertDialog.Builder(ctw);
            if (reply)
            {
                if (status != null)
                {
                    if (status == false)
                    {
                        alertDialogBuilder.SetTitle("ERROR");
                        alertDialogBuilder.SetMessage(message);
                        alertDialogBuilder.SetNeutralButton("Retry", (sender, args) =>
                            CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0));
                        alertDialogBuilder.SetPositiveButton("OK", (sender, args) => { });
                    }
                    else
                    {
                        alertDialogBuilder.SetTitle("SUCCESS");
                        alertDialogBuilder.SetMessage("Sensor has been programmed successfully!");
                        alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) => Activity.Finish());
                    }
                    
                }
                else
                {
                    alertDialogBuilder.SetTitle("SUCCESS");
                    alertDialogBuilder.SetMessage("Sensor has been programmed successfully!");
                    alertDialogBuilder.SetPositiveButton("OK", (o, eventArgs) => Activity.Finish());
                }
            }
            else
            {
                alertDialogBuilder.SetTitle("ERROR");
                alertDialogBuilder.SetMessage("Could not getting a reply from Gateway");
                alertDialogBuilder.SetNeutralButton("Retry", (sender, args) =>
                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0));
                alertDialogBuilder.SetPositiveButton("OK", (sender, args) => { });
            }
            alertDialogBuilder.SetCancelable(false);
            alertDialogBuilder.Show();
        }
        
        // Widget Events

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
            // AndroidModalHandler
            var button = sender as ImageButton;
            if (button == null || button.HasMultiClick()) return;
            // The overflow button's only action is this short toast.
            Toast.MakeText(Activity, "Coming soon in the future version", ToastLength.Short).Show();
        }

    }
}
