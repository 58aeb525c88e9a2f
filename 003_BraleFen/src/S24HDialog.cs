/*
 * Read-only dialog showing one 24-hour timer of a smart button, chosen by position from its
 * Timer24H list. It formats the ON and OFF times with their day texts, or shows INACTIVE for a
 * side that is disabled. Close is the only button.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Details of one of a smart switch's 24-hour timers (position 0 or 1): the ON and OFF times
    /// and their days.
    /// </summary>
    public class S24HDialog : DialogFragment
    {
        private readonly CalvonexSmartButton smartButton;
        private readonly int position;
        private readonly SSwitchControlDialog owner;

        public S24HDialog(CalvonexSmartButton smartButton, int position, SSwitchControlDialog owner)
        {
            this.smartButton = smartButton;
            this.position = position;
            this.owner = owner;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var dialogBuilder = new AlertDialog.Builder(contextThemeWrapper))
            {
                // Position indexes Timer24H directly, so it must be a valid index there. The title
                // shows it one-based, so position 0 appears as "24H Timer 1".
                var timer = smartButton.Timer24H[position];

                // Convert.ToDateTime converts the stored time, and "t" formats it as the current
                // culture's short time, such as 13:30 or 1:30 PM.
                var onText = timer.OnTimeEnabled
                    ? string.Format("{0}, {1}", Convert.ToDateTime(timer.OnTime).ToString("t"), timer.GetOnDaySelectedText(false))
                    : "INACTIVE";
                var offText = timer.OffTimeEnabled
                    ? string.Format("{0}, {1}", Convert.ToDateTime(timer.OffTime).ToString("t"), timer.GetOffDaySelectedText(false))
                    : "INACTIVE";

                dialogBuilder.SetTitle(string.Format("{0} - 24H Timer {1}", smartButton.Name, position + 1));
                dialogBuilder.SetMessage(string.Format("ON - {0}\nOFF - {1}", onText, offText));
                dialogBuilder.SetPositiveButton("Close", (EventHandler<DialogClickEventArgs>)null);

                return dialogBuilder.Create();
            }
        }
    }
}
