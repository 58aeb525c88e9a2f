/*
 * A screen fragment that shows at most one siren or alarm device: either the wireless alarm object
 * the client reports, or a sensor whose Model equals WirelessSirenModel. While started it listens
 * to three client events, and each one, on the UI thread, picks the device into SirenAlarmDevice.
 * That shared field drives both the item view and the overflow menu. With no device, a placeholder
 * layout is shown in place of the item. Two buttons open the add screens. The overflow menu opens
 * commands or properties screens, or confirms a delete and starts it by sending an
 * enter-setup-mode command.
 */
using System;
using Android.App;
using Newtonsoft.Json;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using FenbeTra;
using Android.Graphics;

namespace BraleFen
{
	public class SSirenAlarmSubFragment : SSubFragment, INetworkEvents, IWidgetEvents
	{
		/// <summary>
		/// Sensors whose Model equals this value are treated as the siren device; every sensor list
		/// scan compares against it.
		/// </summary>
		private const int WirelessSirenModel = 130;

		private LinearLayout SirenAlarmItemLayout { get; set; }
		private RelativeLayout NoSirenAlarmLayout { get; set; }
		private TextView SirenAlarmItemSerialNo { get; set; }
		private ImageView NoReportImageView { get; set; }
		private ImageView StatusImageView { get; set; }
		private ImageView TamperImageView { get; set; }
		private ImageView SirenAlarmIconView { get; set; }
		/// <summary>
		/// Read from the fragment arguments in OnCreate; Bundle.GetInt yields 0 when the key is
		/// absent, and a null Arguments would throw there.
		/// </summary>
		public int gatewayPosition;
		private TextView SirenAlarmLabel { get; set; }
		private TextView SirenAlarmSubLabel { get; set; }
		private ImageButton SirenAlarmMoreOverflowButton { get; set; }
		private Button AddSirenButton { get; set; }
		private Button AddAlarmButton { get; set; }
		/// <summary>
		/// The one device currently shown; null means the placeholder layout is visible. It
		/// survives OnStop, so OnStart can redraw it without waiting for a new event.
		/// </summary>
		private CalvonexDevice SirenAlarmDevice { get; set; }

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			gatewayPosition = Arguments.GetInt("gatewayPosition");
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.s_fragment_siren_alarm, container, false);
		}

		/// <summary>
		/// Views are looked up here, before ReRegisterEvents, because RemoveWidgetEvents and
		/// AddWidgetEvents dereference the three buttons and would fail on unassigned properties.
		/// </summary>
		public override void OnStart()
		{
			base.OnStart();
			SirenAlarmItemLayout = View.FindViewById<LinearLayout>(Resource.Id.sirenAlarmItem);
			NoSirenAlarmLayout = View.FindViewById<RelativeLayout>(Resource.Id.noSirenAlarmLayout);
			NoReportImageView = View.FindViewById<ImageView>(Resource.Id.imageview_device_wireless_NoReport);
			StatusImageView = View.FindViewById<ImageView>(Resource.Id.imageview_status);
			TamperImageView = View.FindViewById<ImageView>(Resource.Id.imageview_device_wireless_tamper);
			SirenAlarmItemSerialNo = View.FindViewById<TextView>(Resource.Id.s_siren_alarm_item_serial_no);
			SirenAlarmIconView = View.FindViewById<ImageView>(Resource.Id.imageview_device);
			SirenAlarmLabel = View.FindViewById<TextView>(Resource.Id.label);
			SirenAlarmSubLabel = View.FindViewById<TextView>(Resource.Id.sublabel);
			SirenAlarmMoreOverflowButton = View.FindViewById<ImageButton>(Resource.Id.button_more);
			AddSirenButton = View.FindViewById<Button>(Resource.Id.addSirenButton);
			AddAlarmButton = View.FindViewById<Button>(Resource.Id.addAlarmButton);

			// Start from the empty state on every start; a remembered device then replaces it
			// through UpdateView below.
			SirenAlarmItemLayout.Visibility = ViewStates.Gone;
			NoSirenAlarmLayout.Visibility = ViewStates.Visible;

			// Removing before adding means repeated starts never leave handlers subscribed twice,
			// since unsubscribing a handler that is not attached has no effect.
			ReRegisterEvents();
			try
			{
				// Exceptions from the redraw, such as an unmapped status value, are swallowed here
				// so the fragment still starts.
				if (SirenAlarmDevice != null)
				{
					UpdateView(SirenAlarmDevice);
				}
			}
			catch (Exception exception)
			{
			}
		}



		public override void OnStop()
		{
			base.OnStop();
			// Unsubscribing on stop keeps client events from updating views while the fragment is
			// not visible.
			RemoveNetworkEvents();
			RemoveWidgetEvents();
		}

		/// <summary>
		/// Dispatches on runtime type, testing CalvonexWirelessAlarm first; a device of neither
		/// type leaves the view as it was.
		/// </summary>
		private void UpdateView(CalvonexDevice sirenAlarmDevice)
		{
			if (sirenAlarmDevice is CalvonexWirelessAlarm)
			{
				UpdateWirelessAlarmView(sirenAlarmDevice as CalvonexWirelessAlarm);
			}
			else if (sirenAlarmDevice is CalvonexWirelessSensor)
			{
				UpdateSirenSensorView(sirenAlarmDevice as CalvonexWirelessSensor);
			}
		}

		private void UpdateSirenSensorView(CalvonexWirelessSensor sirenSensor)
		{
			if (sirenSensor == null) return;
			SirenAlarmItemLayout.Visibility = ViewStates.Visible;
			NoSirenAlarmLayout.Visibility = ViewStates.Gone;
			SirenAlarmItemSerialNo.Text = sirenSensor.UserSerialNo;
			SirenAlarmLabel.Text = sirenSensor.Name;

			// The three known values map to Unknown, Active and Triggered labels; any other
			// SensorStatus throws, and only the OnStart call path catches that.
			switch ((EBooleanStatus)sirenSensor.SensorStatus)
			{
				case (EBooleanStatus.Unknown):
					SirenAlarmSubLabel.Text = "Status: Unknown";
					break;
				case (EBooleanStatus.Inactive):
					SirenAlarmSubLabel.Text = "Status: Active";
					break;
				case (EBooleanStatus.Active):
					SirenAlarmSubLabel.Text = "Status: Triggered";
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Icons for a sensor come from SSensorDataItem helpers, unlike the wireless alarm,
			// whose icons are fixed resources picked by the switch in UpdateWirelessAlarmView.
			SirenAlarmIconView.SetImageResource(SSensorDataItem.GetSensorStatus(sirenSensor));
			StatusImageView.SetImageResource(SSensorDataItem.GetSensorOnlineStatus(sirenSensor));
			TamperImageView.Visibility = ViewStates.Visible;
			TamperImageView.SetImageResource(SSensorDataItem.GetSensorTamper(sirenSensor));
			NoReportImageView.Visibility = ViewStates.Visible;
			NoReportImageView.SetImageResource(SSensorDataItem.GetNoReport(sirenSensor));

		}

		private void UpdateWirelessAlarmView(CalvonexWirelessAlarm wirelessAlarm)
		{
			if (wirelessAlarm == null) return;
			SirenAlarmItemLayout.Visibility = ViewStates.Visible;
			NoSirenAlarmLayout.Visibility = ViewStates.Gone;
			SirenAlarmItemSerialNo.Text = wirelessAlarm.UserSerialNo;
			SirenAlarmLabel.Text = "Wireless Alarm Interface";

			// IsSirenOn drives three things at once: the label, the status dot (gray only for
			// Unknown, green otherwise) and the siren icon colour (gray, green or red).
			switch ((EBooleanStatus)wirelessAlarm.IsSirenOn)
			{
				case (EBooleanStatus.Unknown):
					SirenAlarmSubLabel.Text = "Status: Unknown";
					StatusImageView.SetImageResource(Resource.Drawable.status_gray);
					SirenAlarmIconView.SetImageResource(Resource.Mipmap.siren_gray);
					break;
				case (EBooleanStatus.Inactive):
					SirenAlarmSubLabel.Text = "Status: Active";
					StatusImageView.SetImageResource(Resource.Drawable.status_green);
					SirenAlarmIconView.SetImageResource(Resource.Mipmap.siren_green);
					break;
				case (EBooleanStatus.Active):
					SirenAlarmSubLabel.Text = "Status: Triggered";
					StatusImageView.SetImageResource(Resource.Drawable.status_green);
					SirenAlarmIconView.SetImageResource(Resource.Mipmap.siren_red);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// A wireless alarm has no tamper or no-report indicator, so both views are cleared as
			// well as hidden, leaving no sensor icon from an earlier render.
			TamperImageView.SetImageResource(Android.Resource.Color.Transparent);
			TamperImageView.Visibility = ViewStates.Gone;
			NoReportImageView.SetImageResource(Android.Resource.Color.Transparent);
			NoReportImageView.Visibility = ViewStates.Gone;
		}


		public void ReRegisterEvents()
		{
			RemoveNetworkEvents();
			RemoveWidgetEvents();

			AddNetworkEvents();
			AddWidgetEvents();
		}

		public void RemoveNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.UpdateWirelessAlarm -= ClientOnUpdateWirelessAlarm;
			CalvonexGlobalComponents.Client.EventManager.DisplayData -= ClientOnDisplayData;
			CalvonexGlobalComponents.Client.EventManager.UpdateStatus -= ClientOnUpdateStatus;
		}

		public void AddNetworkEvents()
		{
			CalvonexGlobalComponents.Client.EventManager.UpdateWirelessAlarm += ClientOnUpdateWirelessAlarm;
			CalvonexGlobalComponents.Client.EventManager.DisplayData += ClientOnDisplayData;
			CalvonexGlobalComponents.Client.EventManager.UpdateStatus += ClientOnUpdateStatus;
		}

		/// <summary>
		/// Alarm updates are ignored while a siren sensor is shown, so the sensor wins over the
		/// alarm object; a null AlarmData otherwise clears the view to the placeholder.
		/// </summary>
		private void ClientOnUpdateWirelessAlarm(object sender, UpdateWirelessAlarmHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				if ((SirenAlarmDevice as CalvonexWirelessSensor)?.Model == WirelessSirenModel) return;
				if (args.Handler.AlarmData != null)
				{
					SirenAlarmDevice = args.Handler.AlarmData;
					SirenAlarmItemLayout.Visibility = ViewStates.Visible;
					NoSirenAlarmLayout.Visibility = ViewStates.Gone;
					UpdateView(SirenAlarmDevice);
				}
				else
				{
					SirenAlarmDevice = null;
					SirenAlarmItemLayout.Visibility = ViewStates.Gone;
					NoSirenAlarmLayout.Visibility = ViewStates.Visible;
				}
			});
		}

		/// <summary>
		/// The first sensor in args.Data.SensorList with the siren model wins and returns early.
		/// The loop runs only when the client's own SmartData.SensorList is non-empty. Otherwise
		/// the client's AlarmData is used, and with neither the view goes empty.
		/// </summary>
		private void ClientOnDisplayData(object sender, DisplayDataHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				if (CalvonexGlobalComponents.Client.SmartData.SensorList != null && CalvonexGlobalComponents.Client.SmartData.SensorList.Count > 0)
				{
					foreach (var sensor in args.Data.SensorList)
					{
						if (sensor.Model == WirelessSirenModel)
						{
							SirenAlarmDevice = sensor;
							SirenAlarmItemLayout.Visibility = ViewStates.Visible;
							NoSirenAlarmLayout.Visibility = ViewStates.Gone;
							UpdateView(SirenAlarmDevice);
							return;
						}
					}
				}

				// Reached when no siren sensor was found, so the alarm object is the fallback.
				if (CalvonexGlobalComponents.Client.SmartData.AlarmData != null)
				{
					SirenAlarmDevice = CalvonexGlobalComponents.Client.SmartData.AlarmData;
					SirenAlarmItemLayout.Visibility = ViewStates.Visible;
					NoSirenAlarmLayout.Visibility = ViewStates.Gone;
					UpdateView(SirenAlarmDevice);
				}
				else
				{
					SirenAlarmDevice = null;
					SirenAlarmItemLayout.Visibility = ViewStates.Gone;
					NoSirenAlarmLayout.Visibility = ViewStates.Visible;
				}
			});
		}

		/// <summary>
		/// Status updates are skipped while a wireless alarm is shown. Otherwise the device is
		/// replaced by the first siren-model sensor in the update, or cleared when the update holds
		/// none.
		/// </summary>
		private void ClientOnUpdateStatus(object sender, UpdateStatusHandlerArgs args)
		{
			Activity.RunOnUiThread(() =>
			{
				if (SirenAlarmDevice is CalvonexWirelessAlarm) return;
				if (args.SmartData.SensorList != null && args.SmartData.SensorList.Count > 0)
				{
					foreach (var sensor in args.SmartData.SensorList)
					{
						if (sensor.Model == WirelessSirenModel)
						{
							SirenAlarmDevice = sensor;
							SirenAlarmItemLayout.Visibility = ViewStates.Visible;
							NoSirenAlarmLayout.Visibility = ViewStates.Gone;
							UpdateView(SirenAlarmDevice);
							return;
						}
					}
				}

				// No siren-model sensor in this update (or an empty or null list), so the
				// placeholder returns.
				SirenAlarmDevice = null;
				SirenAlarmItemLayout.Visibility = ViewStates.Gone;
				NoSirenAlarmLayout.Visibility = ViewStates.Visible;
			});
		}

		public void RemoveWidgetEvents()
		{
			SirenAlarmMoreOverflowButton.Click -= SirenAlarmMoreOverflowButtonOnClick;
			AddSirenButton.Click -= AddSirenButtonOnClick;
			AddAlarmButton.Click -= AddAlarmButtonOnClick;
		}

		public void AddWidgetEvents()
		{
			SirenAlarmMoreOverflowButton.Click += SirenAlarmMoreOverflowButtonOnClick;
			AddSirenButton.Click += AddSirenButtonOnClick;
			AddAlarmButton.Click += AddAlarmButtonOnClick;
		}

		/// <summary>
		/// The click is ignored when the sender is not a Button or when
		/// AndroidModalHandler.HasMultiClick returns true for it.
		/// </summary>
		private void AddAlarmButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || AndroidModalHandler.HasMultiClick(button)) return;
			StartActivity(new Intent(Activity, typeof(SAddWirelessAlarmActivity)));
		}

		private void AddSirenButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as Button;
			if (button == null || AndroidModalHandler.HasMultiClick(button)) return;
			StartActivity(new Intent(Activity, typeof(SAddWirelessSirenSensorActivity)));
		}

		/// <summary>
		/// Builds the menu on each tap. Its items depend on the current device's type, and a delete
		/// entry is added only when a device is shown.
		/// </summary>
		private void SirenAlarmMoreOverflowButtonOnClick(object sender, EventArgs eventArgs)
		{
			var button = sender as ImageButton;
			if (button == null || AndroidModalHandler.HasMultiClick(button)) return;

			try
			{
				// The device is taken when the menu opens, so a list update while the menu or a
				// confirmation is open cannot change which device is deleted.
				var device = SirenAlarmDevice;
				var popupMenu = new PopupMenu(Activity, button);
				popupMenu.Menu.Add("Commands");
				popupMenu.Menu.Add("Properties");

				if (SirenAlarmDevice != null)
				{
					if (SirenAlarmDevice is CalvonexWirelessAlarm)
					{
						popupMenu.Menu.Add("Delete Wireless Alarm Interface");
					}
					else if (SirenAlarmDevice is CalvonexWirelessSensor)
					{
						popupMenu.Menu.Add("Delete Wireless Siren Sensor");
					}
					else
					{
						// This title has no case in the click switch below, so choosing it shows
						// the default toast.
						popupMenu.Menu.Add("TEMP Delete");
					}
				}

				// Items are matched by their title text, so every case label must equal the string
				// passed to Menu.Add above.
				popupMenu.MenuItemClick += (o, args) =>
				{
					var contextThemeWrapper =
						new ContextThemeWrapper(Activity, Android.Resource.Style.ThemeHoloLightDialog);
					switch (args.Item.TitleFormatted.ToString())
					{
						case "Properties":
							if (SirenAlarmDevice != null && SirenAlarmDevice is CalvonexWirelessAlarm)
							{
								var intent = new Intent(Activity, typeof(SWAPropPreferenceActivity));
								intent.PutExtra("jsonData", JsonConvert.SerializeObject(SirenAlarmDevice));
								Activity.StartActivity(intent);
							}
							else if (SirenAlarmDevice != null && SirenAlarmDevice is CalvonexWirelessSensor)
							{
								var intent = new Intent(Activity, typeof(SWSPropPreferenceActivity));
								intent.PutExtra("jsonData", JsonConvert.SerializeObject(SirenAlarmDevice));
								Activity.StartActivity(intent);
							}
							break;
						case "Commands":
							var commandIntent = new Intent(Activity, typeof(SCommandBuilderActivity));
							// Serializes SirenAlarmDevice as it is when the item is chosen, which
							// may differ from the device captured when the menu opened.
							commandIntent.PutExtra("jsonData", JsonConvert.SerializeObject(SirenAlarmDevice));
							Activity.StartActivity(commandIntent);
							break;
						case "Delete Wireless Alarm Interface":
							var alertWA = new AlertDialog.Builder(contextThemeWrapper);
							alertWA.SetTitle("CONFIRMATION");
							string messageWA = $"Are you sure you want to delete this Wireless Alarm Interface?";
							alertWA.SetMessage(messageWA);
							alertWA.SetPositiveButton("Yes",
								(sender1, clickEventArgs) =>
								{
									// The flag and the pending delete are set before the
									// setup-mode command is sent; this handler itself sends only
									// EnterSetupModeCommand, and the delete is merely stored in
									// CalvonexCommands.PendingDeleteCommand.
									CalvonexCommands.IsDeleteCommand = true;
									CalvonexCommands.PendingDeleteCommand =
										CalvonexCommands.DeleteDeviceCommand(device.SerialNo);
									CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(),
										true);
								});
							alertWA.SetNegativeButton("No", (EventHandler<DialogClickEventArgs>) null);
							// Not cancelable, so the dialog closes only through Yes or No; No
							// passes a null handler and simply dismisses.
							alertWA.SetCancelable(false);
							alertWA.Show();
							break;
						case "Delete Wireless Siren Sensor":
							var alertWS = new AlertDialog.Builder(contextThemeWrapper);
							alertWS.SetTitle("CONFIRMATION");
							string messageWS = $"Are you sure you want to delete this Wireless Sensor?";
							alertWS.SetMessage(messageWS);
							alertWS.SetPositiveButton("Yes",
								(sender1, clickEventArgs) =>
								{
									// Same sequence as the alarm delete: set the flag, store the
									// delete for the captured device's SerialNo, then send the
									// setup-mode command.
									CalvonexCommands.IsDeleteCommand = true;
									CalvonexCommands.PendingDeleteCommand =
										CalvonexCommands.DeleteDeviceCommand(device.SerialNo);
									CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.EnterSetupModeCommand(),
										true);
								});
							alertWS.SetNegativeButton("No", (EventHandler<DialogClickEventArgs>) null);
							alertWS.SetCancelable(false);
							alertWS.Show();
							
							break;
						default:
							// Also reached by the "TEMP Delete" item, which no case handles.
							Toast.MakeText(Activity, "Coming Soon in the upcoming version", ToastLength.Short).Show();
							break;
					}
				};
				popupMenu.Show();
			}
			catch (Exception exception)
			{
			}
		}
	}
}
