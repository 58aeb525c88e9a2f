/*
 * Shows a favourites list for one gateway, whose position comes from the fragment arguments. On
 * start it subscribes to the client's display-data event and, if the client is connected, requests
 * system info and the device list. Each display-data event then rebuilds the list on the UI thread
 * with the all-off and all-on macro items, plus the first switch if there is one, and attaches a
 * new adapter. OnStop unsubscribes, so events arriving while the fragment is stopped leave the
 * list alone.
 */
using System.Collections.Generic;
using Android.Widget;
using Android.OS;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SFavouriteSubFragment : SSubFragment
    {
        public TextView SubtitleTextView { get; set; }
        public ListView FavouriteList { get; set; }
        public List<IAdvancedListComponent> FavouriteData { get; set; }
        public int gatewayPosition;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A missing "gatewayPosition" key reads as 0, which would show "Gateway 0".
            gatewayPosition = Arguments.GetInt("gatewayPosition");
            FavouriteData = new List<IAdvancedListComponent>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SFavouriteFragment, container, false);
        }

        public override void OnStart()
        {
            base.OnStart();

            SubtitleTextView = View.FindViewById<TextView>(Resource.Id.FoodSubtitleTextView);
            FavouriteList = View.FindViewById<ListView>(Resource.Id.FoodFavouriteList);

            // Removing before adding keeps exactly one subscription across repeated OnStart calls,
            // and removing a handler that was never added does nothing.
            RemoveNetworkEvents();
            AddNetworkEvents();

            // When the client is not connected, nothing is requested, so the list stays empty
            // until some later display-data event arrives.
            if (CalvonexGlobalComponents.Client.IsConnected())
                Activity.RunOnUiThread(OnFetchingListInvoked);

            SubtitleTextView.Text = "Gateway " + gatewayPosition;
        }

        private void OnFetchingListInvoked()
        {
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetSystemInfoCommand(), true, 15000, 0);
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), true, 15000, 0);
        }

        private void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayData;
        }

        private void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayData;
        }

        private void ClientOnDisplayData(object sender, DisplayDataHandlerArgs args)
        {
            // The event may be raised off the UI thread, so the list and the adapter are only
            // touched inside this UI-thread callback.
            Activity.RunOnUiThread(() =>
            {
                // Clearing first stops repeated events from piling up entries: two events still
                // leave 2 or 3 items, not 4 to 6.
                FavouriteData.Clear();
                FavouriteData.Add(SMacroDataItem.Create(gatewayPosition, SMacroCommand.Config.ALLOFF, "Turn All Off"));
                FavouriteData.Add(SMacroDataItem.Create(gatewayPosition, SMacroCommand.Config.ALLON, null));
                // The first switch, when the gateway has one.
                var smartSwitches = CalvonexGlobalComponents.Client.SmartData.SmartSwitchList;
                if (smartSwitches.Count > 0 && smartSwitches[0].SwitchList.Count > 0)
                    FavouriteData.Add(SSwitchDataItem.Create(CalvonexGlobalComponents.Client.SmartData.SmartSwitchList[0].SwitchList[0], gatewayPosition, 0, 0));

                // A fresh adapter is attached on every event, wrapping the same FavouriteData
                // list.
                FavouriteList.Adapter = new SFavouriteListAdapter(Activity, FavouriteData);
            });
        }

        public override void OnStop()
        {
            base.OnStop();

            RemoveNetworkEvents();
        }
    }
}
