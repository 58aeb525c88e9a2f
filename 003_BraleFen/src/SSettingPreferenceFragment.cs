/*
 * A settings screen fragment that loads a preference hierarchy from XML and turns six entries into
 * launchers for separate preference activities. Every time the fragment starts, it detaches and
 * reattaches the click handlers, so each handler stays attached once however often the fragment
 * restarts. Each handler ignores the click when the sender is not a Preference or when
 * AndroidModalHandler.HasMultiClick returns true. Otherwise it starts its own activity with a view
 * action.
 */
using System;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Java.Lang;
using Java.Util;
using Android.Renderscripts;
using Android.Runtime;
using Android.Widget;
using FenbeTra;
using Byte = System.Byte;
using Boolean = Java.Lang.Boolean;
using Environment = System.Environment;
using Exception = System.Exception;
using IOException = System.IO.IOException;
using InvalidOperationException = System.InvalidOperationException;

namespace BraleFen
{
    public class SSettingPreferenceFragment : PreferenceFragment, IEvents
    {
        /// <summary>
        /// Each property looks the preference up by key on every access; all six keys must exist in
        /// settings_preference, or subscribing in AddPreferenceEvents fails on a null reference.
        /// </summary>
        private Preference SystemSettingsPref { get { return FindPreference("system_settings"); } }
        private Preference CommunicationSettingsPref { get { return FindPreference("communication_settings"); } }
        private Preference TimeSettingsPref { get { return FindPreference("time_settings"); } }
        private Preference UpdateFirmwarePref { get { return FindPreference("update_firmware"); } }
        private Preference WebSettingsPref { get { return FindPreference("web_settings"); } }
        private Preference DisplaySettingsPref { get { return FindPreference("display_settings"); } }

        public override void OnCreate(Bundle savedInstanceState)
        {
            // The activity title is set before the base setup runs.
            Activity.Title = "Settings";
            base.OnCreate(savedInstanceState);
            // After this call, the key lookups in the properties above can find their preferences.
            AddPreferencesFromResource(Resource.Xml.settings_preference);
        }
        public override void OnStart()
        {
            base.OnStart();
            // OnStart can run many times in the fragment's life, so the handlers are rewired here
            // rather than once in OnCreate.
            ReRegisterEvents();
        }
        /// <summary>
        /// The handlers stay attached while the fragment is stopped and are reset on the next
        /// OnStart.
        /// </summary>
        public override void OnStop() {
            base.OnStop();
        }
        
        /// <summary>
        /// Removal comes first so that repeated calls, whether from OnStart or through the IEvents
        /// interface, do not stack duplicate handlers.
        /// </summary>
        public void ReRegisterEvents()
        {
            RemovePreferenceEvents();
            AddPreferenceEvents();
        }
        private void RemovePreferenceEvents()
        {
            SystemSettingsPref.PreferenceClick -= SystemSettingsPrefOnPreferenceClick; 
            CommunicationSettingsPref.PreferenceClick -= CommunicationSettingsPrefOnPreferenceClick;
            TimeSettingsPref.PreferenceClick -= TimeSettingsPrefOnPreferenceClick;
            UpdateFirmwarePref.PreferenceClick -= UpdateFirmwarePrefOnPreferenceClick;
            WebSettingsPref.PreferenceClick -= WebSettingsPrefOnPreferenceClick;
            DisplaySettingsPref.PreferenceClick -= DisplaySettingsPrefOnPreferenceClick;
        }
        private void AddPreferenceEvents()
        {
            SystemSettingsPref.PreferenceClick += SystemSettingsPrefOnPreferenceClick;
            CommunicationSettingsPref.PreferenceClick += CommunicationSettingsPrefOnPreferenceClick;
            TimeSettingsPref.PreferenceClick += TimeSettingsPrefOnPreferenceClick;
            UpdateFirmwarePref.PreferenceClick += UpdateFirmwarePrefOnPreferenceClick;
            WebSettingsPref.PreferenceClick += WebSettingsPrefOnPreferenceClick;
            DisplaySettingsPref.PreferenceClick += DisplaySettingsPrefOnPreferenceClick;
        }

        /// <summary>
        /// Opens the firmware update preference activity.
        /// </summary>
        private void UpdateFirmwarePrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            // Returns early for a sender that is not a Preference or when HasMultiClick reports
            // this preference, so a repeated click does not start the activity; every other
            // handler here uses the same guard.
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            // An explicit intent names the target activity class directly, and the view action is
            // set on it as well.
            var intent = new Intent(Activity, typeof(SUpdateFirmwarePreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the time preference activity, following the same guard and launch steps as the
        /// firmware handler.
        /// </summary>
        private void TimeSettingsPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            var intent = new Intent(Activity, typeof(STimePreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the web preference activity after the same multi-click check.
        /// </summary>
        private void WebSettingsPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            var intent = new Intent(Activity, typeof(SWebPreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the communication preference activity after the same multi-click check.
        /// </summary>
        private void CommunicationSettingsPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            var intent = new Intent(Activity, typeof(SCommunicationPreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }

        /// <summary>
        /// Opens the system preference activity after the same multi-click check.
        /// </summary>
        private void SystemSettingsPrefOnPreferenceClick(object sender,
            Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            var intent = new Intent(Activity, typeof(SSystemPreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }
        
        /// <summary>
        /// Opens the display preference activity; it is wired and unwired with the other five
        /// handlers in ReRegisterEvents.
        /// </summary>
        private void DisplaySettingsPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs preferenceClickEventArgs)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            var intent = new Intent(Activity, typeof(SDisplayPreferenceActivity));
            intent.SetAction(Intent.ActionView);
            StartActivity(intent);
        }
    }
}
