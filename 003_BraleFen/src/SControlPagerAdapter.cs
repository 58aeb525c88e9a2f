/*
 * Supplies the six control pages of a view pager. The page count and titles come from the static
 * PageTitle list, and GetItem builds a new fragment for each index, so titles and fragments match
 * only by position.
 */
using System.Collections.Generic;
using Android.App;
using Android.Support.V13.App;
using Newict.Xamarin.Android.v17.Widget;

namespace BraleFen
{
    public class SControlPagerAdapter:FragmentStatePagerAdapter,ITitleProvider
    {
        /// <summary>
        /// Index order must match the cases in GetItem. Count follows this list, so a title added
        /// here without a matching case makes GetItem return null for that page.
        /// </summary>
        public static readonly List<string> PageTitle = new List<string>
        {
            "Favourites",
            "SmartSwitch",
            "Sensors",
            "Pocket Remote",
            "Macro Fragment",
            "Siren & Alarm"
        };

        public SControlPagerAdapter(FragmentManager fm) : base(fm)
        {
        }

        public override int Count
        {
            get { return PageTitle.Count;}
        }

        /// <summary>
        /// Each call builds a new fragment, and FragmentStatePagerAdapter saves and restores its
        /// state. Positions outside 0 to 5 return null.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            switch (position)
            {
                case 0:
                    {
                        return new SFavouriteSubFragment();
                    }
                case 1:
                    {
                        return new SSwitchSubFragment();
                    }
                case 2:
                    {
                        return new SSensorSubFragment();
                    }
                case 3:
                    {
                        return new SPocketRemoteSubFragment();
                    }
                case 4:
                    {
                        return new SMacroSubFragment();
                    }
                case 5:
                    {
                        return new SSirenAlarmSubFragment();
                    }
               
                default:
                    return null;
            }
        }

        public string GetTitle(int position)
        {
            // The List indexer throws ArgumentOutOfRangeException for positions below 0 or above
            // 5.
            return PageTitle[position];
        }
    }
}
