using System;
using Android.Content;
using Android.Preferences;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace BraleFen
{
    /// <summary>
    /// Preference with a SeekBar under its title. The bar's progress is the value itself
    /// (minValue..maxValue), and lifting the finger raises PreferenceStopTrackingTouch with this
    /// preference as sender.
    /// </summary>
    public class SSeekBarPreference : Preference
    {
        public int minValue = 0;
        public int maxValue = 100;

        private int currentValue;
        private SeekBar seekBar;

        public event EventHandler<SeekBar.StopTrackingTouchEventArgs> PreferenceStopTrackingTouch;

        public SSeekBarPreference(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        /// <summary>
        /// Moves the bar and shows the value as the summary.
        /// </summary>
        public int CurrentValue
        {
            get { return currentValue; }
            set
            {
                currentValue = Math.Max(minValue, Math.Min(maxValue, value));
                if (seekBar != null)
                    seekBar.Progress = currentValue;
                Summary = currentValue.ToString();
            }
        }

        protected override View OnCreateView(ViewGroup parent)
        {
            var layout = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            layout.AddView(base.OnCreateView(parent));

            seekBar = new SeekBar(Context);
            layout.AddView(seekBar);
            return layout;
        }

        protected override void OnBindView(View view)
        {
            base.OnBindView(view);
            if (seekBar == null)
                return;

            seekBar.Max = maxValue;
            seekBar.Progress = currentValue;
            seekBar.Enabled = Enabled;

            // Removed before adding, since the view is bound again on every change.
            seekBar.ProgressChanged -= SeekBarOnProgressChanged;
            seekBar.StopTrackingTouch -= SeekBarOnStopTrackingTouch;
            seekBar.ProgressChanged += SeekBarOnProgressChanged;
            seekBar.StopTrackingTouch += SeekBarOnStopTrackingTouch;
        }

        public override bool Enabled
        {
            set
            {
                base.Enabled = value;
                if (seekBar != null)
                    seekBar.Enabled = value;
            }
            get { return base.Enabled; }
        }

        private void SeekBarOnProgressChanged(object sender, SeekBar.ProgressChangedEventArgs args)
        {
            // The bar has no minimum of its own, so it is held at minValue here.
            if (args.FromUser && args.Progress < minValue)
                args.SeekBar.Progress = minValue;
        }

        private void SeekBarOnStopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs args)
        {
            CurrentValue = args.SeekBar.Progress;

            var handler = PreferenceStopTrackingTouch;
            if (handler != null)
                handler(this, args);
        }
    }
}
