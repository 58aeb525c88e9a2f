using Android.App;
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

            bool wasInBackground;
            if (SActivity.Resumed(Application, out wasInBackground))
                OnApplicationBackgrounded(wasInBackground);
        }

        protected override void OnPause()
        {
            base.OnPause();
            SActivity.Paused(Application, GetType());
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
