/*
 * A dialog fragment that shows one smart button's dimmer level and sends new levels to the client.
 * OnCreateDialog inflates the layout, stores the widgets in properties and shows the current
 * level. OnStart attaches handlers to the widgets and to the shared client's UpdateData event, and
 * OnStop detaches them, so updates reach the views only while the dialog is started. The Plus and
 * Minus buttons and releasing the seekbar send a SetFireLevelCommand. The shown level is refreshed
 * from the next UpdateData that carries a matching button. OnCreateDialog must run before OnStart
 * and OnDestroy, since both use the widget properties it sets.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Garrolia.Xamarin.Android.v17.Graphics;
using Garrolia.Xamarin.Android.v17.Media;
using Org.Json;
using FenbeTra;

namespace BraleFen
{
    /// <summary>
    /// Calvonex dimmer control dialog.
    /// </summary>
    public class SDimmerControlDialog : DialogFragment, INetworkEvents, IWidgetEvents, IEvents
    {
        #region Properties

        /// <summary>
        /// Gateway position corresponding to the button position in the button edit activity
        /// </summary>
        public int GatewayPosition { get; private set; }

        /// <summary>
        /// The dimmer text view.
        /// </summary>
        public TextView DimmerTextView { get; private set; }
        /// <summary>
        /// Dimmer seekbar.
        /// </summary>
        public SeekBar DimmerSeekbar { get; private set; }
        /// <summary>
        /// Gets the decrease dimmer button.
        /// </summary>
        /// <value>The decrease dimmer.</value>
        public ImageButton DecreaseDimmer { get; private set; }
        /// <summary>
        /// Gets the increase dimmer.
        /// </summary>
        /// <value>The increase dimmer.</value>
        public ImageButton IncreaseDimmer { get; private set; }

        /// <summary>
        /// Gets the smart button.
        /// </summary>
        /// <value>The smart button.</value>
        public CalvonexSmartButton SmartButton {get; private set;} 

        #endregion

        #region Constructor

        /// <summary>
        /// Dimmer constructor
        /// </summary>
        public SDimmerControlDialog(int gatewayPosition, CalvonexSmartButton smartButton)
        {
            GatewayPosition = gatewayPosition;
            // The button is replaced by a fresher copy whenever UpdateData delivers a matching
            // one.
            SmartButton = smartButton;
        }

        #endregion

        #region DialogFragment Methods

        /// <summary>
        /// Raises the create dialog event.
        /// </summary>
        /// <returns>The create dialog.</returns>
        /// <param name="savedInstanceState">Saved instance state.</param>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // Builds the dialog with the Holo light theme around a layout inflated with no parent
            // and passed to SetView.
            using (var cw = new ContextThemeWrapper(Activity, global::Android.Resource.Style.ThemeHoloLightDialog))
            using (var builder = new AlertDialog.Builder(cw))
            using (var view = Activity.LayoutInflater.Inflate(Resource.Layout.dimmer_layout, null))
            {
                DimmerTextView = view.FindViewById<TextView>(Resource.Id.DimmerTextView);
                DimmerSeekbar = view.FindViewById<SeekBar>(Resource.Id.DimmerSeekbar);
                DecreaseDimmer = view.FindViewById<ImageButton>(Resource.Id.DecreaseDimmer);
                IncreaseDimmer = view.FindViewById<ImageButton>(Resource.Id.IncreaseDimmer);

                // When FireLevel is 0, PrevFireLevel is shown so the dialog offers the last used
                // level. For example, FireLevel 0 and PrevFireLevel 40 give text "40" and progress
                // 39.
                DimmerTextView.Text = (SmartButton.FireLevel > 0 ? SmartButton.FireLevel.ToString() : SmartButton.PrevFireLevel.ToString());
                // Seekbar progress is the level minus one, so position 0 means level 1. The
                // handlers add the one back.
                DimmerSeekbar.Progress = SmartButton.FireLevel > 0 ? SmartButton.FireLevel - 1 : SmartButton.PrevFireLevel - 1;

                builder.SetView(view);
                // Close has an empty handler; clicking it dismisses the AlertDialog.
                builder.SetNegativeButton("Close", delegate { });
                builder.SetCancelable(false);
                return builder.Create();
            }
        }

        /// <summary>
        /// Raises the destroy event.
        /// </summary>
        public override void OnDestroy()
        {
            // Assumes OnCreateDialog has set every widget property.
            DimmerTextView.Dispose();
            DimmerTextView = null;

            DimmerSeekbar.Dispose();
            DimmerSeekbar = null;

            // Each button's drawable is disposed and detached before the button itself is
            // disposed.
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

        /// <summary>
        /// Raises the on start event.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            // Re-registering removes the handlers before adding them, so repeated OnStart calls do
            // not subscribe twice.
            ReRegisterEvents();
        }

        /// <summary>
        /// Raises the on stop event.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            // Detaching on stop keeps client updates from touching the views while the dialog is
            // not started.
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        #endregion

        #region Socket Listener Method

        /// <summary>
        /// The update work is posted to the UI thread because it changes views.
        /// </summary>
        void ClientOnUpdateData(object sender, UpdateDataHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
                {
                    // Matches on both Name and SerialNo. If several match, the last one wins; if
                    // none match, the old button is kept and the views are still refreshed from
                    // it.
                    foreach (var smartSwitch in args.SmartData.SmartSwitchList)
                    {
                        foreach (var smartButton in smartSwitch.SwitchList)
                        {
                            if (smartButton.Name != this.SmartButton.Name)
                                continue;

                            if (smartButton.SerialNo != this.SmartButton.SerialNo)
                                continue;

                            this.SmartButton = smartButton;
                        }
                    }

                    // Same level-to-view mapping as OnCreateDialog.
                    DimmerTextView.Text = (SmartButton.FireLevel > 0 ? SmartButton.FireLevel.ToString() : SmartButton.PrevFireLevel.ToString());
                    DimmerSeekbar.Progress = SmartButton.FireLevel > 0 ? SmartButton.FireLevel - 1 : SmartButton.PrevFireLevel - 1;
                });
        }

        #endregion

        #region Widget Methods

        void IncreaseDimmerOnClick(object sender, EventArgs eventArgs)
        {
            // The next level is read from the label, which follows the seekbar during drags. For
            // example, "100" becomes 101 and is clamped to 100.
            var NextLevel = Convert.ToInt32(DimmerTextView.Text) + 1;

            if (NextLevel > 100)
                NextLevel = 100;

            MediaPlayerHelper.PlaySound(Activity, Resource.Raw.simple_click);

            // Only a command is sent here. The label and seekbar change when the next UpdateData
            // reports the new level.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetFireLevelCommand(SmartButton.SerialNo, SmartButton.SwitchNo, NextLevel));
        }

        void DecreaseDimmerOnClick(object sender, EventArgs eventArgs)
        {
            // For example, "1" becomes 0, which is kept and sent as level 0.
            var PrevLevel = Convert.ToInt32(DimmerTextView.Text) - 1;

            if (PrevLevel < 0)
                PrevLevel = 0;

            MediaPlayerHelper.PlaySound(Activity, Resource.Raw.simple_click);

            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetFireLevelCommand(SmartButton.SerialNo, SmartButton.SwitchNo, PrevLevel));
        }

        void DimmerSeekbarOnStopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs stopTrackingTouchEventArgs)
        {
            // Progress plus one gives the level; for example, 49 sends 50. Values above 100 are
            // capped at 100.
            var FinalLevel = stopTrackingTouchEventArgs.SeekBar.Progress + 1;

            if (FinalLevel > 100)
                FinalLevel = 100;

            MediaPlayerHelper.PlaySound(Activity, Resource.Raw.simple_click);

            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetFireLevelCommand(SmartButton.SerialNo, SmartButton.SwitchNo, FinalLevel));
        }

        void DimmerSeekbarOnProgressChanged(object sender, SeekBar.ProgressChangedEventArgs progressChangedEventArgs)
        {
            // The label follows the drag live without sending anything; a command is sent only
            // when the touch is released.
            DimmerTextView.Text = (progressChangedEventArgs.Progress + 1).ToString();
        }

        #endregion

        #region Overrides to Prevent Memory Leaks

        /// <summary>
        /// Removes before adding, so each handler is attached exactly once after the call.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();

            AddWidgetEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Removes the network events.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData -= ClientOnUpdateData;
        }

        /// <summary>
        /// Adds the network events.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.UpdateData += ClientOnUpdateData;
        }

        /// <summary>
        /// Removes the widget events.
        /// </summary>
        public void RemoveWidgetEvents()
        {
            // Needs the widgets set by OnCreateDialog, and so does AddWidgetEvents.
            DimmerSeekbar.ProgressChanged -= DimmerSeekbarOnProgressChanged;
            DimmerSeekbar.StopTrackingTouch -= DimmerSeekbarOnStopTrackingTouch;

            DecreaseDimmer.Click -= DecreaseDimmerOnClick;
            IncreaseDimmer.Click -= IncreaseDimmerOnClick;
        }

        /// <summary>
        /// Adds the widget events.
        /// </summary>
        public void AddWidgetEvents()
        {
            DimmerSeekbar.ProgressChanged += DimmerSeekbarOnProgressChanged;
            DimmerSeekbar.StopTrackingTouch += DimmerSeekbarOnStopTrackingTouch;

            DecreaseDimmer.Click += DecreaseDimmerOnClick;
            IncreaseDimmer.Click += IncreaseDimmerOnClick;
        }

        #endregion
    }
}
