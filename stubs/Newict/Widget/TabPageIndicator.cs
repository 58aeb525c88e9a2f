// Stand-in for Newict.Xamarin.Android.v17.Widget.TabPageIndicator, made from what the app does with it:
// bind a pager, go to a page, and hear the pager's page changes through the indicator.
using System;
using Android.Content;
using Android.Support.V4.View;
using Android.Util;
using Android.Widget;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>
    /// One TextView per page of the bound pager, named by the adapter when it is an ITitleProvider; the page on
    /// show is the Selected one. Bound, the indicator listens to the pager itself and hands every page change on
    /// to the listener the app gave it.
    /// </summary>
    public class TabPageIndicator : LinearLayout, ViewPager.IOnPageChangeListener
    {
        ViewPager pager;
        ViewPager.IOnPageChangeListener appListener;

        public TabPageIndicator(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public void SetViewPager(ViewPager viewPager)
        {
            var adapter = viewPager.Adapter;
            if (adapter == null)
                throw new InvalidOperationException("TabPageIndicator: the pager needs its adapter before it is bound.");
            pager = viewPager;
            pager.SetOnPageChangeListener(this);
            RemoveAllViews();
            var names = adapter as ITitleProvider;
            for (int page = 0; page < adapter.Count; page++)
                AddView(new TextView(Context) { Text = names?.GetTitle(page) ?? "" });
            MarkPage(pager.CurrentItem);
        }

        public void SetCurrentItem(int item)
        {
            if (pager == null)
                throw new InvalidOperationException("TabPageIndicator: SetViewPager comes first.");
            pager.CurrentItem = item;
        }

        public void SetOnPageChangeListener(ViewPager.IOnPageChangeListener listener)
        {
            appListener = listener;
        }

        void MarkPage(int page)
        {
            for (int i = 0; i < ChildCount; i++)
                GetChildAt(i).Selected = i == page;
        }

        void ViewPager.IOnPageChangeListener.OnPageSelected(int position)
        {
            MarkPage(position);
            appListener?.OnPageSelected(position);
        }

        void ViewPager.IOnPageChangeListener.OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            appListener?.OnPageScrolled(position, positionOffset, positionOffsetPixels);
        }

        void ViewPager.IOnPageChangeListener.OnPageScrollStateChanged(int state)
        {
            appListener?.OnPageScrollStateChanged(state);
        }
    }
}
