// Stand-in for Newict.Xamarin.Android.v17.Widget.TabPageIndicator: a row of tabs, one per page of a ViewPager.
using System;
using Android.Content;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Newict.Xamarin.Android.v17.Widget
{
    /// <summary>
    /// Tab strip bound to a ViewPager: one TextView per page, titled by the adapter's ITitleProvider;
    /// a tap on a tab selects that page. It takes the pager's page-change listener and passes every
    /// event on to the listener given by SetOnPageChangeListener.
    /// </summary>
    public class TabPageIndicator : LinearLayout, ViewPager.IOnPageChangeListener
    {
        ViewPager viewPager;
        ViewPager.IOnPageChangeListener listener;
        int selectedIndex;

        public TabPageIndicator(Context context)
            : this(context, null)
        {
        }

        public TabPageIndicator(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public int CurrentItem { get { return selectedIndex; } }

        public void SetOnPageChangeListener(ViewPager.IOnPageChangeListener pageChangeListener)
        {
            listener = pageChangeListener;
        }

        /// <summary>Binds the pager (it must have an adapter) and rebuilds the tabs from it.</summary>
        public void SetViewPager(ViewPager view)
        {
            if (view.Adapter == null)
                throw new InvalidOperationException("ViewPager does not have adapter instance.");
            if (viewPager != null && viewPager != view)
                viewPager.SetOnPageChangeListener(null);
            viewPager = view;
            view.SetOnPageChangeListener(this);
            NotifyDataSetChanged();
        }

        /// <summary>Rebuilds one tab per page of the pager's adapter.</summary>
        public void NotifyDataSetChanged()
        {
            RemoveAllViews();
            var adapter = viewPager.Adapter;
            var titles = adapter as ITitleProvider;
            for (int i = 0; i < adapter.Count; i++)
            {
                int page = i;
                var tab = new TextView(Context) { Text = titles != null ? titles.GetTitle(i) ?? string.Empty : string.Empty };
                tab.Click += (sender, e) => viewPager.CurrentItem = page;
                AddView(tab);
            }
            if (selectedIndex >= adapter.Count)
                selectedIndex = Math.Max(0, adapter.Count - 1);
        }

        /// <summary>Selects a page of the bound pager.</summary>
        public void SetCurrentItem(int item)
        {
            if (viewPager == null)
                throw new InvalidOperationException("ViewPager has not been bound.");
            selectedIndex = item;
            viewPager.CurrentItem = item;
        }

        public void OnPageScrollStateChanged(int state)
        {
            if (listener != null)
                listener.OnPageScrollStateChanged(state);
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            if (listener != null)
                listener.OnPageScrolled(position, positionOffset, positionOffsetPixels);
        }

        public void OnPageSelected(int position)
        {
            selectedIndex = position;
            if (listener != null)
                listener.OnPageSelected(position);
        }
    }
}
