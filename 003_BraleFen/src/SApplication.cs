using System;
using System.Threading;
using Android.App;
using Android.Runtime;

namespace BraleFen
{
    /// <summary>
    /// Activity transition timer class to handle app is in foreground or background!
    /// </summary>
    [global::Android.App.ApplicationAttribute]
    public class SApplication : Application
    {
        /// <summary>
        /// If no activity stops the timer within 2 seconds, the app is taken to be in the
        /// background.
        /// </summary>
        const long MaxActivityTransitionTimeMs = 2000;

        Timer activityTransitionTimer;
        Action handler;

        /// <summary>
        /// Is app to background or not
        /// </summary>
        public bool WasInBackground { get; private set; }

        protected SApplication(IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        /// <summary>
        /// Start to count down to decide app is to background or not!
        /// </summary>
        public void StartActivityTransitionTimer(Action handler)
        {
            this.handler = handler;
            // A period of 0 makes the timer fire once. The callback runs on a thread-pool thread,
            // not the UI thread.
            this.activityTransitionTimer = new System.Threading.Timer(
                this.ActivityTransitionTimerCallback, null, MaxActivityTransitionTimeMs, 0L
            );
        }

        /// <summary>
        /// Called when the count down is up, then app is to background!
        /// </summary>
        private void ActivityTransitionTimerCallback(object state)
        {
            this.WasInBackground = true;

            var callback = this.handler;
            callback?.Invoke();

            // The handler is used once; a new one must be passed with each
            // StartActivityTransitionTimer.
            this.handler = null;
        }

        /// <summary>
        /// Cancel to know if app in background or not!
        /// </summary>
        public void StopActivityTransitionTimer()
        {
            if (this.activityTransitionTimer != null)
            {
                // Disabled before disposal so no further callback is scheduled.
                this.activityTransitionTimer.Change(-1, -1);
                this.activityTransitionTimer.Dispose();
                this.activityTransitionTimer = null;
            }

            this.WasInBackground = false;
        }
    }
}
