/*
 * Turns a device's action commands into one SCommandSubFragment page per action for a state pager.
 * All pages are built once in the constructor, kept in cacheFragment and served from there, so
 * GetItem returns the same instances each time. Only wireless sensors and wireless alarms get
 * pages; any other device gives zero pages. Titles come from the action names, and
 * GenerateCommands collects each page's script by position.
 */
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using Exception = System.Exception;
using Color = Android.Graphics.Color;

namespace BraleFen
{
    /// <summary>
    /// Subclasses build their pages and produce one script per page position.
    /// </summary>
    public abstract class SFragmentStatePagerAdapter : Android.Support.V13.App.FragmentStatePagerAdapter
    {
        protected SFragmentStatePagerAdapter(FragmentManager fm) : base(fm)
        {

        }

        protected abstract void GenerateChildFragments();

        public abstract string GenerateCommands(int position);

    }

    public class SProgrammingAdapter : SFragmentStatePagerAdapter, ITitleProvider
    {
        private CalvonexDevice device;
        public CalvonexProgrammingModeHandler commandMode;
        public readonly SFragment owner;
        private List<SFragment> cacheFragment;
        public List<Fragment> fragmentChild;

        public SProgrammingAdapter(SFragment owner, FragmentManager fm, CalvonexDevice device) : base(fm)
        {
            this.owner = owner;
            this.device = device;
            GenerateChildFragments();
        }

        /// <summary>
        /// Cached pages keep their position; any other fragment gets PositionNone, so the pager
        /// drops it on NotifyDataSetChanged.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object item)
        {
            var fragment = (SCommandSubFragment) item;

            var index = cacheFragment.FindIndex(sFragment => sFragment == fragment);

            if (index >= 0)
            {
                return PositionUnchanged;
            }

            return PositionNone;
        }

        public override Java.Lang.Object InstantiateItem(View container, int position)
        {
            // Runs on every page creation, so the container's background is set again each time.
            container.SetBackgroundColor(Color.SteelBlue);
            
            return base.InstantiateItem(container, position);
        }

        public override int Count
        {
            get { return cacheFragment.Count; }
        }

        public override Fragment GetItem(int position)
        {
            if (cacheFragment == null)
            {
                return null;
            }
            // Position must lie in 0 to Count - 1; the pager only asks within Count.
            return cacheFragment[position];
        }

        /// <summary>
        /// Uses the same index as the page: page 1 shows ActionCommands[1].Name. Other device types
        /// get "Position 1".
        /// </summary>
        public string GetTitle(int position)
        {
            if (device is CalvonexWirelessSensor)
            {
                var sensor = (CalvonexWirelessSensor) device;
                return sensor.ActionCommands[position].Name;
            }
            if (device is CalvonexWirelessAlarm)
            {
                var sensor = device as CalvonexWirelessAlarm;
                return sensor.ActionCommands[position].Name;
            }
            return "Position " + position;
        }

        /// <summary>
        /// Pages follow ActionCommands order; a null or empty ActionCommands list leaves zero
        /// pages.
        /// </summary>
        protected override void GenerateChildFragments()
        {
            cacheFragment = new List<SFragment>();
            
            cacheFragment.Clear();

            if (device is CalvonexWirelessSensor)
            {
                var sensor = (CalvonexWirelessSensor) device;

                if (sensor.ActionCommands == null || sensor.ActionCommands.Count <= 0)
                {
                    return;
                }
                
                for (var i = 0; i < sensor.ActionCommands.Count; i++)
                {
                    var commandList = sensor.ActionCommands[i].CommandList;
                    cacheFragment.Add(
                            new SCommandSubFragment(this, i, sensor, commandList)
                        );
                }

                return;
            }

            if (device is CalvonexWirelessAlarm)
            {
                var alarm = device as CalvonexWirelessAlarm;

                if (alarm.ActionCommands == null || alarm.ActionCommands.Count <= 0)
                {
                    return;
                }
                
                for (var i = 0; i < alarm.ActionCommands.Count; i++)
                {
                    var commandList = alarm.ActionCommands[i].CommandList;
                    cacheFragment.Add(
                            new SCommandSubFragment(this, i, alarm, commandList)
                        );
                }
            }
        }


        /// <summary>
        /// The cast holds because GenerateChildFragments adds only SCommandSubFragment instances.
        /// </summary>
        public override string GenerateCommands(int position)
        {
            return ((SCommandSubFragment) cacheFragment[position]).GenerateCommands();
        }

        /// <summary>
        /// Every page's script, in page order, which is the order of the states the gateway sent.
        /// </summary>
        public List<string> GenerateCommands()
        {
            var states = new List<string>();
            for (var i = 0; i < Count; i++)
            {
                states.Add(GenerateCommands(i));
            }
            return states;
        }

        /// <summary>
        /// Replaces only the field: GetTitle reads the new device at once, but existing pages,
        /// built from the old device, are not rebuilt here.
        /// </summary>
        public void UpdateDevice(CalvonexDevice calvonexDevice)
        {
            device = calvonexDevice;
        }
    }
}
