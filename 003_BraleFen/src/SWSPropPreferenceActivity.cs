/*
 * Shows and edits the settings of one wireless sensor, which arrives as JSON in the intent's
 * "jsonData" extra. OnCreate clears the stored preference values, inflates every preference and
 * lets InitPreferences fill or remove each one according to the sensor's Model. OnStart attaches
 * the preference handlers and the shared client's events, and OnStop and OnDestroy detach them.
 * Edits send property commands through the shared client and set NeedSensorUpdate. The BBReply
 * handler routes the gateway replies to result dialogs, and that flag chooses between a success
 * dialog and update instructions. The remaining client events drive reconnecting, logging in and
 * the connect dialogs.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Lang;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newict.Xamarin.Android.v17.JavaObject;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using FenbeTra;
using String = System.String;
using Environment = System.Environment;
namespace BraleFen
{
    /// <summary>
    /// Listing Orientation in ConfigurationChanges tells Android not to recreate the activity on an
    /// orientation change, so WirelessSensor, the preferences and any open Dialog are kept as they
    /// are.
    /// </summary>
    [Activity(Theme = "@style/Theme.Senzostyle", ConfigurationChanges = ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SWSPropPreferenceActivity : SPreferenceActivity, INetworkEvents, IEvents
    {
        /// <summary>
        /// Receiver for connectivity broadcasts. OnCreate creates it and OnStart registers it
        /// through ReRegisterReceiver. OnStop and OnDestroy unregister it, and only OnDestroy
        /// disposes it and sets it to null.
        /// </summary>
        private NetworkStateReceiver networkStateReceiver;

        /// <summary>
        /// Looked up again on each read. OnCreate clears it so that values stored by an earlier
        /// visit do not show in the freshly inflated preferences.
        /// </summary>
        private ISharedPreferences SharedPreferences
        {
            get
            {
                return PreferenceManager.GetDefaultSharedPreferences(this);
            }
        }

        /// <summary>
        /// The sensor being edited. OnCreate sets it from the intent's JSON. Every Init method,
        /// model check and command reads it for SerialNo, Model and current settings, and
        /// ClientOnUpdateStatus can replace it with a newer entry.
        /// </summary>
        private CalvonexWirelessSensor WirelessSensor { get; set; }

        // General
        private PreferenceCategory GlobalPropertiesCategory
        {
            // Like every preference accessor here, this calls FindPreference on each read and does
            // not cache the result. The as-cast yields null when the key is absent or has another
            // type, which is why most callers test for null first.
            get
            {
                return FindPreference("sensor_global_category") as PreferenceCategory;
            }
        }

        /// <summary>
        /// Read-only display of UserSerialNo. Commands always address the sensor by SerialNo, not
        /// by this shown value.
        /// </summary>
        private Preference SerialNoPref
        {
            get
            {
                return FindPreference("sensor_serial_no");
            }
        }

        private EditTextPreference NamePref
        {
            get
            {
                return FindPreference("sensor_name") as EditTextPreference;
            }
        }

        /// <summary>
        /// A picker in collection mode whose Value is a position in DisplayedValues, not a sensor
        /// type code. It is kept only for isWS01.
        /// </summary>
        private SNumberPickerDialogPreference TypePref
        {
            get
            {
                return FindPreference("sensor_type") as SNumberPickerDialogPreference;
            }
        }

        private Preference ModelPref
        {
            get
            {
                return FindPreference("sensor_model");
            }
        }

        /// <summary>
        /// A list whose entries and entry values are the same floor names, so the change handler
        /// recovers the floor number with FindIndexOfValue.
        /// </summary>
        private ListPreference FloorPref
        {
            get
            {
                return FindPreference("sensor_floor") as ListPreference;
            }
        }

        private ListPreference LocationPref
        {
            get
            {
                return FindPreference("sensor_location") as ListPreference;
            }
        }

        private Preference FirmwareVersionPref
        {
            get
            {
                return FindPreference("sensor_firmware_version");
            }
        }

        private Preference FirmwareChecksumPref
        {
            get
            {
                return FindPreference("sensor_firmware_checksum");
            }
        }

        private Preference BatteryVoltagePref
        {
            get
            {
                return FindPreference("sensor_battery_voltage");
            }
        }

        // Sensor
        private PreferenceCategory SensorPropertiesCategory
        {
            get
            {
                return FindPreference("sensor_advanced_category") as PreferenceCategory;
            }
        }

        /// <summary>
        /// The picker value is the scaled figure described in InitAdvancedPreferences, not the
        /// stored duration itself.
        /// </summary>
        private SNumberPickerDialogPreference OpenValidDurationPref
        {
            get
            {
                return FindPreference("sensor_open_valid_duration") as SNumberPickerDialogPreference;
            }
        }

        private SNumberPickerDialogPreference CloseValidDurationPref
        {
            get
            {
                return FindPreference("sensor_close_valid_duration") as SNumberPickerDialogPreference;
            }
        }

        private SNumberPickerDialogPreference InactiveDurationPref
        {
            get
            {
                return FindPreference("sensor_inactive_duration") as SNumberPickerDialogPreference;
            }
        }

        private SNumberPickerDialogPreference ReportDurationPref
        {
            get
            {
                return FindPreference("sensor_report_duration") as SNumberPickerDialogPreference;
            }
        }

        private CheckBoxPreference DefaultStatePref
        {
            get
            {
                return FindPreference("sensor_default_state") as CheckBoxPreference;
            }
        }

        private CheckBoxPreference WireFaultDetectionPref
        {
            get
            {
                return FindPreference("sensor_wire_fault_detection") as CheckBoxPreference;
            }
        }

        // Motion Sensor
        private PreferenceCategory MotionSensorPropertiesCategory
        {
            get
            {
                return FindPreference("sensor_motion_sensor_properties") as PreferenceCategory;
            }
        }

        private ListPreference TimerSettingsPref
        {
            get
            {
                return FindPreference("sensor_timer_settings") as ListPreference;
            }
        }

        /// <summary>
        /// Custom dialog preference for the four timer windows. Its change event carries a
        /// light-settings object, not a string or an index.
        /// </summary>
        private SSensorTimerDialogPreference AmbientNormalTimersPref
        {
            get
            {
                return FindPreference("sensor_ambient_normal_timers") as SSensorTimerDialogPreference;
            }
        }

        private SNumberPickerDialogPreference AmbientLightThresholdPref
        {
            get
            {
                return FindPreference("sensor_ambient_light_threshold") as SNumberPickerDialogPreference;
            }
        }

        // Light Sensor
        private PreferenceCategory LightSensorPropertiesCategory
        {
            get
            {
                return FindPreference("sensor_light_sensor_properties") as PreferenceCategory;
            }
        }

        /// <summary>
        /// A plain preference. Clicking it opens the number-picker dialog built in
        /// BrightnessThresholdPrefOnPreferenceClick, and its only displayed state is its Summary.
        /// </summary>
        private Preference BrightnessThresholdPref
        {
            get
            {
                return FindPreference("sensor_bright_threshold");
            }
        }

        private Preference DarknessThresholdPref
        {
            get
            {
                return FindPreference("sensor_dark_threshold");
            }
        }

        private SNumberPickerDialogPreference SamplingIntervalPref
        {
            get
            {
                return FindPreference("sensor_sampling_interval") as SNumberPickerDialogPreference;
            }
        }

        // Battery Engineer Properties
        private PreferenceCategory BatteryEngineerPropertiesCategory
        {
            get
            {
                return FindPreference("sensor_battery_engineer_properties") as PreferenceCategory;
            }
        }

        private Preference CurrentBatteryVoltagePref
        {
            get
            {
                return FindPreference("sensor_current_voltage");
            }
        }

        /// <summary>
        /// Edit-text preference whose Text holds the voltage formatted with the invariant culture,
        /// so it always uses a dot as the decimal separator.
        /// </summary>
        private EditTextPreference BatteryLowVoltagePref
        {
            get
            {
                return FindPreference("sensor_low_voltage") as EditTextPreference;
            }
        }

        private EditTextPreference BatteryReconsideredNormalVoltagePref
        {
            get
            {
                return FindPreference("sensor_reconsidered_normal_voltage") as EditTextPreference;
            }
        }

        private SNumberPickerDialogPreference BeepIntervalPref
        {
            get
            {
                return FindPreference("sensor_beep_count_warning") as SNumberPickerDialogPreference;
            }
        }

        /// <summary>
        /// Each model check compares WirelessSensor.Model with a fixed code. All of them read
        /// WirelessSensor, so they need OnCreate to have set it first.
        /// </summary>
        private bool isWS01
        {
            get
            {
                return WirelessSensor.Model == 129;
            }
        }

        private bool isWS02
        {
            get
            {
                return WirelessSensor.Model == 130;
            }
        }

        private bool isWS03
        {
            get
            {
                return WirelessSensor.Model == 131;
            }
        }

        private bool isWS04
        {
            get
            {
                return WirelessSensor.Model == 132;
            }
        }

        private bool isWS05
        {
            get
            {
                return WirelessSensor.Model == 133;
            }
        }

        /// <summary>
        /// The result dialog the activity keeps a handle to. Before a new one is stored here, any
        /// that is showing is dismissed and disposed, and OnDestroy releases whatever is left.
        /// </summary>
        public AlertDialog Dialog { get; private set; }
        /// <summary>
        /// Set by every command-sending handler just before it sends. It is false for name, type,
        /// floor and location, and true for all other properties. ClientOnSensorProperties reads it
        /// on a non-error reply to choose between the update-instructions dialog and a plain
        /// success dialog.
        /// </summary>
        private bool NeedSensorUpdate { get; set; }

        /// <summary>
        /// Builds the screen for the sensor passed in the intent. Any exception in these steps goes
        /// to FailSafeHandler, and setup stops at the failing step, so the later preferences keep
        /// their XML defaults.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            try
            {
                // Enable back button
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetDisplayShowHomeEnabled(true);

                // Clear removes every key in the app's default shared preferences, not only this
                // screen's keys. Commit writes the change at once, before the preferences below
                // are inflated and read their stored values.
                SharedPreferences.Edit().Clear().Commit();

                // Must come before InitPreferences, because every model check and every Init
                // method reads WirelessSensor.
                WirelessSensor =
                    Newtonsoft.Json.JsonConvert.DeserializeObject<CalvonexWirelessSensor>(Intent.GetStringExtra("jsonData"));
                // Inflates the preferences for all models. InitPreferences then removes the ones
                // the current model does not use.
                AddPreferencesFromResource(Resource.Xml.sws_preference);

                // Remove Location Preference
                if (FloorPref != null)
                {
                    // Remove Floor Pref
                    GlobalPropertiesCategory.RemovePreference(FloorPref);
                }
                if (LocationPref != null)
                {
                    // Remove Location Pref
                    GlobalPropertiesCategory.RemovePreference(LocationPref);
                }

                // Must run after inflation, because every accessor finds its preference in the
                // inflated hierarchy.
                InitPreferences();

                // Network Status
                if (networkStateReceiver == null)
                {
                    // The receiver is only created here, on the application context. Registering
                    // it is left to OnStart.
                    networkStateReceiver = new NetworkStateReceiver(ApplicationContext);
                }
                else
                {
                    NetworkStateReceiver.Initialize(this);
                }
            }
            catch (Exception ex)
            {
                // Stopping at the first failure means the preferences configured before it stay as
                // set, and the rest keep their inflated state.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Runs each time the screen becomes visible and restores what OnStop removed: the
        /// connectivity receiver, the preference handlers and the client event handlers.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            try
            {
                // ReRegisterReceiver unregisters before it registers, so repeated OnStart calls
                // never leave two registrations.
                ReRegisterReceiver();
                // ReRegisterEvents removes each handler before adding it, so a handler is never
                // attached twice across repeated starts.
                ReRegisterEvents();
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Detaches the handlers while the screen is hidden, so client events and preference edits
        /// no longer reach it.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            try
            {

                RemovePreferenceEvents();
                RemoveNetworkEvents();
                // UnregisterReceiver throws when the receiver is not registered. The empty catch
                // absorbs that, which lets OnDestroy and ReRegisterReceiver repeat this step
                // without error.
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    // ignored
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        /// <summary>
        /// Repeats the OnStop teardown and then releases the dialog and the receiver. Repeating is
        /// harmless, because removing an absent handler with -= does nothing and the guarded
        /// unregister ignores a receiver that is no longer registered. base.OnDestroy sits in
        /// finally, so it runs even if the teardown throws.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                RemovePreferenceEvents();
                RemoveNetworkEvents();
                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    // ignored
                }
                // Dismiss removes the window first, and Dispose then releases the object. Setting
                // Dialog to null stops later handlers from touching the disposed dialog.
                if (Dialog != null)
                {
                    if (Dialog.IsShowing) Dialog.Dismiss();
                    Dialog.Dispose();
                    Dialog = null;
                }
                // Disposed only here, after the unregister attempt above, and set to null so that
                // no reference to the disposed receiver remains.
                if (networkStateReceiver != null)
                {
                    networkStateReceiver.Dispose();
                    networkStateReceiver = null;
                }
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
            finally
            {
                base.OnDestroy();
            }
        }

        /// <summary>
        /// When the base class reports wasInBackground as true, the client handlers are removed and
        /// added again, which leaves exactly one subscription each, and the receiver is registered
        /// again.
        /// </summary>
        protected override void OnApplicationBackgrounded(bool wasInBackground)
        {
            base.OnApplicationBackgrounded(wasInBackground);
            if (wasInBackground)
            {
                RemoveNetworkEvents();
                AddNetworkEvents();
                ReRegisterReceiver();
            }
        }

        /// <summary>
        /// The action-bar Home item closes this screen and returns true to mark the item as
        /// handled. Every other item goes to the base implementation.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            try
            {
                switch (item.ItemId)
                {
                    case Android.Resource.Id.Home:
                        Finish();
                        return true;
                }

                return base.OnOptionsItemSelected(item);
            }
            catch (Exception ex)
            {
                FailSafeHandler.OpenFailSafeDialog(this, ex);
                // After a failure, false reports the item as not handled.
                return false;
            }
        }

        /// <summary>
        /// Turns a numeric sensor type into the label used in the type picker.
        /// InitGeneralPreferences then looks that label up to find the picker position. Values
        /// outside the six cases throw ArgumentOutOfRangeException.
        /// </summary>
        private static string GetHumanReadableSensorType(int sensorType)
        {
            switch ((ESensorType)sensorType)
            {
                case ESensorType.Magnetic:
                    return "Magnetic Sensor";
                case ESensorType.Vibration:
                    return "Vibration Sensor";
                case ESensorType.Pir:
                    return "PIR Sensor";
                case ESensorType.SmokeDetector:
                    return "Smoke Detector";
                case ESensorType.Siren:
                    return "Siren Sensor";
                case ESensorType.Motion:
                    return "Motion Sensor";
                default:
                    throw new ArgumentOutOfRangeException("sensorType");
            }
        }

        /// <summary>
        /// Fills in or removes every section for the current model. ClientOnDeviceTimedOut and
        /// ClientOnUpdateStatus also call it to reset the shown values from WirelessSensor.
        /// </summary>
        private void InitPreferences()
        {
            InitGeneralPreferences();
            InitAdvancedPreferences();
            InitMotionSensorPreferences();
            InitLightSensorPreferences();

            // Battery Engineer Properties
            InitBatteryEngineerPreference();
            // The battery-engineer section is configured first and then removed from the screen
            // whenever it is present, so its values are prepared but not shown.
            if (BatteryEngineerPropertiesCategory != null)
            {
                PreferenceScreen.RemovePreference(BatteryEngineerPropertiesCategory);
            }
        }

        /// <summary>
        /// Fills the general section from WirelessSensor. Read-only facts appear as disabled
        /// preferences with the value in their Summary, and rows a model lacks are removed from
        /// GlobalPropertiesCategory.
        /// </summary>
        private void InitGeneralPreferences()
        {
            // Shows the user-facing serial number. Commands use SerialNo instead.
            SerialNoPref.Summary = WirelessSensor.UserSerialNo;
            SerialNoPref.Enabled = false;

            NamePref.DialogTitle = "Set Sensor Name";
            NamePref.DialogMessage = "Enter a new name for the Wireless Sensor";
            // Summary mirrors Text because an EditTextPreference does not display its text on its
            // own. NameOnPreferenceChange keeps the summary up to date after edits.
            NamePref.Text = WirelessSensor.Name;
            NamePref.Summary = NamePref.Text;

            // Only isWS01 lets the user choose a type. For every other model the type picker is
            // removed.
            if (isWS01)
            {
                if (TypePref != null)
                {
                    TypePref.Enabled = true;
                    TypePref.IsCollection = true;
                    // In collection mode the picker shows these labels and its Value is a position
                    // among them, so MinValue and MaxValue bound that position, here from 0 to 1.
                    TypePref.DisplayedValues = new List<string>
                    {
                        "Magnetic Sensor",
                        "Vibration Sensor"
                    };
                    TypePref.MaxValue = TypePref.DisplayedValues.Count - 1;
                    TypePref.MinValue = 0;
                    // Converts the current type to its label and finds that label's position. A
                    // Vibration type gives "Vibration Sensor", which sits at position 1.
                    TypePref.Value = TypePref.DisplayedValues.ToList().IndexOf(GetHumanReadableSensorType(WirelessSensor.SensorType));
                }
            }
            else
            {
                if (TypePref != null)
                {
                    GlobalPropertiesCategory.RemovePreference(TypePref);
                }
            }

            ModelPref.Enabled = false;
            ModelPref.Summary = WirelessSensor.ModelName;

            if (!isWS02) //All models except WS02
            {
                // The floor names serve as both entries and values, so a floor's position in the
                // list is its number. FloorNo 2 selects "1st Floor", after Basement at 0 and
                // Ground at 1.
                List<string> floorValues = new List<string>
                {
                    "Basement", "Ground", "1st Floor", "2nd Floor", "3rd Floor"
                };

                if (FloorPref != null)
                {
                    FloorPref.SetEntryValues(floorValues.ToArray());
                    FloorPref.SetEntries(floorValues.ToArray());
                    try
                    {
                        // SetValueIndex indexes the entry-values array, so a FloorNo outside 0 to
                        // 4 throws and the catch selects index 4, which is "3rd Floor".
                        FloorPref.SetValueIndex(WirelessSensor.FloorNo);
                    }
                    catch (Exception)
                    {
                        FloorPref.SetValueIndex(4);
                    }

                    // The summary pairs the name with the raw number from the sensor, such as
                    // "Ground <FloorNo:1>". Disabling the list makes it display-only.
                    FloorPref.Summary = string.Format("{0} <FloorNo:{1}>", FloorPref.Value, WirelessSensor.FloorNo);
                    FloorPref.Enabled = false;
                }
            }
            else
            {
                if (FloorPref != null)
                {
                    GlobalPropertiesCategory.RemovePreference(FloorPref);
                }
            }

            if (!isWS02)
            {
                // The list order fixes the IDs: Bathroom is 0 and so on up to Master Bedroom at 7.
                List<string> locationValues = new List<string>
                {
                    "Bathroom", "Car Porch", "Children Bedroom",
                    "Dining Area", "Garden", "Kitchen", "Living Room",
                    "Master Bedroom"
                };

                if (LocationPref != null)
                {
                    LocationPref.SetEntryValues(locationValues.ToArray());
                    LocationPref.SetEntries(locationValues.ToArray());
                    try
                    {
                        // An out-of-range LocationID throws from SetValueIndex, and the catch
                        // selects index 6, which is "Living Room".
                        LocationPref.SetValueIndex(WirelessSensor.LocationID);
                    }
                    catch (Exception)
                    {
                        LocationPref.SetValueIndex(6);
                    }
                    // The summary pairs the name with the stored ID, such as "Kitchen
                    // <LocationID:5>".
                    LocationPref.Summary = string.Format("{0} <LocationID:{1}>", LocationPref.Value, WirelessSensor.LocationID);
                    LocationPref.Enabled = false;
                }
            }
            else
            {
                if (LocationPref != null)
                {
                    GlobalPropertiesCategory.RemovePreference(LocationPref);
                }
            }

            FirmwareVersionPref.Enabled = false;
            FirmwareVersionPref.Summary = string.Format("Ver. {0}", WirelessSensor.FirmwareVersion);

            FirmwareChecksumPref.Enabled = false;
            // The "X" format gives uppercase hexadecimal with no prefix and no padding, so a
            // checksum of 255 shows as "FF".
            FirmwareChecksumPref.Summary = WirelessSensor.FirmwareChecksum.ToString("X");

            // WS02 has no battery voltage row. Every other model shows the voltage read-only with
            // a " V" suffix.
            if (!isWS02)
            {
                if (BatteryVoltagePref != null)
                {
                    BatteryVoltagePref.Enabled = false;
                    BatteryVoltagePref.Summary = string.Format("{0} V", WirelessSensor.BatteryVoltage);
                }
            }
            else
            {
                if (BatteryVoltagePref != null)
                {
                    GlobalPropertiesCategory.RemovePreference(BatteryVoltagePref);
                }
            }
        }

        /// <summary>
        /// Sets up the sensor section. WS05 loses both valid-duration pickers, and WS02 keeps only
        /// the open duration because the method returns early after removing four rows. Only WS03
        /// keeps the inactive duration, and only WS01 keeps the default-state and wire-fault
        /// checkboxes.
        /// </summary>
        private void InitAdvancedPreferences()
        {
            if (isWS05)
            {
                if (OpenValidDurationPref != null) SensorPropertiesCategory.RemovePreference(OpenValidDurationPref);
                if (CloseValidDurationPref != null) SensorPropertiesCategory.RemovePreference(CloseValidDurationPref);
            }
            else
            {
                if (OpenValidDurationPref != null)
                {
                    // The picker runs from 1 to 250 in the scaled unit. The change handler turns
                    // that back into 250 to 62500 in the stored unit.
                    OpenValidDurationPref.MaxValue = 250;
                    OpenValidDurationPref.MinValue = 1;
                    OpenValidDurationPref.Suffix = "miliseconds";
                    // Value is the stored duration times 4 divided by 1000, in integer arithmetic.
                    // For example, a stored 5000 becomes 5000*4/1000 = 20 and a stored 100 becomes
                    // 0, which is below MinValue 1. The change handler converts back (*1000/4).
                    OpenValidDurationPref.Value = WirelessSensor.SensorOpenValidDuration*4/1000;
                    // Only the upper bound is applied here. A stored 70000 scales to 280 and is
                    // shown as 250.
                    if (OpenValidDurationPref.Value > OpenValidDurationPref.MaxValue)
                        OpenValidDurationPref.Value = OpenValidDurationPref.MaxValue;
                }

                if (!isWS02) //All models except WS02
                {
                    if (CloseValidDurationPref != null)
                    {
                        CloseValidDurationPref.MaxValue = 250;
                        CloseValidDurationPref.MinValue = 1;
                        CloseValidDurationPref.Suffix = "miliseconds";
                        // This uses the same *4/1000 integer conversion as the open duration. A
                        // stored 250000 gives 1000, clamped to MaxValue 250.
                        CloseValidDurationPref.Value = WirelessSensor.SensorCloseValidDuration*4/1000;
                        if (CloseValidDurationPref.Value > CloseValidDurationPref.MaxValue)
                            CloseValidDurationPref.Value = CloseValidDurationPref.MaxValue;
                    }
                }
                else
                {
                    if (CloseValidDurationPref != null) SensorPropertiesCategory.RemovePreference(CloseValidDurationPref);
                }
            }

            // WS02 returns here, so none of the setup below, including the report duration,
            // applies to it.
            if (isWS02)
            {
                // Remove Inactive duration Pref
                if (InactiveDurationPref != null) SensorPropertiesCategory.RemovePreference(InactiveDurationPref);
                if (ReportDurationPref != null) SensorPropertiesCategory.RemovePreference(ReportDurationPref);
                if (DefaultStatePref != null) SensorPropertiesCategory.RemovePreference(DefaultStatePref);
                if (WireFaultDetectionPref != null) SensorPropertiesCategory.RemovePreference(WireFaultDetectionPref);
                return;
            }

            if (isWS03)
            {
                if (InactiveDurationPref != null)
                {
                    InactiveDurationPref.DialogTitle = "Set Inactive Duration";
                    InactiveDurationPref.DialogMessage = "Select Duration";
                    InactiveDurationPref.IsCollection = true;
                    // The picker shows the option values, and its Value is the position of the
                    // sensor's key among the option keys. The code relies on Keys and Values
                    // lining up by position.
                    InactiveDurationPref.DisplayedValues = CalvonexWirelessSensor.SensorInactiveDurationOptions.Values.ToList();
                    InactiveDurationPref.MaxValue = InactiveDurationPref.DisplayedValues.Count - 1;
                    InactiveDurationPref.MinValue = 0;
                    InactiveDurationPref.Value = CalvonexWirelessSensor.SensorInactiveDurationOptions.Keys.ToList().IndexOf(WirelessSensor.SensorInactiveDuration);
                    // The prefix is empty only at position 0. InactiveDurationOnPreferenceChange
                    // applies the same rule when the choice changes.
                    InactiveDurationPref.Prefix = (InactiveDurationPref.Value == 0) ? string.Empty : "Every";
                }
            }
            else
            {
                if (InactiveDurationPref != null)
                    SensorPropertiesCategory.RemovePreference(InactiveDurationPref);
            }

            if (ReportDurationPref != null)
            {
                ReportDurationPref.DialogTitle = "Set Report Duration";
                ReportDurationPref.DialogMessage = "Select Duration";
                ReportDurationPref.IsCollection = true;
                ReportDurationPref.DisplayedValues = CalvonexWirelessSensor.ReportIntervalOptions.Values.ToList();
                ReportDurationPref.MaxValue = ReportDurationPref.DisplayedValues.Count - 1;
                ReportDurationPref.MinValue = 0;
                // The same key-to-position lookup as the inactive duration, done on
                // ReportIntervalOptions with the sensor's ReportInterval.
                ReportDurationPref.Value =
                    CalvonexWirelessSensor.ReportIntervalOptions.Keys.ToList().IndexOf(WirelessSensor.ReportInterval);
                ReportDurationPref.Prefix = "Every";
            }

            if (isWS01)
            {
                if (DefaultStatePref != null)
                {
                    // Checked stands for IsInverted. The summary reads "Open" when checked and
                    // "Close" otherwise, which DefaultStateOnPreferenceChange repeats on change.
                    DefaultStatePref.Checked = WirelessSensor.IsInverted;
                    DefaultStatePref.Summary = DefaultStatePref.Checked ? "Open" : "Close";
                }

                if (WireFaultDetectionPref != null)
                {
                    WireFaultDetectionPref.Checked = WirelessSensor.EOLEnable;
                    WireFaultDetectionPref.Summary = "1 KΩ (kiloohm) EOL Resistor";
                }
            }

            else
            {
                if (DefaultStatePref != null)
                {
                    SensorPropertiesCategory.RemovePreference(DefaultStatePref);
                }
                if (WireFaultDetectionPref != null)
                {
                    SensorPropertiesCategory.RemovePreference(WireFaultDetectionPref);
                }
            }
        }

        /// <summary>
        /// Only WS03 keeps the motion section. The section shows the timer mode, a summary of the
        /// four timer windows and the ambient light threshold, all from the first TimerLightProps
        /// entry, and the mode decides which rows are enabled.
        /// </summary>
        private void InitMotionSensorPreferences()
        {
            if (!isWS03)
            {
                if (MotionSensorPropertiesCategory != null)
                {
                    PreferenceScreen.RemovePreference(MotionSensorPropertiesCategory);
                }
                return;
            }

            // The four labels serve as both entries and values, and each label's position is the
            // timer-mode number. TimerMode 2 selects "Ambient light".
            var timerModeValues = new List<string>
                {
                    "Disable Sensor", "Always Active",
                    "Ambient light", "Timer-based"
                };

            TimerSettingsPref.SetEntryValues(timerModeValues.ToArray());
            TimerSettingsPref.SetEntries(timerModeValues.ToArray());
            // Indexing [0] needs TimerLightProps to hold at least one entry. Only that first entry
            // is used anywhere on this screen.
            TimerSettingsPref.SetValueIndex(WirelessSensor.TimerLightProps[0].TimerMode);
            TimerSettingsPref.Summary = TimerSettingsPref.Value;

            // Each timer shows its start and stop in the short "t" time format. An enabled timer
            // missing either time shows "Disabled", as the dialog's sublabel does.
            var extractedInfo = string.Format("Ambient 1:{0} | Ambient 2:{1} | Normal 1:{2} | Normal 2:{3}",
            WirelessSensor.TimerLightProps[0].AmbientTimer1Enable && WirelessSensor.TimerLightProps[0].AmbientTimer1Start.HasValue && WirelessSensor.TimerLightProps[0].AmbientTimer1Stop.HasValue
                ? "Enabled. " + WirelessSensor.TimerLightProps[0].AmbientTimer1Start.Value.ToString("t") + " to " +
                  WirelessSensor.TimerLightProps[0].AmbientTimer1Stop.Value.ToString("t")
                : "Disabled",

            WirelessSensor.TimerLightProps[0].AmbientTimer2Enable && WirelessSensor.TimerLightProps[0].AmbientTimer2Start.HasValue && WirelessSensor.TimerLightProps[0].AmbientTimer2Stop.HasValue
                ? "Enabled. " + WirelessSensor.TimerLightProps[0].AmbientTimer2Start.Value.ToString("t") + " to " +
                  WirelessSensor.TimerLightProps[0].AmbientTimer2Stop.Value.ToString("t")
                : "Disabled",

            WirelessSensor.TimerLightProps[0].Timer1Enable && WirelessSensor.TimerLightProps[0].Timer1Start.HasValue && WirelessSensor.TimerLightProps[0].Timer1Stop.HasValue
                ? "Enabled. " + WirelessSensor.TimerLightProps[0].Timer1Start.Value.ToString("t") + " to " +
                  WirelessSensor.TimerLightProps[0].Timer1Stop.Value.ToString("t")
                : "Disabled",

            WirelessSensor.TimerLightProps[0].Timer2Enable && WirelessSensor.TimerLightProps[0].Timer2Start.HasValue && WirelessSensor.TimerLightProps[0].Timer2Stop.HasValue
                ? "Enabled. " + WirelessSensor.TimerLightProps[0].Timer2Start.Value.ToString("t") + " to " +
                  WirelessSensor.TimerLightProps[0].Timer2Stop.Value.ToString("t")
                : "Disabled"
                );

            // The text built above is display-only. The dialog works from the settings object
            // handed to it next.
            AmbientNormalTimersPref.Summary = extractedInfo;
            // Hands the timer dialog preference the sensor's current settings object. The edited
            // result comes back through AmbientNormalTimersOnPreferenceChange.
            AmbientNormalTimersPref.CurrentLightSettings = WirelessSensor.TimerLightProps[0];

            AmbientLightThresholdPref.DialogTitle = "Set Ambient Light Threshold";
            AmbientLightThresholdPref.DialogMessage = "Sensor is active when the light is below";
            AmbientLightThresholdPref.MaxValue = 255;
            AmbientLightThresholdPref.MinValue = 1;
            AmbientLightThresholdPref.Value = WirelessSensor.TimerLightProps[0].AmbientLightThreshold;

            // Disable and AlwaysActive turn both rows off, AmbientLightActive enables only the
            // threshold, and TimerActive enables both. Any other mode throws.
            // TimerSettingsOnPreferenceChange uses the same table.
            switch ((ESensorTimerMode)WirelessSensor.TimerLightProps[0].TimerMode)
            {
                case ESensorTimerMode.Disable:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = false;
                    break;
                case ESensorTimerMode.AlwaysActive:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = false;
                    break;
                case ESensorTimerMode.AmbientLightActive:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = true;
                    break;
                case ESensorTimerMode.TimerActive:
                    AmbientNormalTimersPref.Enabled = true;
                    AmbientLightThresholdPref.Enabled = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only WS05 keeps the light section. The bright and dark thresholds show their numbers in
        /// their summaries, and they are edited through the click dialogs below.
        /// </summary>
        private void InitLightSensorPreferences()
        {
            if (!isWS05)
            {
                if (LightSensorPropertiesCategory != null)
                {
                    PreferenceScreen.RemovePreference(LightSensorPropertiesCategory);
                }
                return;
            }

            BrightnessThresholdPref.Summary = string.Format("{0}",
            WirelessSensor.TimerLightProps[0].BrightAmbientLightThreshold);

            DarknessThresholdPref.Summary = string.Format("{0}",
                WirelessSensor.TimerLightProps[0].DarkAmbientLightThreshold);


            SamplingIntervalPref.IsCollection = true;
            SamplingIntervalPref.DisplayedValues = CalvonexWirelessSensor.SamplingIntervalOptions.Values.ToList();
            SamplingIntervalPref.MaxValue = SamplingIntervalPref.DisplayedValues.Count - 1;
            SamplingIntervalPref.MinValue = 0;
            // Finds the position the same way as the report interval, using
            // SamplingIntervalOptions. First() reads the same entry that index 0 reads elsewhere.
            SamplingIntervalPref.Value =
                CalvonexWirelessSensor.SamplingIntervalOptions.Keys.ToList()
                    .IndexOf(WirelessSensor.TimerLightProps.First().SamplingInterval);
        }

        /// <summary>
        /// Configures the battery-engineer rows for every model except WS02. InitPreferences
        /// removes the category afterwards in every case.
        /// </summary>
        private void InitBatteryEngineerPreference()
        {
            if (BatteryEngineerPropertiesCategory == null)
                return;

            if (isWS02)
            {
                if (BatteryEngineerPropertiesCategory != null)
                {
                    PreferenceScreen.RemovePreference(BatteryEngineerPropertiesCategory);
                }
                return;
            }

            CurrentBatteryVoltagePref.Enabled = false;
            CurrentBatteryVoltagePref.Summary = WirelessSensor.BatteryVoltage + " V";

            // The invariant culture keeps a dot as the decimal separator whatever the device
            // locale, so the text reads like "3.3".
            BatteryLowVoltagePref.Text = WirelessSensor.BatteryLowVoltageValue.ToString(CultureInfo.InvariantCulture);
            // String concatenation formats the number with the current culture, so the summary can
            // show a comma where Text shows a dot.
            BatteryLowVoltagePref.Summary = WirelessSensor.BatteryLowVoltageValue + " V";

            // Restricts the reconsidered-normal field's editor to decimal input.
            BatteryReconsideredNormalVoltagePref.EditText.InputType = InputTypes.NumberFlagDecimal;
            BatteryReconsideredNormalVoltagePref.Text = WirelessSensor.BatteryReconsideredNormalValue.ToString(CultureInfo.InvariantCulture);
            BatteryReconsideredNormalVoltagePref.Summary = WirelessSensor.BatteryReconsideredNormalValue + " V";

            BeepIntervalPref.DialogTitle = "Set Beep Interval";
            BeepIntervalPref.DialogMessage = "Sensor is active when the light is below";
            BeepIntervalPref.MaxValue = 255;
            BeepIntervalPref.MinValue = 0;
            BeepIntervalPref.Value = WirelessSensor.BatteryLowBeepInterval;
            BeepIntervalPref.Prefix = "Every";
            BeepIntervalPref.Suffix = "Minutes when low battery";
        }

        /// <summary>
        /// Replaces any existing registration with a fresh one for connectivity broadcasts. The
        /// unregister sits in a try with an empty catch, so it cannot fail. The try/finally around
        /// it means the registration in finally always runs, whether or not the receiver was
        /// registered before.
        /// </summary>
        public void ReRegisterReceiver()
        {
            try
            {

                try
                {
                    UnregisterReceiver(networkStateReceiver);
                    Console.WriteLine("████ {0}:Unregistering Receiver", Class.SimpleName);
                }
                catch
                {
                    // ignored
                }
            }
            finally
            {
                Console.WriteLine("◘◘◘◘ {0}:Registering Receiver", Class.SimpleName);
                // Needs networkStateReceiver to be non-null, which means OnCreate must have
                // created it.
                RegisterReceiver(networkStateReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
            }
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per handler. C# events accept
        /// duplicates, and removing an absent handler with -= does nothing.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemoveNetworkEvents();
            RemovePreferenceEvents();
            AddPreferenceEvents();
            AddNetworkEvents();
        }

        /// <summary>
        /// Detaches this activity's handlers from the event manager of the client reached through
        /// the static CalvonexGlobalComponents. Without this, that manager would keep calling into
        /// a stopped or destroyed activity.
        /// </summary>
        public void RemoveNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog -= ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog -= ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply -= ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.LogToast -= ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut -= ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess -= ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed -= ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo -= ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo -= ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful -= ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed -= ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable -= ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable -= ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog -= ClientOnConnectDialog;
        }

        /// <summary>
        /// Mirrors RemoveNetworkEvents. The two lists must stay in step so that every handler added
        /// here is also removed there.
        /// </summary>
        public void AddNetworkEvents()
        {
            CalvonexGlobalComponents.Client.EventManager.StartCommandProgressDialog += ClientOnStartCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.StopCommandProgressDialog += ClientOnStopCommandProgressDialog;
            CalvonexGlobalComponents.Client.EventManager.BBReply += ClientOnBbReply;
            CalvonexGlobalComponents.Client.EventManager.LogToast += ClientOnLogToast;
            CalvonexGlobalComponents.Client.EventManager.DeviceTimedOut += ClientOnDeviceTimedOut;
            CalvonexGlobalComponents.Client.EventManager.ConnectionSuccess += ClientOnConnectionSuccess;
            CalvonexGlobalComponents.Client.EventManager.ConnectionFailed += ClientOnConnectionFailed;
            CalvonexGlobalComponents.Client.EventManager.RetrievedServerInfo += ClientOnRetrievedServerInfo;
            CalvonexGlobalComponents.Client.EventManager.RetrievedGatewayInfo += ClientOnRetrievedGatewayInfo;
            CalvonexGlobalComponents.Client.EventManager.LoginSuccessful += ClientOnLoginSuccessful;
            CalvonexGlobalComponents.Client.EventManager.LoginFailed += ClientOnLoginFailed;
            CalvonexGlobalComponents.Client.EventManager.NetworkAvailable += ClientOnNetworkAvailable;
            CalvonexGlobalComponents.Client.EventManager.NetworkUnavailable += ClientOnNetworkUnavailable;
            CalvonexGlobalComponents.Client.EventManager.ConnectDialog += ClientOnConnectDialog;
        }

        /// <summary>
        /// Uses the same model conditions as AddPreferenceEvents so that everything added gets
        /// removed. The conditions follow which preferences InitPreferences keeps for each model.
        /// </summary>
        private void RemovePreferenceEvents()
        {
            if (NamePref != null)
            {
                NamePref.PreferenceChange -= NameOnPreferenceChange;
            }

            if (isWS01 && TypePref != null)
            {
                TypePref.PreferenceChange -= TypeOnPreferenceChange;
            }

            if (!isWS02) //All models except WS02
            {
                if (FloorPref != null)
                    FloorPref.PreferenceChange -= FloorOnPreferenceChange;

                if (LocationPref != null)
                    LocationPref.PreferenceChange -= LocationOnPreferenceChange;
            }

            if (!isWS05)
            {
                if (OpenValidDurationPref != null)
                    OpenValidDurationPref.PreferenceChange -= OpenValidDurationOnPreferenceChange;

                if (!isWS02) //All models except WS02
                {
                    if (CloseValidDurationPref != null)
                        CloseValidDurationPref.PreferenceChange -= CloseValidDurationOnPreferenceChange;
                }
            }

            if (isWS03)
            {
                if (InactiveDurationPref != null)
                    InactiveDurationPref.PreferenceChange -= InactiveDurationOnPreferenceChange;
            }

            if (!isWS02) //All models except WS02
            {
                if (ReportDurationPref != null)
                    ReportDurationPref.PreferenceChange -= ReportDurationOnPreferenceChange;
            }

            if (isWS01)
            {
                if (DefaultStatePref != null)
                    DefaultStatePref.PreferenceChange -= DefaultStateOnPreferenceChange;

                if (WireFaultDetectionPref != null)
                    WireFaultDetectionPref.PreferenceChange -= WireFaultDetectionOnPreferenceChange;
            }
            if (isWS03)
            {
                // Motion Sensor
                if (TimerSettingsPref != null)
                    TimerSettingsPref.PreferenceChange -= TimerSettingsOnPreferenceChange;

                if (AmbientNormalTimersPref != null)
                    AmbientNormalTimersPref.PreferenceChange -= AmbientNormalTimersOnPreferenceChange;

                if (AmbientLightThresholdPref != null)
                    AmbientLightThresholdPref.PreferenceChange -= AmbientLightThresholdOnPreferenceChange;
            }
            // These two use click events instead of change events, because they are plain
            // preferences whose click handlers open their own dialogs.
            if (isWS05)
            {
                if (BrightnessThresholdPref != null)
                    BrightnessThresholdPref.PreferenceClick -= BrightnessThresholdPrefOnPreferenceClick;

                if (DarknessThresholdPref != null)
                    DarknessThresholdPref.PreferenceClick -= DarknessThresholdPrefOnPreferenceClick;

                if (SamplingIntervalPref != null)
                    SamplingIntervalPref.PreferenceChange -= SamplingIntervalOnPreferenceChange;
            }

            if (!isWS02) //All models except WS02
            {
                // Battery Engineer
                if (BatteryLowVoltagePref != null)
                    BatteryLowVoltagePref.PreferenceChange -= BatteryLowVoltageOnPreferenceChange;

                if (BatteryReconsideredNormalVoltagePref != null)
                    BatteryReconsideredNormalVoltagePref.PreferenceChange -= BatteryReconsideredNormalVoltageOnPreferenceChange;

                if (BeepIntervalPref != null)
                    BeepIntervalPref.PreferenceChange -= BeepIntervalOnPreferenceChange;
            }
        }

        /// <summary>
        /// Attaches the change and click handlers only for the preferences the current model keeps,
        /// using the same conditions that RemovePreferenceEvents undoes.
        /// </summary>
        private void AddPreferenceEvents()
        {
            if (NamePref != null)
            {
                NamePref.PreferenceChange += NameOnPreferenceChange;
            }

            if (isWS01 && TypePref != null)
            {
                TypePref.PreferenceChange += TypeOnPreferenceChange;
            }


            if (!isWS02) //All models except WS02
            {
                if (FloorPref != null)
                    FloorPref.PreferenceChange += FloorOnPreferenceChange;

                if (LocationPref != null)
                    LocationPref.PreferenceChange += LocationOnPreferenceChange;
            }

            if (!isWS05)
            {
                if (OpenValidDurationPref != null)
                    OpenValidDurationPref.PreferenceChange += OpenValidDurationOnPreferenceChange;

                if (!isWS02) //All models except WS02
                {
                    if (CloseValidDurationPref != null)
                        CloseValidDurationPref.PreferenceChange += CloseValidDurationOnPreferenceChange;
                }
            }

            if (isWS03)
            {
                if (InactiveDurationPref != null)
                    InactiveDurationPref.PreferenceChange += InactiveDurationOnPreferenceChange;
            }

            if (!isWS02) //All models except WS02
            {
                if (ReportDurationPref != null)
                    ReportDurationPref.PreferenceChange += ReportDurationOnPreferenceChange;
            }
            if (isWS01)
            {
                if (DefaultStatePref != null)
                    DefaultStatePref.PreferenceChange += DefaultStateOnPreferenceChange;

                if (WireFaultDetectionPref != null)
                    WireFaultDetectionPref.PreferenceChange += WireFaultDetectionOnPreferenceChange;
            }
            if (isWS03)
            {
                // Motion Sensor
                if (TimerSettingsPref != null)
                    TimerSettingsPref.PreferenceChange += TimerSettingsOnPreferenceChange;

                if (AmbientNormalTimersPref != null)
                    AmbientNormalTimersPref.PreferenceChange += AmbientNormalTimersOnPreferenceChange;

                if (AmbientLightThresholdPref != null)
                    AmbientLightThresholdPref.PreferenceChange += AmbientLightThresholdOnPreferenceChange;
            }
            if (isWS05)
            {
                if (BrightnessThresholdPref != null)
                    BrightnessThresholdPref.PreferenceClick += BrightnessThresholdPrefOnPreferenceClick;

                if (DarknessThresholdPref != null)
                    DarknessThresholdPref.PreferenceClick += DarknessThresholdPrefOnPreferenceClick;

                if (SamplingIntervalPref != null)
                    SamplingIntervalPref.PreferenceChange += SamplingIntervalOnPreferenceChange;
            }
            if (!isWS02) //All models except WS02
            {
                // Battery Engineer
                if (BatteryLowVoltagePref != null)
                    BatteryLowVoltagePref.PreferenceChange += BatteryLowVoltageOnPreferenceChange;

                if (BatteryReconsideredNormalVoltagePref != null)
                    BatteryReconsideredNormalVoltagePref.PreferenceChange += BatteryReconsideredNormalVoltageOnPreferenceChange;

                if (BeepIntervalPref != null)
                    BeepIntervalPref.PreferenceChange += BeepIntervalOnPreferenceChange;
            }
        }

        /// <summary>
        /// Every change handler starts the same way. It ignores a sender of the wrong type and any
        /// event that HasMultiClick flags, then sets NeedSensorUpdate and sends a single property
        /// command for this sensor's SerialNo.
        /// </summary>
        private void NameOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var editTextPreference = sender as EditTextPreference;
            if (editTextPreference == null || AndroidModalHandler.HasMultiClick(editTextPreference))
                return;
            editTextPreference.Summary = preferenceChangeEventArgs.NewValue.ToString();
            NeedSensorUpdate = false;
            // The name is wrapped in double quotes before it is sent, so Hall goes out with its
            // quotes included. NeedSensorUpdate false means a good reply shows a plain success
            // dialog.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "Name",  string.Format("\"{0}\"", preferenceChangeEventArgs.NewValue)));
        }

        private void TypeOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = false;
            // NewValue is sent without conversion, and NeedSensorUpdate false gives a plain
            // success dialog on reply.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "SensorType", preferenceChangeEventArgs.NewValue));
        }

        private void FloorOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var listPref = sender as ListPreference;
            if (listPref == null || AndroidModalHandler.HasMultiClick(listPref))
                return;
            // Because entries and values are the same names, FindIndexOfValue returns the
            // position, which is the floor number sent. Choosing "2nd Floor" sends 3.
            var newIndex = listPref.FindIndexOfValue(preferenceChangeEventArgs.NewValue.ToString());
            listPref.Summary = string.Format("{0} <FloorNo:{1}>", preferenceChangeEventArgs.NewValue, newIndex);
            NeedSensorUpdate = false;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "FloorNo", newIndex));
        }

        private void LocationOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var listPref = sender as ListPreference;
            if (listPref == null || AndroidModalHandler.HasMultiClick(listPref))
                return;
            // The same position lookup as the floor. Choosing "Garden" sends LocationID 4.
            var newIndex = listPref.FindIndexOfValue(preferenceChangeEventArgs.NewValue.ToString());
            listPref.Summary = string.Format("{0} <LocationID:{1}>", preferenceChangeEventArgs.NewValue, newIndex);
            NeedSensorUpdate = false;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "LocationID", newIndex));
        }

        private void OpenValidDurationOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = true;
            // Reverses the display scaling: picking 20 sends 20*1000/4 = 5000.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "SensorOpenValidDuration", int.Parse(preferenceChangeEventArgs.NewValue.ToString())*1000/4));
        }

        private void CloseValidDurationOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = true;
            // The same reverse scaling as the open duration, so picking 250 sends 62500.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "SensorCloseValidDuration", int.Parse(preferenceChangeEventArgs.NewValue.ToString())*1000/4));
        }

        private void InactiveDurationOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            // NewValue is the picker position as text. It is parsed and used to take the key at
            // that position, so the command carries the key and not the label.
            var index = int.Parse(preferenceChangeEventArgs.NewValue.ToString());
            pickerPref.Prefix = (index == 0) ? string.Empty : "Every";

            // ToArray walks Keys in the same order that InitAdvancedPreferences used for IndexOf,
            // so the position and the key match.
            var value = CalvonexWirelessSensor.SensorInactiveDurationOptions.Keys.ToArray()[index];

            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "SensorInactiveDuration", value));
        }

        private void ReportDurationOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            var index = int.Parse(preferenceChangeEventArgs.NewValue.ToString());
            // Turns the position back into a ReportIntervalOptions key in the same way; a position
            // past the last key throws.
            var value = CalvonexWirelessSensor.ReportIntervalOptions.Keys.ToArray()[index];

            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "ReportInterval", value));
        }

        private void DefaultStateOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var preference = sender as CheckBoxPreference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            // The checkbox value's text is "True" or "False". It is parsed only to choose the
            // summary, and the text form is what gets sent.
            var isInverted = bool.Parse(preferenceChangeEventArgs.NewValue.ToString());
            preference.Summary = isInverted ? "Open" : "Close";
            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "IsInverted", preferenceChangeEventArgs.NewValue.ToString()));
        }

        private void WireFaultDetectionOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var preference = sender as CheckBoxPreference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            NeedSensorUpdate = true;
            // Sends the checkbox value as the text "True" or "False", and NeedSensorUpdate true
            // leads to the update-instructions dialog on success.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "EOLEnable", preferenceChangeEventArgs.NewValue.ToString()));
        }


        private void TimerSettingsOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var listPref = sender as ListPreference;
            if (listPref == null || AndroidModalHandler.HasMultiClick(listPref))
                return;
            // The summary becomes the chosen label. The label's position in the entries is the
            // timer-mode number that gets sent, so the fourth entry sends 3.
            listPref.Summary = preferenceChangeEventArgs.NewValue.ToString();
            var newIndex = listPref.FindIndexOfValue(preferenceChangeEventArgs.NewValue.ToString());

            // The enable table matches InitMotionSensorPreferences, so the rows change as soon as
            // the mode does, before the gateway replies.
            switch ((ESensorTimerMode)newIndex)
            {
                case ESensorTimerMode.Disable:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = false;
                    break;
                case ESensorTimerMode.AlwaysActive:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = false;
                    break;
                case ESensorTimerMode.AmbientLightActive:
                    AmbientNormalTimersPref.Enabled = false;
                    AmbientLightThresholdPref.Enabled = true;
                    break;
                case ESensorTimerMode.TimerActive:
                    AmbientNormalTimersPref.Enabled = true;
                    AmbientLightThresholdPref.Enabled = true;
                    break;
                default:
                    // Any position that is none of the four handled members throws before the
                    // command is sent.
                    throw new ArgumentOutOfRangeException();
            }

            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "TimerMode", newIndex));
        }

        /// <summary>
        /// NewValue wraps the edited settings, and ToNetObject turns it back into the settings
        /// object. All twelve timer fields (enable, start and stop for each of four timers) go out
        /// in one SetSensorTimerProp command, whose reply goes to ClientOnSetSensorTimerProp.
        /// </summary>
        private void AmbientNormalTimersOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var setting = preferenceChangeEventArgs.NewValue.ToNetObject<CalvonexSensorLightSettings>();

            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorTimerPropCommand(WirelessSensor.SerialNo, setting.AmbientTimer1Enable, setting.AmbientTimer1Start, setting.AmbientTimer1Stop, setting.AmbientTimer2Enable, setting.AmbientTimer2Start, setting.AmbientTimer2Stop, setting.Timer1Enable, setting.Timer1Start, setting.Timer1Stop, setting.Timer2Enable, setting.Timer2Start, setting.Timer2Stop), true, -1);
        }


        private void AmbientLightThresholdOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var sPref = sender as SNumberPickerDialogPreference;
            if (sPref == null || AndroidModalHandler.HasMultiClick(sPref))
                return;
            NeedSensorUpdate = true;
            // NewValue is sent as is. The picker keeps it in 1 to 255.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "AmbientLightThreshold", preferenceChangeEventArgs.NewValue));
        }

        /// <summary>
        /// Opens a number picker for the dark threshold. The OK click listener is attached after
        /// Show, so it replaces the builder's auto-dismiss: a valid value closes the dialog
        /// explicitly, and an invalid one leaves it open under an error alert.
        /// </summary>
        private void DarknessThresholdPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var pref = sender as Preference;
            if (pref == null || AndroidModalHandler.HasMultiClick(pref))
                return;
            // Clears only a showing stored Dialog. The picker opened here lives in a local
            // variable, not in Dialog.
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            var view = LayoutInflater.Inflate(Resource.Layout.numberpicker_dialog, null);

            var numberpicker = view.FindViewById<NumberPicker>(Resource.Id.my_number_picker);
            numberpicker.MinValue = 1;
            numberpicker.MaxValue = 255;
            // Starts at the stored dark threshold. The range 1 to 255 matches the ambient light
            // threshold picker.
            numberpicker.Value = WirelessSensor.TimerLightProps[0].DarkAmbientLightThreshold;

            builder.SetTitle("Set Darkness Threshold");
            builder.SetView(view);
            builder.SetCancelable(false);
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null /* Add Listener Below */);
            builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);

            var dialog = builder.Show();

            var okButton = dialog.GetButton((int)DialogButtonType.Positive);
            okButton.Click += (o, args) =>
            {
                // Dark must be strictly below the stored bright threshold. With bright at 200, 199
                // is accepted and 200 is rejected.
                if (numberpicker.Value < WirelessSensor.TimerLightProps[0].BrightAmbientLightThreshold)
                {
                    NeedSensorUpdate = true;
                    pref.Summary = string.Format("{0}", numberpicker.Value);
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "DarkAmbientLightThreshold", numberpicker.Value));
                    dialog.Dismiss();
                }
                else
                {
                    // The error alert uses the activity context without the dialog theme wrapper,
                    // and the picker stays open beneath it so the user can choose again.
                    var alert = new AlertDialog.Builder(this);
                    alert.SetTitle("ERROR");
                    alert.SetMessage("Darkness Threshold must be less than Brightness Threshold");
                    alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null);
                    alert.Show();
                }
            };
        }


        /// <summary>
        /// Mirrors the darkness dialog for the bright threshold. Only the title, starting value,
        /// comparison and property name differ.
        /// </summary>
        private void BrightnessThresholdPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var pref = sender as Preference;
            if (pref == null || AndroidModalHandler.HasMultiClick(pref))
                return;
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            var view = LayoutInflater.Inflate(Resource.Layout.numberpicker_dialog, null);

            var numberpicker = view.FindViewById<NumberPicker>(Resource.Id.my_number_picker);
            numberpicker.MinValue = 1;
            numberpicker.MaxValue = 255;
            numberpicker.Value = WirelessSensor.TimerLightProps[0].BrightAmbientLightThreshold;

            builder.SetTitle("Set Brightness Threshold");
            builder.SetView(view);
            builder.SetCancelable(false);
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>) null /* Add Listener Below */);
            builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>) null);

            var dialog = builder.Show();

            var okButton = dialog.GetButton((int) DialogButtonType.Positive);
            okButton.Click += (o, args) =>
            {
                // Bright must be strictly above the stored dark threshold. With dark at 50, 51 is
                // accepted and 50 is rejected.
                if (WirelessSensor.TimerLightProps[0].DarkAmbientLightThreshold < numberpicker.Value)
                {
                    NeedSensorUpdate = true;
                    pref.Summary = string.Format("{0}", numberpicker.Value);
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "BrightAmbientLightThreshold", numberpicker.Value));
                    dialog.Dismiss();
                }
                else
                {
                    var alert = new AlertDialog.Builder(this);
                    alert.SetTitle("ERROR");
                    alert.SetMessage("Darkness Threshold must be less than Brightness Threshold");
                    alert.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                    alert.Show();
                }
            };
        }

        private void BrightnessThresholdOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "BrightAmbientLightThreshold", preferenceChangeEventArgs.NewValue));
        }

        private void DarknessThresholdOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "DarkAmbientLightThreshold", preferenceChangeEventArgs.NewValue));
        }


        private void SamplingIntervalOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            // The same position-to-key mapping as the report interval, using
            // SamplingIntervalOptions.
            var index = int.Parse(preferenceChangeEventArgs.NewValue.ToString());
            var value = CalvonexWirelessSensor.SamplingIntervalOptions.Keys.ToArray()[index];
            NeedSensorUpdate = true;
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "SamplingInterval", value));
        }


        private void BatteryLowVoltageOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var preference = sender as EditTextPreference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            // The summary becomes the text exactly as entered, without the " V" suffix that setup
            // added.
            preference.Summary = preferenceChangeEventArgs.NewValue.ToString();
            NeedSensorUpdate = true;
            // NewValue is the edit-text string and is sent without parsing.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "BatteryLowVoltageValue", preferenceChangeEventArgs.NewValue));
        }

        private void BatteryReconsideredNormalVoltageOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var preference = sender as EditTextPreference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            NeedSensorUpdate = true;
            // Sends the entered text without parsing and leaves the summary as it was.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(
            WirelessSensor.SerialNo, "BatteryReconsideredNormalValue", preferenceChangeEventArgs.NewValue));
        }

        private void BeepIntervalOnPreferenceChange(object sender, Preference.PreferenceChangeEventArgs preferenceChangeEventArgs)
        {
            var pickerPref = sender as SNumberPickerDialogPreference;
            if (pickerPref == null || AndroidModalHandler.HasMultiClick(pickerPref))
                return;
            NeedSensorUpdate = true;
            // NewValue is sent unconverted, within the picker's range of 0 to 255.
            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SetSensorPropCommand(WirelessSensor.SerialNo, "BatteryLowBeepInterval", preferenceChangeEventArgs.NewValue));
        }

        /// <summary>
        /// Client events are marshalled to the UI thread with RunOnUiThread. The inner call runs at
        /// once because it is already on that thread, so the toast appears first. InitPreferences
        /// then resets the shown values from WirelessSensor, which drops on-screen edits the
        /// gateway never confirmed.
        /// </summary>
        private void ClientOnDeviceTimedOut(object sender, DeviceTimedOutHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Could not reach gateway.\nPlease try again later.", ToastLength.Short).Show();
                });
                InitPreferences();
            });
        }

        /// <summary>
        /// Shows the shared loading dialog while a command is outstanding.
        /// ClientOnStopCommandProgressDialog closes it.
        /// </summary>
        private void ClientOnStartCommandProgressDialog(object sender, StartCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.ShowLoadingCommandProgressDialog(this);
            });
        }

        private void ClientOnStopCommandProgressDialog(object sender, StopCommandProgressDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
            });
        }

        /// <summary>
        /// Shows client log messages in an alert titled LOGTOAST.
        /// </summary>
        private void ClientOnLogToast(object sender, LogToastHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.ShowAlertDialog(this, "LOGTOAST", args.Message);
            });
        }


        /// <summary>
        /// Routes each gateway reply by its Command name to a dialog method, and ignores commands
        /// not listed. The routing runs on the UI thread because every target builds a dialog.
        /// </summary>
        private void ClientOnBbReply(object sender, BBReplyHandlerArgs args)
        {
            RunOnUiThread(() =>
            {

                switch (args.Command)
                {
                    case "SetSensorProp":
                        ClientOnSensorProperties(args.Reply, args.Status, args.Message);
                        break;
                    case "UpdateSensor":
                        ClientOnUpdateSensor(args.Reply, args.Status, args.Message);
                        break;
                    case "SetSensorTimerProp":
                        ClientOnSetSensorTimerProp(args.Reply, args.Status, args.Message);
                        break;
                    case "status":
                        ClientOnErrorStatus(args.Reply, args.Status, args.Message);
                        break;
                    case "MaxOutQueueReachedException":
                        ClientOnMaxOutQueueReached(args.Reply, args.Status, args.Message);
                        break;

                }
            });
        }

        /// <summary>
        /// A reply with status false shows the gateway's message, and no reply at all shows a fixed
        /// text. A reply whose status is true or null shows the title with no message.
        /// </summary>
        private void ClientOnErrorStatus(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            builder.SetTitle("ERROR FROM GATEWAY");

            if (reply)
            {
                if (status.HasValue && !status.Value)
                {
                    builder.SetMessage(message);
                }
            }
            else
            {
                builder.SetMessage("Could not getting a reply from Gateway");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// The same message rules as ClientOnErrorStatus, but with a plain ERROR title.
        /// </summary>
        private void ClientOnMaxOutQueueReached(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            builder.SetTitle("ERROR");

            if (reply)
            {
                if (status.HasValue && !status.Value)
                {

                    builder.SetMessage(message);
                }

            }
            else
            {
                builder.SetMessage("Could not getting a reply from Gateway");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            builder.Show();
        }

        /// <summary>
        /// Replaces any showing Dialog with a result dialog, which in particular closes the update
        /// instructions that ClientOnSensorProperties stored there. Status false shows the gateway
        /// message, status true or absent counts as success, and no reply is an error. The new
        /// dialog is kept in Dialog.
        /// </summary>
        private void ClientOnUpdateSensor(bool reply, bool? status, string message)
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless sensor successfully updated.");
                    }
                }
                else
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("Wireless sensor successfully updated.");
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            Dialog = builder.Create();
            Dialog.Show();
        }

        /// <summary>
        /// Result for the combined timer command. It follows the same rules as
        /// ClientOnUpdateSensor, except that a reply without a status shows SUCCESS with an empty
        /// message.
        /// </summary>
        private void ClientOnSetSensorTimerProp(bool reply, bool? status, string message)
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                Dialog.Dismiss();
                Dialog.Dispose();
                Dialog = null;
            }

            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                    }
                    else
                    {
                        builder.SetTitle("SUCCESS");
                        builder.SetMessage("Wireless Sensor Timer has successfully updated.");
                    }
                }
                else
                {
                    builder.SetTitle("SUCCESS");
                    builder.SetMessage("");
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
            }
            builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
            builder.SetCancelable(false);
            Dialog = builder.Create();
            Dialog.Show();
        }

        /// <summary>
        /// Goes through the status list, adopts the entry whose SerialNo matches this sensor as
        /// WirelessSensor, and rebuilds the shown values from it. All other entries are skipped.
        /// </summary>
        private void ClientOnUpdateStatus(object sender, UpdateStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                foreach (var s in args.SmartData.SensorList)
                {
                    if (s.SerialNo != WirelessSensor.SerialNo)
                    {
                        continue;
                    }
                    WirelessSensor = s;
                    InitPreferences();
                }
            });
        }

        /// <summary>
        /// Only logs the connection trace ID. The login is started later, by
        /// ClientOnRetrievedGatewayInfo.
        /// </summary>
        private void ClientOnConnectionSuccess(object sender, ConnectionSuccessHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexLog.WriteLog(this, "DBGINFO, ClientOnConnectionSuccess(), Conn Trace ID :" + CalvonexGlobalComponents.Client.ConnectionTraceID, ELogType.Debug);
            });
        }

        /// <summary>
        /// Each progress step adds a dot to the shared connect text and retitles the dialog, so
        /// "Connecting to server ." becomes "Connecting to server ..".
        /// </summary>
        private void ClientOnRetrievedServerInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
            });
        }

        /// <summary>
        /// After the progress dot, logs in with the current profile's credentials and the seed from
        /// GatewayInfo, passing false, 15000 and 0 as the other connect-flow commands here do.
        /// </summary>
        private void ClientOnRetrievedGatewayInfo(object sender, EventArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexGlobalComponents.Client.ConnectDialogText = CalvonexGlobalComponents.Client.ConnectDialogText + ".";
                SDialogHandler.ChangeConnectDialogTitle(CalvonexGlobalComponents.Client.ConnectDialogText);
                var username = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.UserName;
                var password = CalvonexGlobalComponents.UserDataHandler.CurrentProfile.Password;
                CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.LoginCommand(CalvonexGlobalComponents.GatewayInfo.Seed, username, password), false, 15000, 0);
            });
        }

        private void ClientOnConnectionFailed(object sender, ConnectionFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
            });
        }

        /// <summary>
        /// Closes the connect dialog, then requests the device list. Unless the app was in the
        /// background, it first shows a centred toast naming the cloud server or the profile's IP
        /// address, and if the toast throws, the same text is logged instead.
        /// </summary>
        private void ClientOnLoginSuccessful(object sender, LoginSuccessfulHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();
                try
                {
                    if (!((SApplication)Application).WasInBackground)
                    {
                        using (var toast = Toast.MakeText(this,
                            String.Format("Connected to {0}",
                                CalvonexGlobalComponents.Client.IsUsingCloudServer
                                    ? "Calvonex Server"
                                    : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress),
                            ToastLength.Short))
                        {
                            toast.SetGravity(GravityFlags.Center, 0, 0);
                            toast.Show();
                        }
                    }
                }
                catch
                {
                    CalvonexLog.WriteLog(this, String.Format("Connected to {0}",
                        CalvonexGlobalComponents.Client.IsUsingCloudServer
                            ? "Calvonex Server"
                            : CalvonexGlobalComponents.UserDataHandler.CurrentProfile.IPAddress),
                        ELogType.Info);
                }

                // A reconnect clears the flag and resends LastDisconnectedCommand if one is
                // stored, then requests devices. A fresh login only requests devices.
                if (CalvonexGlobalComponents.Client.IsReconnecting)
                {
                    CalvonexGlobalComponents.Client.IsReconnecting = false;
                    if (!string.IsNullOrEmpty(CalvonexGlobalComponents.Client.LastDisconnectedCommand))
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexGlobalComponents.Client.LastDisconnectedCommand, false, 15000, 0);


                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false, 15000, 0);
                }
                else
                {
                    CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.GetDevicesCommand(), false, 15000, 0);
                }

            });
        }

        /// <summary>
        /// Login failure ends this session. OK stops any open connection, finishes this activity
        /// and those below it in the task, and opens SStartActivity.
        /// </summary>
        private void ClientOnLoginFailed(object sender, LoginFailedHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelConnectDialog();
                var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
                var builder = new AlertDialog.Builder(contextThemeWrapper);
                builder.SetTitle("ERROR");
                builder.SetMessage(args.Message);
                builder.SetPositiveButton("OK", (o, eventArgs) =>
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        CalvonexGlobalComponents.Client.StopConnect();
                    }
                    FinishAffinity();
                    StartActivity(new Intent(this, typeof(SStartActivity)));
                });
                builder.SetCancelable(false);
                builder.Show();
            });
        }

        /// <summary>
        /// Reacts to a network coming up. WiFi with an Internet gateway connection, or mobile with
        /// a Mobile connection, restarts the connection with IsReconnecting set. Otherwise a
        /// connected client restarts only if login has not succeeded, and a disconnected client
        /// connects when some network is active.
        /// </summary>
        private void ClientOnNetworkAvailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                CalvonexLog.WriteLog(this, "DBGINFO, ClientOnNetworkAvailable(), Conn Trace ID :" + CalvonexGlobalComponents.Client.ConnectionTraceID, ELogType.Debug);

                if ((CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.WiFi
                    && CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Internet)
                    || (CalvonexGlobalComponents.Client.ActiveNetwork == ENetworkType.Mobile &&
                        CalvonexGlobalComponents.Client.ConnectionType == EGatewayConnectionType.Mobile))
                {
                    // Setting IsReconnecting before StartConnect makes ClientOnLoginSuccessful
                    // resend the last disconnected command after the login.
                    CalvonexGlobalComponents.Client.StopConnect();
                    CalvonexGlobalComponents.Client.IsReconnecting = true;
                    CalvonexGlobalComponents.Client.StartConnect();
                    
                }
                else
                {
                    if (CalvonexGlobalComponents.Client.IsConnected())
                    {
                        if (CalvonexGlobalComponents.Client.LoginStatus != ELoginState.Success)
                        {
                            CalvonexGlobalComponents.Client.StopConnect();
                            CalvonexGlobalComponents.Client.IsReconnecting = true;
                            CalvonexGlobalComponents.Client.StartConnect();
                        }
                    }
                    else
                    {
                        if (CalvonexGlobalComponents.Client.ActiveNetwork != ENetworkType.None)
                        {
                            CalvonexGlobalComponents.Client.StartConnect();           
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Losing the network closes all three client dialogs and stops the connection.
        /// ClientOnNetworkAvailable starts it again later.
        /// </summary>
        private void ClientOnNetworkUnavailable(object sender, NetworkStatusHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                SDialogHandler.CancelLoadingCommandProgressDialog();
                SDialogHandler.CancelConnectDialog();
                SDialogHandler.CancelLoadingDialog();
                CalvonexGlobalComponents.Client.StopConnect();
            });
        }

        /// <summary>
        /// A host name containing one fixed domain is shown as "server", and any other host or
        /// address is shown as it is. The text is stored on the client so the progress handlers can
        /// add dots to it.
        /// </summary>
        private void ClientOnConnectDialog(object sender, ConnectDialogHandlerArgs args)
        {
            RunOnUiThread(() =>
            {
                if (args.HostNameOrAddress.Contains("calvonex.example"))
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", "server");
                }
                else
                {
                    CalvonexGlobalComponents.Client.ConnectDialogText = string.Format("Connecting to {0} .", args.HostNameOrAddress);
                }
                SDialogHandler.ShowConnectDialog(this, CalvonexGlobalComponents.Client.ConnectDialogText, true);
            });
        }

        /// <summary>
        /// Handles the reply to a single property command. Status false, or no reply at all, shows
        /// an error whose OK asks for the sensor's status again. Any other outcome depends on
        /// NeedSensorUpdate: true shows instructions for starting the sensor update, and false
        /// shows SUCCESS.
        /// </summary>
        private void ClientOnSensorProperties(bool reply, bool? status, string message)
        {
            var contextThemeWrapper = new ContextThemeWrapper(this, Android.Resource.Style.ThemeHoloLightDialog);
            var builder = new AlertDialog.Builder(contextThemeWrapper);
            if (reply)
            {
                if (status.HasValue)
                {
                    if (!status.Value)
                    {
                        builder.SetTitle("ERROR");
                        builder.SetMessage(message);
                        builder.SetPositiveButton("OK", (o, eventArgs) =>
                        {
                            CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SensorStatusCommand(WirelessSensor.SerialNo));
                        });
                        builder.SetCancelable(false);
                        Dialog = builder.Create();
                        Dialog.Show();
                        // This return keeps the NeedSensorUpdate branch below from replacing the
                        // error dialog.
                        return;
                    }
                }
            }
            else
            {
                builder.SetTitle("ERROR");
                builder.SetMessage("Could not getting a reply from Gateway");
                builder.SetPositiveButton("OK",
                    (o, eventArgs) =>
                    {
                        CalvonexGlobalComponents.Client.SendCommand(CalvonexCommands.SensorStatusCommand(WirelessSensor.SerialNo));
                    });
                builder.SetCancelable(false);
                Dialog = builder.Create();
                Dialog.Show();
                return;
            }
            if (NeedSensorUpdate)
            {
                // A horizontal layout holding the title text and an indeterminate progress bar
                // replaces the plain title. The -2 values are WRAP_CONTENT, and weight 1 lets the
                // text take the spare width.
                var customTitle = new LinearLayout(this) { Orientation = Orientation.Horizontal };
                customTitle.SetGravity(GravityFlags.CenterVertical);
                customTitle.SetPadding(10, 0, 10, 0);

                var txtTitle = new TextView(this)
                {
                    Text = "UPDATE " + WirelessSensor.ModelName.ToUpperInvariant(),
                    Gravity = GravityFlags.CenterVertical,
                    TextSize = 20
                };
                txtTitle.SetTextColor(Android.Graphics.Color.Rgb(64, 191, 255));
                var progressBar = new ProgressBar(this) { Indeterminate = true };

                customTitle.AddView(txtTitle, new LinearLayout.LayoutParams(-2, -2, 1.0f));
                customTitle.AddView(progressBar);

                builder.SetCustomTitle(customTitle);

                // The message names the sensor by UserSerialNo and Name so the user can find the
                // physical device to open.
                var msg =
                        string.Format(
                            "To start updating your Wireless Sensor, please do the following.\n\n1. Open the cover of the sensor (Serial No: {0}). (Name: {1}.)" +
                            "\n\n2. Press the tamper switch 4 times within 2 seconds. The red LED will be permanently on.",
                            WirelessSensor.UserSerialNo,
                            WirelessSensor.Name, WirelessSensor.LocationName, WirelessSensor.FloorName);
                builder.SetMessage(msg);
                builder.SetCancelable(false);
                // The dialog has only a Cancel button and cannot be cancelled otherwise. It stays
                // in Dialog until the user cancels or ClientOnUpdateSensor or
                // ClientOnSetSensorTimerProp replaces it.
                builder.SetNegativeButton("Cancel", (EventHandler<DialogClickEventArgs>)null);
                Dialog = builder.Create();
                Dialog.Show();
            }
            else
            {
                // NeedSensorUpdate false means only name, type, floor or location changed, so a
                // plain success dialog is enough.
                builder.SetTitle("SUCCESS");
                builder.SetMessage("Wireless sensor successfully updated.");
                builder.SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null);
                Dialog = builder.Create();
                Dialog.Show();
            }

        }

    }
}
