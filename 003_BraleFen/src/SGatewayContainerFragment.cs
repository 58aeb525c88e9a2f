/*
 * Hosts a tabbed ViewPager. OnCreateView inflates the layout under FenbeTraTheme. OnStart then
 * finds the pager and its TabPageIndicator, makes this fragment their page-change listener, gives
 * the pager an SContainerPagerAdapter built from position if it has none, and ties the indicator
 * to it. OnDestroyView clears both references so the next OnStart looks them up in the new view.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation; 


using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.PM;

using FenbeTra;

using Android.Provider;
using Settings = Android.Provider.Settings;
using Android.Support.V4.View;
using Newtonsoft.Json.Linq;

using Android.Content.Res;
using Newict.Xamarin.Android.v17.Widget;
using Android.Preferences;
using Android.Support.V4.App;

namespace BraleFen
{
	internal class SGatewayContainerFragment : SFragment, ViewPager.IOnPageChangeListener 
	{
		/// <summary>
		/// Passed to SContainerPagerAdapter only when OnStart creates the adapter; set through
		/// NewInstance.
		/// </summary>
		public int position = 0;

		public static SGatewayContainerFragment NewInstance (int position)
		{
			// RetainInstance keeps this fragment and its position across activity recreation; its
			// views are rebuilt, and OnDestroyView drops the old ones.
			var f = new SGatewayContainerFragment { RetainInstance = true,  position = position };
			return f;
		}
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var themedContext = new ContextThemeWrapper(Activity, Resource.Style.FenbeTraTheme);
			// The cloned inflater carries the themed context, so the inflated views take their
			// attributes from FenbeTraTheme.
			var view = inflater.CloneInContext (themedContext).Inflate(Resource.Layout.FGatewayContainer_Layout, container, false);	

			return view;			
		}
		
		ViewPager pager;
		TabPageIndicator indicator;
		public override void OnDestroyView ()
		{
			pager = null;
			indicator = null;
			base.OnDestroyView ();
		}
		public override void OnStart ()
		{
			base.OnStart ();			
			
			// These lookups happen only on the first start or after OnDestroyView has cleared the
			// references.
			if (pager == null) {
				pager = View.FindViewById<ViewPager> (Resource.Id.pager);
			}
			
			if (indicator == null) {
				indicator = View.FindViewById<TabPageIndicator> (Resource.Id.indicator);
			}
			
			pager.SetOnPageChangeListener (this);
			indicator.SetOnPageChangeListener (this);
			// Keeps up to four pages on each side of the current one alive, so nearby tabs are not
			// rebuilt while swiping.
			pager.OffscreenPageLimit = 4;
			//we need to check this since after orientation chnages the pager will go out of sync
			if (pager.Adapter == null) {
				pager.Adapter = new SContainerPagerAdapter (FragmentManager, position);
			}
			indicator.SetViewPager (pager);
			
			// Aligns the indicator's tab with whatever page the pager already shows.
			indicator.SetCurrentItem (pager.CurrentItem);
			
		}
		
		public void OnPageScrollStateChanged (int state)
		{
		}
		
		public void OnPageScrolled (int position, float positionOffset, int positionOffsetPixels)
		{
		}
		
		public void OnPageSelected (int position)
		{
			// Both pager and indicator report here, so a tab picked on the indicator is pushed to
			// the pager.
			pager.CurrentItem = position;
			
		}

	}
}
