using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace BraleFen
{
    /// <summary>
    /// The drawer's "About" page: the app's version name from its package.
    /// </summary>
    public class SAboutFragment : SFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // As the settings page does, the title is set for the time this page is shown.
            Activity.Title = "About";

            var versionName = Activity.PackageManager.GetPackageInfo(Activity.PackageName, PackageInfoFlags.MetaData).VersionName;

            var layout = new LinearLayout(Activity) { Orientation = Orientation.Vertical };
            layout.AddView(new TextView(Activity) { Text = string.Format("Version {0}", versionName) });
            return layout;
        }
    }
}
