using Android.App;
using Android.OS;

namespace BraleFen
{
    /// <summary>
    /// SControlPagerAdapter's pages for one gateway: each page gets the "gatewayPosition" argument
    /// that the sub-pages read in OnCreate.
    /// </summary>
    public class SContainerPagerAdapter : SControlPagerAdapter
    {
        private readonly int gatewayPosition;

        public SContainerPagerAdapter(FragmentManager fm, int gatewayPosition) : base(fm)
        {
            this.gatewayPosition = gatewayPosition;
        }

        public override Fragment GetItem(int position)
        {
            var fragment = base.GetItem(position);
            if (fragment != null)
            {
                var arguments = new Bundle();
                arguments.PutInt("gatewayPosition", gatewayPosition);
                fragment.Arguments = arguments;
            }
            return fragment;
        }
    }
}
