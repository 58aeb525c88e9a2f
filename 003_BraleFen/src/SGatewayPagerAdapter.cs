/*
 * Drives a pager that has a single page, and that page is always a freshly built SGatewayFragment.
 */
using Android.App;
using Android.Support.V13.App;
using Java.Lang;
using Object = Java.Lang.Object;

namespace BraleFen
{
    public class SGatewayPagerAdapter : FragmentStatePagerAdapter
    {
        private int PageCount => 1;

        public SGatewayPagerAdapter(FragmentManager fragmentManager) : base(fragmentManager)
        {
        }

        public override int Count
        {
            get { return PageCount; }
        }

        public override int GetItemPosition(Object javaObject)
        {
            // Reporting POSITION_NONE tells the pager that every existing fragment is stale, so a
            // data-set change recreates the page.
            return POSITION_NONE;
        }

        public override Fragment GetItem(int position)
        {

            var smartgateway = new SGatewayFragment();

            return smartgateway;
        }
    }
}
