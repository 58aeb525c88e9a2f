/*
 * Shows the pocket remotes from the shared smart-data handler in a spinner and sends commands for
 * the selected remote. Five image buttons send a press command, an overflow menu opens the
 * commands, properties or delete flow, and an add button opens the add screen. OnStart looks up
 * the views once, re-registers the widget handlers and the client's network handlers, and fills
 * the list. OnStop detaches those handlers and OnDestroy releases the adapter. Client events are
 * moved onto the UI thread, save the list to a JSON file and rebuild the adapter, while
 * selectedIndex keeps the last known position between these paths.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Newict.Xamarin.Android.v17.JavaObject;
using Newtonsoft.Json;
using FenbeTra;

namespace BraleFen
{
	// ReSharper disable once InconsistentNaming
	public class SPocketRemoteSubFragment : SSubFragment, INetworkEvents, IWidgetEvents, IEvents
	{
		/// <summary>
		/// Index i holds the button that sends button number i+1. Add and remove widget events
		/// index 0 to 4 directly, so the list must hold all five views before either runs.
		/// </summary>
		public List<ImageButton> PocketRemoteButton { get; set; }
		public Spinner PocketRemoteSpinner { get; set; }
		public ImageButton PocketRemoteOverflowButton { get; set; }

		public RelativeLayout NoPocketRemoteLayout { get; set; }
		public Button AddPocketRemoteButton { get; set; }

		/// <summary>
		/// Read from the fragment arguments in OnCreate; it is 0 when the key is absent.
		/// </summary>
		public int gatewayPosition;
		/// <summary>
		/// The last known spinner position, or -1 when none is known. CurrentPocketRemote and the
		/// update handler write it.
		/// </summary>
		public int selectedIndex;

		/// <summary>
		/// Returns null while the spinner, its adapter or the shared list is missing or empty.
		/// Otherwise it converts the spinner's selected item and stores that position. With no
		/// selected item it falls back to the shared list. For example, selectedIndex 2 yields
		/// PocketRemoteList[2], and -1 yields null.
		/// </summary>
		public CalvonexPocketRemote CurrentPocketRemote
		{
			get
			{
				if (PocketRemoteSpinner == null || PocketRemoteSpinner.Adapter == null || CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList == null ||
					CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList.Count == 0)
				{
					return null;
				}

				if (PocketRemoteSpinner.SelectedItem != null)
				{
					selectedIndex = PocketRemoteSpinner.SelectedItemPosition;
					return PocketRemoteSpinner.SelectedItem.ToNetClassObject<CalvonexPocketRemote>();
				}

				// This fallback indexes the shared list rather than the adapter's items.
				return selectedIndex < 0
					? null
					: CalvonexGlobalComponents.SmartDataHandler.PocketRemoteList[selectedIndex];
			}
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			gatewayPosition = Arguments.GetInt("gatewayPosition");
			// -1 means no selection until the spinner or an update supplies one.
			selectedIndex = -1;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// attachToRoot is false because the fragment attaches the returned view itself.
			return inflater.Inflate(Resource.Layout.fragment_sub_pocketremote, container, false);
		}

		public override void OnStart()
		{
			base.OnStart();

			// Views are looked up only when missing, so a restart reuses the same instances. The
			// -= calls in the remove methods only detach handlers from the instances they were
			// added to.
			if (PocketRemoteButton == null || PocketRemoteButton.Count <= 0)
			{
				PocketRemoteButton = new List<ImageButton>
				{
					View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteButton1),
					View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteButton2),
					View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteButton3),
					View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteButton4),
					View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteButton5)
				};
			}

			if (PocketRemoteSpinner == null)
			{
				PocketRemoteSpinner = View.FindViewById<Spinner>(Resource.Id.FragSubPocketRemoteSpinner);
			}

			if (PocketRemoteOverflowButton == null)
			{
				PocketRemoteOverflowButton = View.FindViewById<ImageButton>(Resource.Id.FragSubPocketRemoteOverflowButton);
			}

			if (NoPocketRemoteLayout == null)
			{
				NoPocketRemoteLayout = View.FindViewById<RelativeLayout>(Resource.Id.FragSubPocketRemoteNoRemoteLayout);
			}

			if (AddPocketRemoteButton == null)
			{
				AddPocketRemoteButton = View.FindViewById<Button>(Resource.Id.FragSubPocketRemoteAddRemoteButton);
			}

			// The empty-state layout starts visible, and DisplayList hides it only for a non-empty
			// list. If DisplayList throws first, the layout stays shown.
			NoPocketRemoteLayout.Visibility = ViewStates.Visible;
			// This must follow the lookups, because the handlers attach to those views.
			ReRegisterEvents();

			// Any exception from DisplayList is caught and dropped, so OnStart finishes with
			// whatever state the list reached.
			try
			{
				DisplayList(CalvonexGlobalComponents.SmartDataHandler);
			}
			catch (Exception)
			{
			}
		}

		public override void OnStop()
		{
			base.OnStop();
			// OnStop detaches both sets so that events from the shared client do not reach a
			// stopped fragment, and OnStart attaches them again.
			RemoveWidgetEvents();
			RemoveNetworkEvents();
		}

		public override void OnDestroy()
		{
			// The adapter is disposed and detached before the base call. A later OnStart then
			// builds a fresh adapter through DisplayList.
			if (PocketRemoteSpinner.Adapter != null)
			{
				PocketRemoteSpinner.Adapter.Dispose();
				PocketRemoteSpinner.Adapter = null;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// The list is saved to the PocketRemote JSON file before any view check, so it is written
		/// even with no spinner. The method then takes one of three branches. An empty or null list
		/// clears the adapter and shows the empty layout. A missing adapter gets created. Otherwise
		/// the adapter's contents are replaced.
		/// </summary>
		private void DisplayList(CalvonexSmartDataHandler smartData)
		{
			if (smartData == null)
			{
				return;
			}

			// The path is set right before each save, as in the update and time-out handlers.
			AndroidFileWriter.SetFilepath("PocketRemote", "json");
			FileWriter.SaveFile(smartData.PocketRemoteList);

			if (PocketRemoteSpinner == null)
			{
				return;
			}

			// A null list and an empty list are handled alike.
			if (smartData.PocketRemoteList == null || smartData.PocketRemoteList.Count <= 0)
			{
				if (PocketRemoteSpinner.Adapter != null)
				{
					((ArrayAdapter)PocketRemoteSpinner.Adapter).Clear();
					((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetInvalidated();
					((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetChanged();
				}
				NoPocketRemoteLayout.Visibility = ViewStates.Visible;
				return;
			}

			NoPocketRemoteLayout.Visibility = ViewStates.Gone;
			// On the first non-empty list the adapter is built with the drop-down item layout. It
			// returns early because the constructor already supplied the items.
			if (PocketRemoteSpinner.Adapter == null)
			{
				PocketRemoteSpinner.Adapter = new ArrayAdapter(Activity, global::Android.Resource.Layout.SimpleSpinnerDropDownItem,
					CalvonexGlobalComponents.Client.SmartData.PocketRemoteList);
				return;
			}

			// The adapter holds a copy of the first list: a new device list (an added or deleted remote) is copied in.
			((ArrayAdapter)PocketRemoteSpinner.Adapter).Clear();
			((ArrayAdapter)PocketRemoteSpinner.Adapter).AddAll(smartData.PocketRemoteList);
			((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetInvalidated();
			((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetChanged();
		}

		/// <summary>
		/// Removing before adding means repeated calls leave each handler attached once. Detaching
		/// a handler that was never attached has no effect in C#.
		/// </summary>
		public void ReRegisterEvents()
		{
			RemoveWidgetEvents();
			RemoveNetworkEvents();
			AddWidgetEvents();
			AddNetworkEvents();
		}

		/// <summary>
		/// This needs the views from OnStart, since it indexes all five buttons and dereferences
		/// the other two.
		/// </summary>
		private void RemoveWidgetEvents()
		{
			PocketRemoteButton[0].Click -= OnPocketRemoteButton1Click;
			PocketRemoteButton[0].LongClick -= OnPocketRemoteButton1LongClick;
			PocketRemoteButton[1].Click -= OnPocketRemoteButton2Click;
			PocketRemoteButton[1].LongClick -= OnPocketRemoteButton2LongClick;
			PocketRemoteButton[2].Click -= OnPocketRemoteButton3Click;
			PocketRemoteButton[2].LongClick -= OnPocketRemoteButton3LongClick;
			PocketRemoteButton[3].Click -= OnPocketRemoteButton4Click;
			PocketRemoteButton[3].LongClick -= OnPocketRemoteButton4LongClick;
			PocketRemoteButton[4].Click -= OnPocketRemoteButton5Click;
			PocketRemoteButton[4].LongClick -= OnPocketRemoteButton5LongClick;
			AddPocketRemoteButton.Click -= AddPocketRemoteButtonOnClick;
			PocketRemoteOverflowButton.Click -= PocketRemoteOverflowButtonOnClick;
		}

		/// <summary>
		/// These explicit interface members forward to the private methods, so callers holding
		/// IWidgetEvents can toggle the widget handlers.
		/// </summary>
		void IWidgetEvents.AddWidgetEvents()
		{
			AddWidgetEvents();
		}

		void IWidgetEvents.RemoveWidgetEvents()
		{
			RemoveWidgetEvents();
		}

		private void AddWidgetEvents()
		{
			PocketRemoteButton[0].Click += OnPocketRemoteButton1Click;
			PocketRemoteButton[0].LongClick += OnPocketRemoteButton1LongClick;
			PocketRemoteButton[1].Click += OnPocketRemoteButton2Click;
			PocketRemoteButton[1].LongClick += OnPocketRemoteButton2LongClick;
			PocketRemoteButton[2].Click += OnPocketRemoteButton3Click;
			PocketRemoteButton[2].LongClick += OnPocketRemoteButton3LongClick;
			PocketRemoteButton[3].Click += OnPocketRemoteButton4Click;
			PocketRemoteButton[3].LongClick += OnPocketRemoteButton4LongClick;
			PocketRemoteButton[4].Click += OnPocketRemoteButton5Click;
			PocketRemoteButton[4].LongClick += OnPocketRemoteButton5LongClick;
			AddPocketRemoteButton.Click += AddPocketRemoteButtonOnClick;
			PocketRemoteOverflowButton.Click += PocketRemoteOverflowButtonOnClick;
		}

		/// <summary>
		/// The events live on the global client's EventManager, which is not tied to this
		/// fragment's lifetime.
		/// </summary>
		public void RemoveNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayData;
			CalvonexGlobalComponents.Client.EventManager.UpdateData -= ClientOnUpdateData;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
		}

		public void AddNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayData;
			CalvonexGlobalComponents.Client.EventManager.UpdateData += ClientOnUpdateData;
			CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;

		}

		/// <summary>
		/// The handler runs on the UI thread and returns early while the spinner or its adapter is
		/// not ready. It then loads the saved list from the same PocketRemote JSON path.
		/// </summary>
		private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				if (PocketRemoteSpinner == null)
				{
					return;
				}

				if (PocketRemoteSpinner.Adapter == null)
				{
					return;
				}

				AndroidFileWriter.SetFilepath("PocketRemote", "json");
				var oldFile = FileWriter.LoadFile<List<CalvonexPocketRemote>>();
			});
		}

		/// <summary>
		/// The incoming list is saved before any view check. With an adapter present, an empty list
		/// only clears it. A non-empty list replaces the items and restores the selection if none
		/// remains.
		/// </summary>
		private void ClientOnUpdateData(object sender, UpdateDataHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				AndroidFileWriter.SetFilepath("PocketRemote", "json");
				FileWriter.SaveFile(args.SmartData.PocketRemoteList);

				if (PocketRemoteSpinner == null)
				{
					return;
				}

				if (PocketRemoteSpinner.Adapter == null)
				{
					return;
				}

				if (args.SmartData.PocketRemoteList.Count <= 0)
				{
					((ArrayAdapter)PocketRemoteSpinner.Adapter).Clear();
					((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetInvalidated();
					((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetChanged();
					return;
				}

				if (selectedIndex < 0)
				{
					// With no known position, the first remote is chosen. For example, -1 becomes
					// 0, and with three remotes and no selected item SetSelection(0) follows.
					selectedIndex = 0;
				}

				((ArrayAdapter)PocketRemoteSpinner.Adapter).Clear();
				((ArrayAdapter)PocketRemoteSpinner.Adapter).AddAll(args.SmartData.PocketRemoteList);
				((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetInvalidated();
				((ArrayAdapter)PocketRemoteSpinner.Adapter).NotifyDataSetChanged();
				// Replacing the items can leave nothing selected, so the remembered index is
				// applied. selectedIndex is then read back from the spinner.
				if (PocketRemoteSpinner.SelectedItem == null)
				{
					PocketRemoteSpinner.SetSelection(selectedIndex);
					selectedIndex = PocketRemoteSpinner.SelectedItemPosition;
				}
			});
		}

		/// <summary>
		/// DisplayList touches the adapter and views, so it runs on the UI thread.
		/// </summary>
		private void ClientOnDisplayData(object sender, DisplayDataHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				DisplayList(args.Data);
			});
		}

		private void AddPocketRemoteButtonOnClick(object sender, EventArgs eventArgs)
		{
			Button button = sender as Button;

			// Nothing starts when the sender is not a Button or when
			// AndroidModalHandler.HasMultiClick reports the button.
			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			StartActivity(new Intent(Activity, typeof(SAddPocketRemoteActivity)));
		}

		/// <summary>
		/// The remote is read once before the menu opens, and with none the menu is not shown. Any
		/// exception while building the menu is caught and dropped.
		/// </summary>
		private void PocketRemoteOverflowButtonOnClick(object sender, EventArgs eventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			try
			{
				var remote = CurrentPocketRemote;
				if (remote == null)
					return;
				var popup = new PopupMenu(Activity, button);
				popup.Menu.Add("Commands");
				popup.Menu.Add("Properties");
				popup.Menu.Add("Delete Pocket Remote");
				popup.MenuItemClick += (o, args) =>
				{
					// Items are matched by their title text, so these cases must match the strings
					// passed to Menu.Add.
					switch (args.Item.TitleFormatted.ToString())
					{
						case "Delete Pocket Remote":
							var ctw	 = new Android.Views.ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
							var dialog = new Android.App.AlertDialog.Builder(ctw);
							dialog.SetTitle("CONFIRMATION");
							dialog.SetMessage("Are you sure you want to delete the Pocket Remote?");
							// The delete is two steps. The delete command is parked in
							// CalvonexCommands, and only the setup-mode command is sent now, with a
							// 15000 ms timeout. The response handling elsewhere is expected to
							// send the pending delete.
							dialog.SetPositiveButton("Yes", (sender1, clickEventArgs) =>
							{
								CalvonexCommands.IsDeleteCommand = true;
								// The remote is taken when the menu opened, so a list update or a
								// selection change in between cannot change which remote is deleted.
								CalvonexCommands.PendingDeleteCommand = CalvonexCommands.DeleteDeviceCommand(remote.SerialNo, false);
								CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(false), true, 15000);
							});
							// A null handler makes No simply close the dialog.
							dialog.SetNegativeButton("No", (EventHandler<Android.Content.DialogClickEventArgs>)null);
							// The dialog cannot be cancelled, so it closes only through Yes or No.
							dialog.SetCancelable(false);
							dialog.Show();
							break;
						case "Commands":
							var sCmdBuilderActivity = new Intent(Activity, typeof(SCommandBuilderActivity));
							// Commands and Properties serialize CurrentPocketRemote at selection
							// time, unlike Delete, which uses the remote read when the menu
							// opened. Both pass the JSON under "jsonData".
							sCmdBuilderActivity.PutExtra("jsonData", JsonConvert.SerializeObject(CurrentPocketRemote));
							Activity.StartActivity(sCmdBuilderActivity);
							break;
						case "Properties":
							var sPRpopPreferenceActivity = new Intent(Activity, typeof(SPRPropPreferenceActivity));
							sPRpopPreferenceActivity.PutExtra("jsonData", JsonConvert.SerializeObject(CurrentPocketRemote));
							StartActivity(sPRpopPreferenceActivity);
							break;
						default:
							Toast.MakeText(Activity, "Coming Soon in the upcoming version", ToastLength.Short).Show();
							break;
					}
				};

				popup.Show();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Short press sends PressPocketRemoteButtonCommand with true, and long press sends it with
		/// false, for the same button number, with a 15000 ms timeout. Nothing is sent while no
		/// remote is shown (an empty list).
		/// </summary>
		private void OnPocketRemoteButton1Click(object sender, EventArgs eventArgs)
		{
			// All ten press handlers follow this pattern. They drop the event for a
			// non-ImageButton sender or a multi-click, and they need a current remote.
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			// CurrentPocketRemote is read again when sending, and each read may update
			// selectedIndex.
			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 1, true), true, 15000);
		}

		/// <summary>
		/// A long press sends the same command with false in place of true.
		/// </summary>
		private void OnPocketRemoteButton1LongClick(object sender, View.LongClickEventArgs longClickEventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 1, false), true, 15000);
		}

		private void OnPocketRemoteButton2Click(object sender, EventArgs eventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 2, true), true, 15000);
		}

		private void OnPocketRemoteButton2LongClick(object sender, View.LongClickEventArgs longClickEventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 2, false), true, 15000);
		}

		private void OnPocketRemoteButton3Click(object sender, EventArgs eventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 3, true), true, 15000);
		}

		private void OnPocketRemoteButton3LongClick(object sender, View.LongClickEventArgs longClickEventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 3, false), true, 15000);
		}

		private void OnPocketRemoteButton4Click(object sender, EventArgs eventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 4, true), true, 15000);
		}

		private void OnPocketRemoteButton4LongClick(object sender, View.LongClickEventArgs longClickEventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 4, false), true, 15000);
		}

		private void OnPocketRemoteButton5Click(object sender, EventArgs eventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 5, true), true, 15000);
		}

		private void OnPocketRemoteButton5LongClick(object sender, View.LongClickEventArgs longClickEventArgs)
		{
			ImageButton button = sender as ImageButton;

			if (button == null || AndroidModalHandler.HasMultiClick(button))
			{
				return;
			}

			if (PocketRemoteSpinner == null || CurrentPocketRemote == null)
			{
				return;
			}

			// Button 5's long press follows the same pattern, with button number 5 and false.
			CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.PressPocketRemoteButtonCommand(CurrentPocketRemote.SerialNo, 5, false), true, 15000);
		}
	}
}
