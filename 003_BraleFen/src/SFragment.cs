using Android.App;

namespace BraleFen
{
    /// <summary>
    /// Base of the app's fragments. The activity below stops SApplication's transition timer in
    /// its OnResume, which comes after the fragments' OnStart, so OnStart still sees whether the
    /// app is coming back from the background.
    /// </summary>
    public class SFragment : Fragment
    {
        public SFragment()
        {
        }

        public override void OnStart()
        {
            base.OnStart();

            var application = Activity == null ? null : Activity.Application as SApplication;
            if (application != null)
            {
                OnApplicationBackgrounded(application.WasInBackground);
            }
        }

        protected virtual void OnApplicationBackgrounded(bool wasInBackground)
        {
        }
    }
}
