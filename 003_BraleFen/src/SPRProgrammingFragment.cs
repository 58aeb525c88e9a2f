/*
 * Lets the user program a pocket remote: a spinner picks one of five buttons and a pager shows one
 * page per press state (short, long). commandListCache holds a script string per button and state;
 * OnStart fills it with empty strings when it is empty, loads it into the remote model and creates
 * or refreshes the pager adapter for the selected button. OnResume asks the gateway for the
 * remote's stored commands, and the reply replaces the cache and rebuilds the pager. Switching
 * button or pressing Apply first copies the current pages' generated scripts into the cache. Apply
 * sends all ten strings in one command, and its reply opens a result dialog. Handlers are attached
 * in OnStart and detached in OnStop.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17;
using Newict.Xamarin.Android.v17.Widget;
using FenbeTra;
using FenbeTra.Utilities;
using Exception = System.Exception;

namespace BraleFen
{
    /// <summary>
    /// Receives page changes from both its own pager and the tab indicator, plus network and widget
    /// events wired by ReRegisterEvents.
    /// </summary>
    public class SPRProgrammingFragment : SFragment, global::Android.Support.V4.View.ViewPager.IOnPageChangeListener,
        INetworkEvents, IWidgetEvents
    {
        private CalvonexPocketRemote PocketRemote { get; set; }
        private LinearLayout ContentLayout { get; set; }
        public NewictViewPager Pager { get; private set; }
        private TabPageIndicator Indicator { get; set; }
        private LinearLayout HeaderLayout { get; set; }
        private ImageButton HeaderMoreOverflowImageButton { get; set; }
        private Spinner ButtonSpinner { get; set; }

        /// <summary>
        /// Set only by NewInstance; index 0 is short press, 1 long press, and the count sets how
        /// many entries each button gets in commandListCache.
        /// </summary>
        private List<string> stateNames;

        /// <summary>
        /// Adapter the pager currently shows; its ButtonIndex says which button's cache entries
        /// GenerateCommands results are written to.
        /// </summary>
        private SPRProgrammingAdapter cachedAdapter;

        /// <summary>
        /// Indexed [button][state]: five lists for Button 1 to 5, each holding one script per
        /// state. ApplyNewCommands reads [0..4][0..1], so the cache must keep at least that shape.
        /// </summary>
        private List<List<string>> commandListCache;

        /// <summary>
        /// Text of the last SetPocketRemoteCommands command, resent as is by the Retry buttons of
        /// the result dialog.
        /// </summary>
        private string retryCommand;
        
        public AlertDialog Dialog { get; private set; }

        /// <summary>
        /// Selected state page, kept across adapter replacements so pager and indicator can be put
        /// back on it.
        /// </summary>
        private int currentPageItem;

        public static SPRProgrammingFragment NewInstance(CalvonexPocketRemote calvonexPocket)
        {
            // RetainInstance keeps this object, and the fields set here, when the activity is
            // recreated; only the views are built again.
            var instance = new SPRProgrammingFragment {RetainInstance = true, PocketRemote = calvonexPocket};
            instance.stateNames = new List<string> {"Short Press", "Long Press"};
            instance.commandListCache = new List<List<string>>();
            return instance;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Without this, OnCreateOptionsMenu is not called and the Apply item never appears.
            SetHasOptionsMenu(true);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            //  Get a Cloned LayoutInflater to Avoid Changing the Global Theme
            var context = new ContextThemeWrapper(Activity,Resource.Style.FenbeTraModernTheme33);
            var rootView = inflater.CloneInContext(context).Inflate(Resource.Layout.PRProgrammingFragment, container, false);

            ContentLayout = rootView.FindViewById<LinearLayout>(Resource.Id.sPRProgrammingFragment_Content_LinearLayout);
            Pager = rootView.FindViewById<NewictViewPager>(Resource.Id.sPRProgrammingFragment_Pager_ViewPager);
            HeaderLayout = rootView.FindViewById<LinearLayout>(Resource.Id.sPRProgrammingFragment_Header_LinearLayout);
            Indicator =
                rootView.FindViewById<TabPageIndicator>(Resource.Id.sPRProgrammingFragment_TitlePageIndicator);
            HeaderMoreOverflowImageButton =
                rootView.FindViewById<ImageButton>(Resource.Id.sPRProgrammingFragment_Header_MoreOverflow_ImageButton);
            ButtonSpinner = rootView.FindViewById<Spinner>(Resource.Id.sPRProgrammingFragment_Header_ButtonSelect_Spinner);

            return rootView;
        }

        public override void OnStart()
        {
            base.OnStart();


            // Hidden; its click handler only shows a toast.
            HeaderMoreOverflowImageButton.Visibility = ViewStates.Gone;

            // Stays hidden until ClientOnCommandModeReceived gets a reply from the gateway.
            ContentLayout.Visibility = ViewStates.Gone;

            // Set only once, so returning to the screen keeps the spinner's selection; the five
            // entries match the five lists in commandListCache.
            if (ButtonSpinner.Adapter == null)
            {
                ButtonSpinner.Adapter = new ArrayAdapter<string>(Activity, 
                global::Android.Resource.Layout.SimpleDropDownItem1Line, 
                new [] {"Button 1","Button 2","Button 3","Button 4","Button 5"} );
            }

            Pager.SetOnPageChangeListener(this);
            Indicator.SetOnPageChangeListener(this);

            Pager.IsPagingEnabled = true;


            if (commandListCache == null)
            {
                commandListCache = new List<List<string>>();
            }

            // Fills only an empty cache: with two state names this gives five lists of two empty
            // strings. A cache already loaded or edited is kept.
            if (commandListCache.Count <= 0)
            {
                for (var i = 0; i < 5; i++)
                {
                    commandListCache.Add(new List<string>());
                    for (var j = 0; j < stateNames.Count; j++)
                    {
                        commandListCache[i].Add(string.Empty);
                    }
                }
            }

            // The remote model is loaded before the adapter below is built from it.
            PocketRemote.LoadCommands(commandListCache,stateNames);


            // First start creates the adapter for the selected button; later starts reuse it,
            // point it at the remote and current selection, and refresh the pager.
            if (Pager.Adapter == null)
            {
                cachedAdapter = new SPRProgrammingAdapter(this, FragmentManager, PocketRemote, ButtonSpinner.SelectedItemPosition);
                Pager.Adapter = cachedAdapter;
                currentPageItem = Pager.CurrentItem;
            }
            else
            {
                cachedAdapter = (SPRProgrammingAdapter) Pager.Adapter;
                cachedAdapter.UpdateDevice(PocketRemote, ButtonSpinner.SelectedItemPosition);
                Pager.Adapter.NotifyDataSetChanged();
            }

            // The indicator is re-bound after adapter changes, then both go back to the remembered
            // page without animation.
            Indicator.SetViewPager(Pager);
            Indicator.SetCurrentItem(currentPageItem);
            Pager.SetCurrentItem(currentPageItem, false);


            // Removing before adding keeps repeated starts from subscribing the same handler
            // twice.
            ReRegisterEvents();
        }

        public override void OnResume()
        {
            base.OnResume();
            // Sent on every resume; the reply arrives through CommandModeReceived, whose handler
            // OnStart has already attached.
            Activity.RunOnUiThread(
                () =>
                CalvonexGlobalComponents.Client.SendCommand(
                    CalvonexCommands.GetPocketRemoteCommands_Command(PocketRemote.SerialNo), true, 15000, 0));
        }


        public override void OnStop()
        {
            base.OnStop();
            // The event manager is global, so without this the handlers would keep firing into
            // this stopped fragment.
            RemoveNetworkEvents();
            RemoveWidgetEvents();
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
                        
            // Id 1 is the value OnOptionsItemSelected matches to run ApplyNewCommands.
            menu.AddSubMenu(0, 1, 1, "Apply").Item.SetShowAsAction(ShowAsAction.Always | ShowAsAction.WithText);
            
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
                {
                    case 1:
                    {
                        ApplyNewCommands();
 
                        return true;
                    }
                    case global::Android.Resource.Id.Home:
                    {
                        // Home closes the whole activity, not just this fragment.
                        Activity.Finish();
                        return true;
                    }
                }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// First saves the shown button's pages: for Button 2 (index 1) with two states, [1][0] and
        /// [1][1] get page 0 and page 1 scripts. Other buttons keep what was saved when they were
        /// left or loaded from the gateway.
        /// </summary>
        private void ApplyNewCommands()
        {
                        
            var serialNumber = PocketRemote.SerialNo;
            
            if (cachedAdapter != null)
            {
                for (var i = 0; i < PocketRemote.ActionCommands[cachedAdapter.ButtonIndex].Count; i++)
                {
                    commandListCache[cachedAdapter.ButtonIndex][i] = cachedAdapter.GenerateCommands(i);
                }
            }

            // Argument order is all short-press scripts [0][0]..[4][0], then all long-press
            // scripts [0][1]..[4][1]; the reply comes back through BBReply as
            // "SetPocketRemoteCommands".
            CalvonexGlobalComponents.Client.SendCommand(
                CalvonexCommands.SetPocketRemoteCommands_Command(serialNumber, commandListCache[0][0],
                                                              commandListCache[1][0],
                                                              commandListCache[2][0], commandListCache[3][0],
                                                              commandListCache[4][0],
                                                              commandListCache[0][1], commandListCache[1][1],
                                                              commandListCache[2][1], commandListCache[3][1],
                                                              commandListCache[4][1]), true, -1, 0);

            // Built from the same ten values, so Retry resends exactly the text just sent.
            retryCommand = CalvonexCommands.SetPocketRemoteCommands_Command(serialNumber, commandListCache[0][0],
                                                              commandListCache[1][0],
                                                              commandListCache[2][0], commandListCache[3][0],
                                                              commandListCache[4][0],
                                                              commandListCache[0][1], commandListCache[1][1],
                                                              commandListCache[2][1], commandListCache[3][1],
                                                              commandListCache[4][1]);
        }


        public void OnPageScrollStateChanged(int state)
        {
            
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
            
        }

        public void OnPageSelected(int position)
        {
            // Remembered so later adapter rebuilds return to this page.
            currentPageItem = position;
        }

        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemoveWidgetEvents();
            AddWidgetEvents();
            AddNetworkEvents();
        }

        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.CommandModeReceived -= ClientOnCommandModeReceived;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
        }

        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.CommandModeReceived += ClientOnCommandModeReceived;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
        }

        /// <summary>
        /// Work is posted to the UI thread because it changes views. Replies whose handler is not
        /// CalvonexProgrammingModeHandler_PR are ignored. Otherwise the cache becomes the received
        /// list object itself, so later edits write into it, and a fresh adapter is built for the
        /// selected button.
        /// </summary>
        private void ClientOnCommandModeReceived(object sender, CommandModeReceivedHandlerArgs args)
        {
            Activity.RunOnUiThread(() =>
                {
                    var handler = args.ProgrammingModeHandler as CalvonexProgrammingModeHandler_PR;

                    if (handler == null)
                    {
                        return;
                    }

                    ContentLayout.Visibility = ViewStates.Visible;

                    commandListCache = handler.PRStates;
                    
                    PocketRemote.LoadCommands(handler.PRStates, stateNames);

                    if (Pager == null)
                    {
                        return;
                    }

                    if (Pager.Adapter == null)
                    {
                        cachedAdapter = new SPRProgrammingAdapter(this, FragmentManager, PocketRemote,
                                                                  ButtonSpinner.SelectedItemPosition);
                        Pager.Adapter = cachedAdapter;
                        currentPageItem = Pager.CurrentItem;
                    }
                    else
                    {
                        var oldAdapter = Pager.Adapter;
                        cachedAdapter = new SPRProgrammingAdapter(this, FragmentManager, PocketRemote,
                                                                  ButtonSpinner.SelectedItemPosition);
                        Pager.Adapter = cachedAdapter;
                        // Disposed only after the pager has switched to the new adapter, so the
                        // pager never holds a disposed one.
                        oldAdapter.Dispose();
                    }

                    Indicator.SetViewPager(Pager);
                    Indicator.SetCurrentItem(currentPageItem);
                    Pager.SetCurrentItem(currentPageItem, false);

                }
                );
        }

        /// <summary>
        /// Dispatches by command name; replies for any other command are ignored.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            Activity.RunOnUiThread(
                () =>
                    {
                     
                        switch (args.Command)
                        {
                            case "SetPocketRemoteCommands":
                                {
                                    ClientOnSetPocketRemoteCommands(args.Reply, args.Status, args.Message);
                                    break;
                                }
                            case "EnterSetupMode":
                                {
                                    ClientOnEnterSetupMode(args.Reply, args.Status, args.Message);
                                    break;
                                }
                        }
                        
                    });
        }

        /// <summary>
        /// Closes any open stored dialog first. No reply, or a reply with status false, shows an
        /// error dialog that is not stored. Status true or null shows an information dialog kept in
        /// Dialog, so the next reply can dismiss it.
        /// </summary>
        private void ClientOnEnterSetupMode(bool reply, bool? status, string message)
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var context = new ContextThemeWrapper(Activity, global::Android.Resource.Style.ThemeHoloLightDialog);

            var builder = new AlertDialog.Builder(context);

            if (reply )
            {
                if (status != null && !status.Value)
                {
                    builder.SetTitle("ERROR");
                    builder.SetMessage(message);
                    builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    builder.SetCancelable(false);
                    builder.Show();
                    return;
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                builder.SetCancelable(false);
                builder.Show();
                return;
            }
            
            builder.SetTitle("INFORMATION");
            builder.SetMessage("Please press the button on the gateway");
            builder.SetCancelable(false);
            Dialog = builder.Create();
            Dialog.Show();
        }

        /// <summary>
        /// Result of Apply. Status true or missing counts as success, and OK finishes the activity;
        /// status false or no reply shows an error with Retry. These dialogs are not stored in
        /// Dialog.
        /// </summary>
        private void ClientOnSetPocketRemoteCommands(bool reply, bool? status, string message)
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var context = new ContextThemeWrapper(Activity, global::Android.Resource.Style.ThemeHoloLightDialog);

            var builder = new AlertDialog.Builder(context);

            if (reply)
            {

                if (status != null)
                {
                    if (!status.Value)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                        builder.SetNeutralButton("Retry",(sender, args) =>
                            {
                                // Resends the saved text; its reply comes back into this method
                                // and replaces this dialog's outcome with a new one.
                                CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
                            });
                        builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Pocket Remote has been programmed successfully!");
                        builder.SetPositiveButton("OK", (o, args) =>
                        {
                            Activity.Finish();
                        });
                    }
                    
                }
                else
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Pocket Remote has been programmed successfully!");
                    builder.SetPositiveButton("OK", (o, args) =>
                    {
                        Activity.Finish();
                    });
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
                builder.SetNeutralButton("Retry", (sender, args) =>
                {
                    CalvonexGlobalComponents.Client.SendCommand(retryCommand, true, -1, 0);
                });
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            }

            // Not cancelable, so the back key cannot close it; the user must press one of its
            // buttons.
            builder.SetCancelable(false);
            builder.Show();
        }

        public void RemoveWidgetEvents()
        {
            ButtonSpinner.ItemSelected -= ButtonSpinnerOnItemSelected;
            HeaderMoreOverflowImageButton.Click -= HeaderMoreOverflowImageButtonOnClick;
        }

        public void AddWidgetEvents()
        {
            ButtonSpinner.ItemSelected += ButtonSpinnerOnItemSelected;
            HeaderMoreOverflowImageButton.Click += HeaderMoreOverflowImageButtonOnClick;
        }

        /// <summary>
        /// Returns early when HasMultiClick reports true. cachedAdapter still holds the previous
        /// button here, so its pages are saved before the switch. Example: leaving Button 1 for
        /// Button 3 writes [0][0] and [0][1], then builds pages for index 2.
        /// </summary>
        private void ButtonSpinnerOnItemSelected(object sender, AdapterView.ItemSelectedEventArgs itemSelectedEventArgs)
        {
            var spinner = sender as Spinner;

            if (spinner == null || spinner.HasMultiClick())
            {
                return;
            }


            if (cachedAdapter != null)
            {
                for (var i = 0; i < PocketRemote.ActionCommands[cachedAdapter.ButtonIndex].Count; i++)
                {
                    commandListCache[cachedAdapter.ButtonIndex][i] = cachedAdapter.GenerateCommands(i);
                }
            }

            // Reloads the remote so its model includes the edits just saved.
            PocketRemote.LoadCommands(commandListCache, stateNames);


            if (Pager.Adapter == null)
            {
                cachedAdapter = new SPRProgrammingAdapter(this, FragmentManager, PocketRemote, itemSelectedEventArgs.Position);
                Pager.Adapter = cachedAdapter;
                currentPageItem = Pager.CurrentItem;
            }
            else
            {
                cachedAdapter = (SPRProgrammingAdapter)Pager.Adapter;
                cachedAdapter.UpdateDevice(PocketRemote, itemSelectedEventArgs.Position);
                var oldAdapter = Pager.Adapter;
                // The updated adapter is replaced by a new one; the old one is disposed only after
                // the pager has switched.
                cachedAdapter = new SPRProgrammingAdapter(this, FragmentManager, PocketRemote, itemSelectedEventArgs.Position);
                Pager.Adapter = cachedAdapter;
                oldAdapter.Dispose();
            }

            Indicator.SetViewPager(Pager);
            Indicator.SetCurrentItem(currentPageItem);
            Pager.SetCurrentItem(currentPageItem, false);
        }

        private void HeaderMoreOverflowImageButtonOnClick(object sender, System.EventArgs eventArgs)
        {
            var imageButton = sender as ImageButton;

            if (imageButton == null || imageButton.HasMultiClick())
            {
                return;
            }

            // Only shows a short message; the button stays hidden by OnStart.
            Toast.MakeText(Activity, "Coming soon in the future version", ToastLength.Short).Show();
        }
    }
}
