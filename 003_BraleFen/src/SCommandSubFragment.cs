/*
 * Shows one page of a device's programming screen: the commands of one action, grouped by smart
 * switch. SCommandSubFragment gets its pager adapter, action index, device and command list
 * through the constructor. On every start it rebuilds a flat row list from the global smart-switch
 * list, with one header per smart switch and one row per switch entry. Each row is paired with the
 * commands whose SerialNo matches that smart switch, and the rows go to a fresh
 * SCommandListAdapter. GenerateCommands reads its script from that list adapter, so it returns an
 * empty string until the list has been shown once.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using FenbeTra.Utilities;
using Exception = System.Exception;

namespace BraleFen
{
    /// <summary>
    /// Adds no members to SFragment; SCommandSubFragment derives from it.
    /// </summary>
    public abstract class SSubFragment : SFragment
    {
    }

    /// <summary>
    /// Each instance is created by SProgrammingAdapter with one action's index and that action's
    /// command list.
    /// </summary>
    public class SCommandSubFragment : SSubFragment
    {
        readonly string stateName;
        private readonly int actionIndex;
        readonly CalvonexDevice device;
        /// <summary>
        /// Rows for the list view, in display order: each smart switch's header followed by its
        /// switch entries; cleared and refilled on every DisplayList.
        /// </summary>
        private List<IAdvancedListComponent> scriptData;

        public readonly SFragmentStatePagerAdapter pageAdapter;
        public SCommandListAdapter commandListAdapter;
        /// <summary>
        /// May be null or empty; then the message reads "No commands" and every switch gets an
        /// empty command list.
        /// </summary>
        private List<CalvonexProgrammingMode> commandList;
        private TextView commandText;

        public bool allowOnOff = true;
        public bool allowDelayTimer = true;
        public bool allowAlarmLight = true;
        public bool allowBeep = true;

        public SCommandSubFragment(SFragmentStatePagerAdapter pageAdapter,
            int actionIndex, CalvonexDevice device, List<CalvonexProgrammingMode> commandList)
            : base()
        {
            this.pageAdapter = pageAdapter;
            this.actionIndex = actionIndex;
            this.device = device;
            this.commandList = commandList;
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            

            // False leaves attaching to the fragment manager, which adds the returned view to the
            // container itself.
            var rootView = inflater.Inflate(Resource.Layout.PRChildProgrammingFragment, container, false);

            return rootView;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            // DisplayList also re-creates this list if it is null, so rows can be built even if
            // this line has not run.
            scriptData = new List<IAdvancedListComponent>();
           
        }

        public override void OnStart()
        {
            base.OnStart();

            // Rebuilt on every start, so switches added to the global list since the page was last
            // shown appear.
            UpdateCommandList();
            
        }

        public void UpdateCommandList()
        {
            // DisplayList runs first; if the layout has no list view it returns early and
            // commandListAdapter keeps its old value, possibly null.
            DisplayList();


            commandText = View.FindViewById<TextView>(Resource.Id.pRChildProgrammingFragment_MessageTextView);

            if (commandList != null && commandList.Count > 0)
            {

                // Only the first command is described: with three commands, only
                // commandList[0].ToDesc() is shown.
                commandText.Text = commandList[0].ToDesc();
            }

            else
            {
                commandText.Text = "No commands";
            }
            
        }

        private ListView CommandListView
        {
            get { return View.FindViewById<ListView>(Resource.Id.pRChildProgrammingFragment_ListView); }
        }
        /// <summary>
        /// Row count is switches plus entries. Example: two smart switches with 2 and 3 entries
        /// give 2 headers + 5 items = 7 rows, in the order of SmartSwitchList.
        /// </summary>
        private void DisplayList()
        {
            if (CommandListView == null)
            {
                return;
            }

            if (scriptData == null)
            {
                scriptData = new List<IAdvancedListComponent>();
            }
            scriptData.Clear();

            for (var x = 0; x < CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList.Count; x++)
            {
                var w = CalvonexGlobalComponents.SmartDataHandler.SmartSwitchList[x];
                scriptData.Add( SSwitchDataSection.Create(w, 0));

                for (var i = 0; i < w.SwitchList.Count; i++)
                {
                    // The result depends only on w's SerialNo, so every entry of the same smart
                    // switch gets an equal filtered list.
                    var p = GetSwitchCommandList(w);
                    var s = w.SwitchList[i];

                    // Links the entry back to the smart switch it is listed under when that link
                    // is missing.
                    if (s.SmartSwitch == null)
                    {
                        s.SmartSwitch = w;
                    }

                    scriptData.Add(SScriptDataItem.Create(s,p));
                }
            }
            
            
            // A new list adapter is created every time; an old one is detached, then disposed.
            if (CommandListView.Adapter == null)
            {
                commandListAdapter = new SCommandListAdapter(Activity, device, scriptData);
            }
            else
            {
                var oldAdapter = CommandListView.Adapter;
                CommandListView.Adapter = null;
                oldAdapter.Dispose();
                commandListAdapter = new SCommandListAdapter(Activity, device, scriptData);
            }

            CommandListView.Adapter = commandListAdapter;
        }

        /// <summary>
        /// Keeps, in original order, commands of seven concrete types whose SerialNo equals the
        /// switch's; null entries and any other type are dropped. Example: [Beep for A, Set1Switch
        /// for B, null] with a switch of serial A gives [Beep].
        /// </summary>
        private List<CalvonexProgrammingMode> GetSwitchCommandList(CalvonexSmartSwitch smartSwitch)
        {
            var switchCommandList = new List<CalvonexProgrammingMode>();
            if (commandList == null) return switchCommandList;
                        
            foreach (var commandMode in commandList)
            {
                if (commandMode == null) continue;
                
                if (commandMode is CalvonexProgrammingMode_SetAllSwitch)
                {
                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_SetAllSwitch)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    
                    continue;
                }

                if (commandMode is CalvonexProgrammingMode_ToggleAllSwitches)
                {

                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_ToggleAllSwitches)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    
                    continue;
                }

                if (commandMode is CalvonexProgrammingMode_Set1Switch)
                {

                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_Set1Switch)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    
                    continue;
                }


                if (commandMode is CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)
                {
                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_SetAllSwitchAlarmTriggerFirelevel)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    continue;
                }

                if (commandMode is CalvonexProgrammingMode_SetSwitchDelayTimer)
                {
                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_SetSwitchDelayTimer)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    continue;
                }

                if (commandMode is CalvonexProgrammingMode_CancelSwitchDelayTimer)
                {

                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_CancelSwitchDelayTimer)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }
                    
                    continue;
                }

                // Last check in the loop body, so no continue is needed after it.
                if (commandMode is CalvonexProgrammingMode_Beep)
                {
                   

                    if (smartSwitch.SerialNo == ((CalvonexProgrammingMode_Beep)commandMode).SerialNo)
                    {
                        switchCommandList.Add(commandMode);
                    }

                }

            }

            return switchCommandList;

        }


        /// <summary>
        /// SProgrammingAdapter calls this per page; the result is whatever script the list adapter
        /// builds from the rows' current state.
        /// </summary>
        public string GenerateCommands()
        {

            if (commandListAdapter != null)
            {
                return commandListAdapter.GenerateCommands();
            }
            
            return string.Empty;
        }

    }
}
