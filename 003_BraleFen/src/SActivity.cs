using System;
using Android.App;

namespace BraleFen
{
    /// <summary>
    /// Base of the app's activities. OnPause starts SApplication's transition timer and the next
    /// OnResume stops it, so the timer fires only when no screen of the app comes up within its
    /// time, that is when the app went to the background.
    /// </summary>
    public abstract class SActivity : Activity
    {
        protected override void OnResume()
        {
            base.OnResume();

            bool wasInBackground;
            if (Resumed(Application, out wasInBackground))
                OnApplicationBackgrounded(wasInBackground);
        }

        protected override void OnPause()
        {
            base.OnPause();
            Paused(Application, GetType());
        }

        /// <summary>
        /// Stops the transition timer on a resume; false when the app is not an SApplication.
        /// Shared with SPreferenceActivity.
        /// </summary>
        internal static bool Resumed(Application app, out bool wasInBackground)
        {
            var application = app as SApplication;
            wasInBackground = application != null && application.WasInBackground;
            if (application == null)
                return false;
            application.StopActivityTransitionTimer();
            return true;
        }

        /// <summary>
        /// Starts the transition timer on a pause. Shared with SPreferenceActivity.
        /// </summary>
        internal static void Paused(Application app, Type screen)
        {
            var application = app as SApplication;
            if (application == null)
                return;
            // A timer still running from an earlier pause is stopped first; its callback would
            // otherwise find the handler already used.
            application.StopActivityTransitionTimer();
            application.StartActivityTransitionTimer(
                () => Console.WriteLine("████ {0}:Application went to background", screen.Name));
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
