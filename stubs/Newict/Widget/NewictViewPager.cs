// Stand-in for Newict.Xamarin.Android.v17.Widget.NewictViewPager: a ViewPager with a paging switch.
using Android.Content;
using Android.Support.V4.View;
using Android.Util;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>ViewPager with the switch the app sets (IsPagingEnabled); the host's swipes change pages as code does.</summary>
    public class NewictViewPager : ViewPager
    {
        public bool IsPagingEnabled { get; set; } = true;

        public NewictViewPager(Context context)
            : base(context)
        {
        }

        public NewictViewPager(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
    }
}
