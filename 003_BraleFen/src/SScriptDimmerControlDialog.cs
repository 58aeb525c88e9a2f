/*
 * Shows a dimmer level for one script item with a seek bar and decrease and increase buttons,
 * writing each change straight into MenuItem as it happens. Before each write the current
 * Firelevel is saved as PrevFirelevel. When the item is off (Firelevel 0 or below), the dialog
 * opens at that previous level. Handlers are attached in OnStart and removed in OnStop, and Close
 * runs the handler the caller passed in.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SScriptDimmerControlDialog : DialogFragment, IWidgetEvents
    {
        /// <summary>
        /// Run when Close is pressed; the dialog itself writes nothing on close, since every change
        /// is already stored in MenuItem.
        /// </summary>
        private System.EventHandler<DialogClickEventArgs> dialogPositiveButtonOnClick;

        public TextView DimmerTextView { get; private set; }
        public SeekBar DimmerSeekbar { get; private set; }
        public ImageButton DecreaseDimmer { get; private set; }
        public ImageButton IncreaseDimmer { get; private set; }
        public SScriptDataItem MenuItem { get; private set; }

        public SScriptDimmerControlDialog(SScriptDataItem menuItem, System.EventHandler<DialogClickEventArgs> handler)
        {
            MenuItem = menuItem;
            dialogPositiveButtonOnClick = handler;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            using (var dialogContext = new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(dialogContext))
            using (View dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.DialogDimmerControl, null))
            {
                DimmerTextView = dialogView.FindViewById<TextView>(Resource.Id.DimmerDialogTextView);
                DimmerSeekbar = dialogView.FindViewById<SeekBar>(Resource.Id.DimmerDialogSeekBar);
                DecreaseDimmer = dialogView.FindViewById<ImageButton>(Resource.Id.DecreaseDimmerBtn);
                IncreaseDimmer = dialogView.FindViewById<ImageButton>(Resource.Id.IncreaseDimmerBtn);

                // For example, Firelevel 0 with PrevFirelevel 40 shows 40 and puts the bar at
                // progress 39.
                DimmerTextView.Text = MenuItem.Firelevel > 0 ? 
                                        string.Format("{0}", MenuItem.Firelevel) :
                                        string.Format("{0}", MenuItem.PrevFirelevel);

                // Seekbar progress is the level minus one, so progress 0 shows as 1 and a level of
                // 100 maps to progress 99.
                DimmerSeekbar.Progress = MenuItem.Firelevel > 0 ? MenuItem.Firelevel - 1 : MenuItem.PrevFirelevel - 1;

                builder.SetView(dialogView);

                //Add buttons
                builder.SetPositiveButton("Close", dialogPositiveButtonOnClick);
                builder.SetCancelable(false);

                return builder.Create();
            }
        }

        /// <summary>
        /// Disposes the button images before the buttons and clears each property; nothing is
        /// null-checked except the drawables, so this relies on OnCreateDialog having assigned
        /// every widget.
        /// </summary>
        public override void OnDestroy()
        {
            DimmerTextView.Dispose();
            DimmerTextView = null;

            DimmerSeekbar.Dispose();
            DimmerSeekbar = null;

            if (DecreaseDimmer.Drawable != null)
            {
                DecreaseDimmer.Drawable.Dispose();
                DecreaseDimmer.SetImageDrawable(null);
            }

            DecreaseDimmer.Dispose();
            DecreaseDimmer = null;

            if (IncreaseDimmer.Drawable != null)
            {
                IncreaseDimmer.Drawable.Dispose();
                IncreaseDimmer.SetImageDrawable(null);
            }

            IncreaseDimmer.Dispose();
            IncreaseDimmer = null;

            base.OnDestroy();
        }

        public override void OnStart()
        {
            base.OnStart();
            ReRegisterEvents();
        }

        public override void OnStop()
        {
            base.OnStop();
            RemoveWidgetEvents();
        }

        /// <summary>
        /// Reads the current level back from the text view, adds one and caps at 100, so 99 becomes
        /// 100 and 100 stays 100; setting Progress to the new level minus one keeps the bar in
        /// line.
        /// </summary>
        private void IncreaseDimmerOnClick(object sender, System.EventArgs eventArgs)
        {
            var dimmerValue = System.Convert.ToInt32(DimmerTextView.Text) + 1;
            if (dimmerValue > 100)
            {
                dimmerValue = 100;
            }

            MenuItem.PrevFirelevel = MenuItem.Firelevel;
            MenuItem.Firelevel = dimmerValue;
            DimmerTextView.Text = string.Format("{0}", dimmerValue);
            DimmerSeekbar.Progress = dimmerValue - 1;
        }

        /// <summary>
        /// Works like the increase step but is floored at 0, so 1 becomes 0 and 0 stays 0.
        /// </summary>
        private void DecreaseDimmerOnClick(object sender, System.EventArgs eventArgs)
        {
            var dimmerValue = System.Convert.ToInt32(DimmerTextView.Text) - 1;
            if (dimmerValue < 0)
            {
                dimmerValue = 0;
            }

            MenuItem.PrevFirelevel = MenuItem.Firelevel;
            MenuItem.Firelevel = dimmerValue;
            DimmerTextView.Text = string.Format("{0}", dimmerValue);
            DimmerSeekbar.Progress = dimmerValue - 1;
        }

        /// <summary>
        /// The level is stored only when the finger is lifted, as progress plus one capped at 100,
        /// so progress 49 stores 50; while dragging, ProgressChanged only updates the text.
        /// </summary>
        private void DimmerSeekbarOnStopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs stopTrackingTouchEventArgs)
        {
            var dimmerValue = stopTrackingTouchEventArgs.SeekBar.Progress + 1;
            if (dimmerValue > 100)
            {
                dimmerValue = 100;
            }

            MenuItem.PrevFirelevel = MenuItem.Firelevel;
            MenuItem.Firelevel = dimmerValue;
        }

        private void DimmerSeekbarOnProgressChanged(object sender, SeekBar.ProgressChangedEventArgs progressChangedEventArgs)
        {
            DimmerTextView.Text = string.Format("{0}", progressChangedEventArgs.Progress + 1);
        }

        /// <summary>
        /// Removing before adding keeps each handler attached once across repeated OnStart calls.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveWidgetEvents();
            AddWidgetEvents();
        }

        public void RemoveWidgetEvents()
        {
            DimmerSeekbar.ProgressChanged -= DimmerSeekbarOnProgressChanged;
            DimmerSeekbar.StopTrackingTouch -= DimmerSeekbarOnStopTrackingTouch;

            DecreaseDimmer.Click -= DecreaseDimmerOnClick;
            IncreaseDimmer.Click -= IncreaseDimmerOnClick;
        }

        public void AddWidgetEvents()
        {
            DimmerSeekbar.ProgressChanged += DimmerSeekbarOnProgressChanged;
            DimmerSeekbar.StopTrackingTouch += DimmerSeekbarOnStopTrackingTouch;

            DecreaseDimmer.Click += DecreaseDimmerOnClick;
            IncreaseDimmer.Click += IncreaseDimmerOnClick;
        }
    }
}
