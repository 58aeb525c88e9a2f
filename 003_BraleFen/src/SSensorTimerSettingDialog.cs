/*
 * Edits one on/off timer made of an enabled flag plus a start and stop time of day. OnCreateDialog
 * inflates the layout, caches its views in properties, fills missing times with today's 00:00 and
 * 06:00, and hooks the click handlers. The checkbox handler toggles Enabled and enables or
 * disables both time rows; each time row opens a 12-hour TimePickerDialog whose callback rewrites
 * only the hour and minute. Pressing OK copies Enabled, StartTime and StopTime into the
 * NewLightSettings slot that TimerType selects on the owner preference, then refreshes that slot's
 * sublabel. OnDestroy disposes the cached views, so OnCreateDialog must have set them first.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Preferences;
using Android.Views;
using FenbeTra;
using Timer = System.Timers.Timer;

namespace BraleFen
{
    public class SSensorTimerSettingDialog
        : DialogFragment
    {
        public bool Enabled { get; private set; }

        public DateTime? StartTime { get; private set; }

        public DateTime? StopTime { get; private set; }

        public CheckedTextView EnableCheckedTextView { get; private set; }

        public RelativeLayout StartTimeLayout { get; private set; }

        public RelativeLayout StopTimeLayout { get; private set; }

        public TextView StartTimeTextView { get; private set; }

        public TextView StopTimeTextView { get; private set; }

        /// <summary>
        /// Selects the settings slot that OK writes: 0 and 1 are ambient timers 1 and 2, and 2 and
        /// 3 are normal timers 1 and 2. Any other value makes SetSensorTimerOnClick throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int TimerType { get; private set; }

        /// <summary>
        /// May be null, in which case OK changes nothing outside this dialog.
        /// </summary>
        public SSensorTimerDialogPreference PreferenceOwner { get; private set; }

        public SSensorTimerSettingDialog(bool enable, DateTime? startTime, DateTime? stopTime, int timerType, SSensorTimerDialogPreference preferenceOwner = null)
        {
            Enabled = enable;
            StartTime = startTime;
            StopTime = stopTime;
            TimerType = timerType;
            PreferenceOwner = preferenceOwner;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var contextThemeWrapper = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(contextThemeWrapper))
            using (var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.SSensorTimerSettingDialog, null))
            {
                EnableCheckedTextView = dialogView.FindViewById<CheckedTextView>(Resource.Id.SSensorTimerSettingDialog_EnableCheckedTextView);
                // Both time rows start enabled or disabled to match the checkbox. A timer that
                // arrives disabled still shows its times, but its rows deliver no clicks until the
                // box is checked.
                EnableCheckedTextView.Checked = Enabled;
                StartTimeLayout = dialogView.FindViewById<RelativeLayout>(Resource.Id.SSensorTimerSettingDialog_StartTimeLayout);
                StartTimeLayout.Enabled = Enabled;
                StartTimeTextView = dialogView.FindViewById<TextView>(Resource.Id.SSensorTimerSettingDialog_StartTimeTextView);

                // A missing start becomes midnight of the current day, so the text view and later
                // the picker always have a value. For example, a null StartTime shows as 12:00 AM
                // under en-US short-time formatting.
                if (StartTime == null)
                    StartTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                StartTimeTextView.Text = StartTime.Value.ToString("t");

                StopTimeLayout = dialogView.FindViewById<RelativeLayout>(Resource.Id.SSensorTimerSettingDialog_StopTimeLayout);
                StopTimeLayout.Enabled = Enabled;
                StopTimeTextView = dialogView.FindViewById<TextView>(Resource.Id.SSensorTimerSettingDialog_StopTimeTextView);

                // A missing stop defaults to 06:00 today, which gives a 00:00 to 06:00 window when
                // both times were null.
                if (StopTime == null)
                    StopTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 6, 0, 0);
                StopTimeTextView.Text = StopTime.Value.ToString("t");

                // Each handler is removed before it is added, so a rebuilt dialog does not invoke
                // it twice.
                EnableCheckedTextView.Click -= EnableCheckedTextViewOnClick;
                EnableCheckedTextView.Click += EnableCheckedTextViewOnClick;
                StartTimeLayout.Click -= StartTimeLayoutOnClick;
                StartTimeLayout.Click += StartTimeLayoutOnClick;
                StopTimeLayout.Click -= StopTimeLayoutOnClick;
                StopTimeLayout.Click += StopTimeLayoutOnClick;

                builder.SetView(dialogView);
                builder.SetCancelable(false);
                builder.SetTitle("Set Sensor Timer");
                // Only an OK button is added, and its handler is the only place the values are
                // written back to the owner.
                builder.SetPositiveButton("OK", SetSensorTimerOnClick);
                return builder.Create();
            }
        }

        private void SetSensorTimerOnClick(object sender, DialogClickEventArgs dialogClickEventArgs)
        {
            if (PreferenceOwner == null)
                return;

            // For example, TimerType 2 with Enabled true, 22:00 and 06:00 sets Timer1Enable,
            // Timer1Start and Timer1Stop and rewrites NormalTimer1Sublabel from InitTimerSublabel.
            // The times are written even when Enabled is false.
            switch (TimerType)
            {
                case 0:
                    PreferenceOwner.NewLightSettings.AmbientTimer1Enable = Enabled;
                    PreferenceOwner.NewLightSettings.AmbientTimer1Start = StartTime;
                    PreferenceOwner.NewLightSettings.AmbientTimer1Stop = StopTime;
                    PreferenceOwner.AmbientTimer1Sublabel.Text = PreferenceOwner.InitTimerSublabel(Enabled, StartTime, StopTime);
                    break;

                case 1:
                    PreferenceOwner.NewLightSettings.AmbientTimer2Enable = Enabled;
                    PreferenceOwner.NewLightSettings.AmbientTimer2Start = StartTime;
                    PreferenceOwner.NewLightSettings.AmbientTimer2Stop = StopTime;
                    PreferenceOwner.AmbientTimer2Sublabel.Text = PreferenceOwner.InitTimerSublabel(Enabled, StartTime, StopTime);
                    break;

                case 2:
                    PreferenceOwner.NewLightSettings.Timer1Enable = Enabled;
                    PreferenceOwner.NewLightSettings.Timer1Start = StartTime;
                    PreferenceOwner.NewLightSettings.Timer1Stop = StopTime;
                    PreferenceOwner.NormalTimer1Sublabel.Text = PreferenceOwner.InitTimerSublabel(Enabled, StartTime, StopTime);
                    break;

                case 3:
                    PreferenceOwner.NewLightSettings.Timer2Enable = Enabled;
                    PreferenceOwner.NewLightSettings.Timer2Start = StartTime;
                    PreferenceOwner.NewLightSettings.Timer2Stop = StopTime;
                    PreferenceOwner.NormalTimer2Sublabel.Text = PreferenceOwner.InitTimerSublabel(Enabled, StartTime, StopTime);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Releases the view wrappers cached in OnCreateDialog and clears their properties before
        /// the base call; this assumes OnCreateDialog has run.
        /// </summary>
        public override void OnDestroy()
        {
            EnableCheckedTextView.Dispose();
            EnableCheckedTextView = null;
            StartTimeLayout.Dispose();
            StartTimeLayout = null;
            StopTimeLayout.Dispose();
            StopTimeLayout = null;
            StartTimeTextView.Dispose();
            StartTimeTextView = null;
            StopTimeTextView.Dispose();
            StopTimeTextView = null;

            base.OnDestroy();
        }

        public override void OnStart()
        {
            base.OnStart();
        }

        #region Event Handlers

        private void EnableCheckedTextViewOnClick(object sender, EventArgs eventArgs)
        {
            var textView = sender as CheckedTextView;
            if (textView == null || AndroidModalHandler.HasMultiClick(textView))
                return;

            // The click flips the check state by hand and mirrors it into Enabled and both rows.
            // Unchecking disables the time rows at once while keeping the chosen times.
            var bEnabled = !textView.Checked;
            textView.Checked = bEnabled;
            Enabled = textView.Checked;
            StartTimeLayout.Enabled = Enabled;
            StopTimeLayout.Enabled = Enabled;
        }

        private void StopTimeLayoutOnClick(object sender, EventArgs eventArgs)
        {
            var layout = sender as RelativeLayout;
            if (layout == null || AndroidModalHandler.HasMultiClick(layout))
                return;

            // The picker opens on the current stop time, or 06:00 if there is none; the final
            // false selects the 12-hour picker rather than the 24-hour one.
            using (var newDialog = new TimePickerDialog(Activity, StopTimeCallBack,
                StopTime != null ? StopTime.Value.Hour : 6, StopTime != null ? StopTime.Value.Minute : 0, false))
            {
                newDialog.SetTitle("Select End Time");
                newDialog.SetCancelable(false);
                newDialog.Show();
            }
        }

        private void StopTimeCallBack(object sender, TimePickerDialog.TimeSetEventArgs timeSetEventArgs)
        {
            // Keeps the stored date and seconds and replaces only the hour and minute. For
            // example, today 06:00:00 with 18:45 picked becomes today 18:45:00, shown as 6:45 PM
            // under en-US.
            if(StopTime != null)
                StopTime = new DateTime(StopTime.Value.Year, StopTime.Value.Month, StopTime.Value.Day,
                    timeSetEventArgs.HourOfDay, timeSetEventArgs.Minute, StopTime.Value.Second);
            else
                StopTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                    timeSetEventArgs.HourOfDay, timeSetEventArgs.Minute, DateTime.Now.Second);
            StopTimeTextView.Text = StopTime.Value.ToString("t");
        }

        /// <summary>
        /// Same rule as StopTimeCallBack, applied to StartTime and its text view.
        /// </summary>
        private void StartTimeCallBack(object sender, TimePickerDialog.TimeSetEventArgs timeSetEventArgs)
        {
            if(StartTime != null)
                StartTime = new DateTime(StartTime.Value.Year, StartTime.Value.Month, StartTime.Value.Day,
                    timeSetEventArgs.HourOfDay, timeSetEventArgs.Minute, StartTime.Value.Second);
            else
                StartTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                    timeSetEventArgs.HourOfDay, timeSetEventArgs.Minute, DateTime.Now.Second);
            StartTimeTextView.Text = StartTime.Value.ToString("t");
        }

        private void StartTimeLayoutOnClick(object sender, EventArgs eventArgs)
        {
            var layout = sender as RelativeLayout;
            if (layout == null || AndroidModalHandler.HasMultiClick(layout))
                return;

            // Starts the picker at the current start time, falling back to 00:00.
            using (var newDialog = new TimePickerDialog(Activity, StartTimeCallBack,
                StartTime != null ? StartTime.Value.Hour : 0, StartTime != null ? StartTime.Value.Minute : 0, false))
            {
                newDialog.SetTitle("Select Start Time");
                newDialog.SetCancelable(false);
                newDialog.Show();
            }
        }

        #endregion
    }
}
