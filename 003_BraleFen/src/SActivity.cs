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
