/*
 * Shows the two fixed macro items for one gateway, all-off and all-on. OnCreate reads the gateway
 * position and creates the data list. Each OnStart looks up the views if they are not set yet and
 * refills the list.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SMacroSubFragment : SSubFragment
    {
        public TextView SubtitleTextView { get; set; }
        public ListView MacroList { get; set; }
        public List<IAdvancedListComponent> MacroData { get; set; }
        public int gatewayPosition;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SMacroFragment, container, false);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            gatewayPosition = Arguments.GetInt("gatewayPosition");
            MacroData = new List<IAdvancedListComponent>();
        }

        public override void OnStart()
        {
            base.OnStart();

            if (SubtitleTextView == null)
            {
                SubtitleTextView = View.FindViewById<TextView>(Resource.Id.SceneMacroSubtitleTextView);
            }

            if (MacroList == null)
            {
                MacroList = View.FindViewById<ListView>(Resource.Id.SceneMacroList);
            }

            // Clearing before adding keeps exactly two items, however many times the fragment
            // restarts.
            MacroData.Clear();
            MacroData.Add(SMacroDataItem.Create(gatewayPosition, SMacroCommand.Config.ALLOFF, null));
            MacroData.Add(SMacroDataItem.Create(gatewayPosition, SMacroCommand.Config.ALLON, null));

            // The adapter is created only once, and it wraps the same MacroData list object that
            // later starts refill in place.
            if (MacroList.Adapter == null)
            {
                MacroList.Adapter = new SMacroListAdapter(Activity, MacroData);
            }

            SubtitleTextView.Text = "Gateway " + gatewayPosition;
        }
    }
}
