/*
 * Shows a floor-management dialog. OnCreateDialog builds an AlertDialog whose title bar comes from
 * SetupCustomTitle: a blue "Manage Floors" label with an add button beside it. Below the title sit
 * a fixed three-entry list and OK/Cancel buttons. The add button sends its clicks to
 * AddFloorButtonOnClick, which returns early for any sender that is not an ImageButton or that
 * AndroidModalHandler.HasMultiClick flags.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Preferences;
using Android.Views;
using FenbeTra;

namespace BraleFen
{
    public class SFloorDialog
        : DialogFragment
    {
        /// <summary>
        /// Set only by the one-argument constructor; the parameterless constructor leaves it null.
        /// </summary>
        private Preference FloorPreference { get; set; }

        public SFloorDialog()
        {
        }

        public SFloorDialog(Preference floorPreference)
        {
            FloorPreference = floorPreference;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The Holo light dialog theme is applied through a wrapper around Activity, so the
            // builder uses that theme instead of the activity's own.
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            {
                builder.SetCustomTitle(SetupCustomTitle());
                builder.SetAdapter(new ArrayAdapter<string>(Activity, Android.Resource.Layout.SelectDialogItem,
                    new List<string> { "Appple", "bananas", "Cakes" }), (IDialogInterfaceOnClickListener)null);
                builder.SetPositiveButton("OK", (IDialogInterfaceOnClickListener)null);
                builder.SetNegativeButton("Cancel", (IDialogInterfaceOnClickListener)null);
                builder.SetCancelable(false);
                return builder.Create();
            }
        }

        private View SetupCustomTitle()
        {
            var linearLayout = new LinearLayout(Activity);
            var imgBtnPlus = new ImageButton(Activity, null, 16843567);
            using (var txtDialogTitle = new TextView(Activity))
            using (var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent, 1f))
            {
                linearLayout.Orientation = Orientation.Horizontal;
                linearLayout.SetGravity(GravityFlags.CenterVertical);
                linearLayout.SetPadding(10, 0, 10, 0);
                txtDialogTitle.Text = "Manage Floors";
                txtDialogTitle.Gravity = GravityFlags.CenterVertical;
                txtDialogTitle.TextSize = 20;
                txtDialogTitle.SetTextColor(Color.Rgb(64, 191, 255));
                imgBtnPlus.SetImageResource(Android.Resource.Drawable.IcMenuAdd);
                // Removing before adding keeps at most one AddFloorButtonOnClick subscription on
                // the button.
                imgBtnPlus.Click -= AddFloorButtonOnClick;
                imgBtnPlus.Click += AddFloorButtonOnClick;
                // The title's layout params carry weight 1 in a horizontal layout, so the label
                // takes the spare width and pushes the add button to the right edge.
                linearLayout.AddView(txtDialogTitle, layoutParams);
                linearLayout.AddView(imgBtnPlus);
                return linearLayout;
            }
        }

        private void AddFloorButtonOnClick(object sender, System.EventArgs eventArgs)
        {
            // Only ImageButton senders are handled; anything else returns at once.
            var imgBtn = sender as ImageButton;
            if(imgBtn == null)
                return;

            if (AndroidModalHandler.HasMultiClick(imgBtn))
                return;
        }
    }
}
