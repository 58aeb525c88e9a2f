// Stand-in for Newict.Xamarin.Android.v17.Widget.NewictViewPager: a ViewPager whose swiping can be switched off.
using Android.Content;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>ViewPager that ignores touch (swipes) while IsPagingEnabled is false; pages still change from code.</summary>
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

        public override bool OnTouchEvent(MotionEvent e)
        {
            return IsPagingEnabled && base.OnTouchEvent(e);
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return IsPagingEnabled && base.OnInterceptTouchEvent(ev);
        }
    }
}
