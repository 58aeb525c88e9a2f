using System;
using Android.Preferences;

namespace BraleFen
{
    /// <summary>
    /// Base of the app's preference screens; drives OnApplicationBackgrounded as SActivity does.
    /// </summary>
    public abstract class SPreferenceActivity : PreferenceActivity
    {
        protected override void OnResume()
        {
            base.OnResume();

            var application = Application as SApplication;
            if (application == null)
                return;
            var wasInBackground = application.WasInBackground;
            application.StopActivityTransitionTimer();

            OnApplicationBackgrounded(wasInBackground);
        }

        protected override void OnPause()
        {
            base.OnPause();

            var application = Application as SApplication;
            if (application == null)
                return;
            // A timer still running from an earlier pause is stopped first; its callback would
            // otherwise find the handler already used.
            application.StopActivityTransitionTimer();
            application.StartActivityTransitionTimer(
                () => Console.WriteLine("████ {0}:Application went to background", GetType().Name));
        }

        /// <summary>
        /// Raised on every resume; wasInBackground is true when the app is coming back from the
        /// background.
        /// </summary>
        protected virtual void OnApplicationBackgrounded(bool wasInBackground)
        {
        }
    }
}
