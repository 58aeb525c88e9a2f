/*
 * An SFragment subclass with no members of its own; SGatewayPagerAdapter shows it as its only
 * page.
 */
using Android.OS;
using Android.Support.V13.App;
using Android.Views;

namespace BraleFen
{
    public class SGatewayFragment : SFragment    {
        public SGatewayFragment() : base()
        {
        }
    }
}
