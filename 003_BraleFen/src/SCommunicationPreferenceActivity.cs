/*
 * Builds a two-entry preference screen in code and opens a dialog fragment when an entry is
 * tapped. OnCreate sets PreferenceScreen with entries keyed "change_rfid" and "change_rid", and
 * the two properties find them by those keys on each access, so OnStart and OnStop depend on
 * OnCreate having set the screen. Click handlers are attached only between OnStart and OnStop. An
 * exception while building the screen is passed to FailSafeHandler's dialog.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Views;

namespace BraleFen
{
    /// <summary>
    /// Communication settings: one entry opens SChangeRFIDDialog (gateway RFID and RF channel),
    /// the other SChangeRIDDialog. The dialogs send their own commands and handle the replies.
    /// </summary>
    [Activity(
        Label = "Communication",
        Icon = "@drawable/icon",
        ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/Theme.Senzostyle")]
    public class SCommunicationPreferenceActivity : SPreferenceActivity
    {
        /// <summary>
        /// Looked up by key on every access, so each key must match the one given to the entry in
        /// OnCreate.
        /// </summary>
        private Preference ChangeRFIDPref { get { return FindPreference("change_rfid"); } }
        private Preference ChangeRIDPref { get { return FindPreference("change_rid"); } }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            try
            {
                ActionBar.SetDisplayHomeAsUpEnabled(true);
                ActionBar.SetHomeButtonEnabled(true);

                // The two entries are built here; the screen has no xml of its own.
                var screen = PreferenceManager.CreatePreferenceScreen(this);
                screen.AddPreference(new Preference(this) { Key = "change_rfid", Title = "RFID and RF Channel" });
                screen.AddPreference(new Preference(this) { Key = "change_rid", Title = "RID" });
                PreferenceScreen = screen;
            }
            catch (Exception ex)
            {
                // A failure here leaves the screen without entries.
                FailSafeHandler.OpenFailSafeDialog(this, ex);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Removed before adding, so each entry has one handler however often this runs.
            RemovePreferenceEvents();
            ChangeRFIDPref.PreferenceClick += ChangeRFIDPrefOnPreferenceClick;
            ChangeRIDPref.PreferenceClick += ChangeRIDPrefOnPreferenceClick;
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Handlers are dropped while the screen is stopped, and OnStart adds them again.
            RemovePreferenceEvents();
        }

        private void RemovePreferenceEvents()
        {
            ChangeRFIDPref.PreferenceClick -= ChangeRFIDPrefOnPreferenceClick;
            ChangeRIDPref.PreferenceClick -= ChangeRIDPrefOnPreferenceClick;
        }

        private void ChangeRFIDPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs args)
        {
            var preference = sender as Preference;
            // A tap that is not from a Preference, or that HasMultiClick flags, is dropped and
            // opens no dialog.
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            // Each accepted tap shows a new dialog instance with an empty tag.
            new SChangeRFIDDialog().Show(FragmentManager, string.Empty);
        }

        private void ChangeRIDPrefOnPreferenceClick(object sender, Preference.PreferenceClickEventArgs args)
        {
            var preference = sender as Preference;
            if (preference == null || AndroidModalHandler.HasMultiClick(preference))
                return;
            new SChangeRIDDialog().Show(FragmentManager, string.Empty);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow closes this screen.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            // Any other menu item goes to the base handling.
            return base.OnOptionsItemSelected(item);
        }
    }
}
