/*
 * Builds an alert dialog titled Macro Info that lists four fixed switch entries through
 * CalvonexMacroInfoDialogAdapter, with a Done button and the builder's cancelable flag set to
 * false.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
    public class SMacroInfoDialog : DialogFragment
    {
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var dialogBuilder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // The entries are fixed: ids 1001 to 1004 and labels Switch 1 to Switch 4, each
                // with the same empty, true and 0 arguments.
                var data = new AdvancedMenuItem[]
                {
                    AdvancedMenuItem.Create(1001, "Switch 1",string.Empty,true,0),
                    AdvancedMenuItem.Create(1002, "Switch 2",string.Empty,true,0),
                    AdvancedMenuItem.Create(1003, "Switch 3",string.Empty,true,0),
                    AdvancedMenuItem.Create(1004, "Switch 4",string.Empty,true,0)
                };

                dialogBuilder.SetAdapter(new CalvonexMacroInfoDialogAdapter(base.Activity, data), (sender, args) => { });
                dialogBuilder.SetTitle("Macro Info");

                // A null listener leaves the button with only its default behaviour of closing the
                // dialog.
                dialogBuilder.SetPositiveButton("Done", (EventHandler<DialogClickEventArgs>) null);
                dialogBuilder.SetCancelable(false);

                return dialogBuilder.Create();
            }
        }
    }
}
