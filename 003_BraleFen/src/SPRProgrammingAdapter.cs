/*
 * Pages one remote button's action commands in a view pager, with one SCommandSubFragment for each
 * entry of pocketRemote.ActionCommands[ButtonIndex]. The constructor stores the remote and the
 * index, then builds the fragment list that Count, GetItem and GenerateCommands read by position;
 * GetTitle reads each page's name from the same command entry. UpdateDevice only swaps the stored
 * remote and index. Only GenerateChildFragments rebuilds the list.
 */
using System.Collections.Generic;

using Android.App;
using Java.Lang;

using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;

namespace BraleFen
{
    public class SPRProgrammingAdapter : SFragmentStatePagerAdapter, ITitleProvider
    {
        private CalvonexPocketRemote pocketRemote;
        public int ButtonIndex { get; private set; }
        public CalvonexProgrammingModeHandler commandMode;

        public readonly SFragment owner;

        // Save fragment for later access
        private List<SFragment> cacheFragment;

        public SPRProgrammingAdapter(SFragment owner, FragmentManager fm, CalvonexPocketRemote pocketRemote, int buttonIndex)
            : base(fm)
        {
            this.owner = owner;
            this.pocketRemote = pocketRemote;
            this.ButtonIndex = buttonIndex;
            GenerateChildFragments();
        }

        public void UpdateDevice(CalvonexPocketRemote pocketRemote, int buttonIndex)
        {
            this.pocketRemote = pocketRemote;
            this.ButtonIndex = buttonIndex;
        }
        public void UpdateChildFragments()
        {
            // When the remote has no action commands, nothing is refreshed.
            if (pocketRemote.ActionCommands == null || pocketRemote.ActionCommands.Count <= 0) return;
            for (int i = 0; i < pocketRemote.ActionCommands[ButtonIndex].Count; i++)
            {
                ((SCommandSubFragment)cacheFragment[i]).UpdateCommandList();
            }
        }
        protected override void GenerateChildFragments()
        {
            // Create new cacheFragment
            if (cacheFragment == null)
            {
                cacheFragment = new List<SFragment>();
            }
            // The list is cleared before refilling, so regenerating never keeps old pages. A null
            // or empty ActionCommands leaves zero pages.
            cacheFragment.Clear();

            // Check Remote
            if (pocketRemote.ActionCommands == null || pocketRemote.ActionCommands.Count <= 0)
            {
                return;
            }

            // Loop
            for (var i = 0; i < pocketRemote.ActionCommands[ButtonIndex].Count; i++)
            {
                // Each sub-fragment receives the adapter, its page index, the remote and that
                // entry's CommandList.
                cacheFragment.Add(new SCommandSubFragment(this, i, pocketRemote, pocketRemote.ActionCommands[ButtonIndex][i].CommandList));
            }
        }
        public override int Count
        {
            get { return cacheFragment.Count; }
        }
        public override Fragment GetItem(int position)
        {
            return cacheFragment == null ? null : cacheFragment[position];
        }
        public override int GetItemPosition(Object item)
        {
            var fragment = (SCommandSubFragment)item;

            // Return NONE if it is not found
            var itemIndex = cacheFragment.FindIndex(sFragment => sFragment == fragment);
            // Fragments missing from the cache report PositionNone, so the pager drops them after
            // a data change. Cached fragments keep their page.
            return itemIndex >= 0 ? PositionUnchanged : PositionNone;
        }
        public string GetTitle(int position)
        {
            return pocketRemote.ActionCommands[ButtonIndex][position].Name;
        }
        public override string GenerateCommands(int position)
        {
            return ((SCommandSubFragment)cacheFragment[position]).GenerateCommands();
        }
    }
}
