using Android.App;
using Android.Content.PM;

namespace BraleFen
{
    /// <summary>
    /// Display settings; the screen has no entries.
    /// </summary>
    [Activity(
        Label = "Display",
        Icon = "@drawable/icon",
        ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/Theme.Senzostyle")]
    public class SDisplayPreferenceActivity : SPreferenceActivity
    {
    }
}
