// Stand-in for Android.App.Activity of Mono.Android: one screen; the host runs its lifecycle on the UI thread.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Activity : ContextThemeWrapper
    {
        string title;
        FragmentManager fragmentManager;
        ActionBar actionBar;

        public Activity() { }

        public Intent Intent { get; set; }
        public Application Application { get { return AndroidHost.Application; } }
        public override Context ApplicationContext { get { return AndroidHost.Application; } }

        public bool IsFinishing { get; internal set; }
        public bool IsDestroyed { get; internal set; }
        internal bool IsResumedState { get; set; }
        internal bool IsStartedState { get; set; }

        /// <summary>The activity's content: the view set by SetContentView.</summary>
        internal View ContentView { get; private set; }
        /// <summary>The options menu as last built (null before the activity is first resumed).</summary>
        internal IMenu OptionsMenu { get; set; }
        internal bool WindowNoTitle { get; private set; }

        public string Title
        {
            get { return title ?? AndroidHost.LabelOf(GetType()); }
            set { title = value; }
        }

        /// <summary>
        /// This stub creates an action bar on first use and never returns null. Android returns
        /// null when the window has no action bar, for example after requesting NoTitle.
        /// </summary>
        public ActionBar ActionBar { get { return actionBar ?? (actionBar = new ActionBar()); } }
        public FragmentManager FragmentManager { get { return fragmentManager ?? (fragmentManager = new FragmentManager(this)); } }
        public LayoutInflater LayoutInflater { get { return LayoutInflater.From(this); } }
        public MenuInflater MenuInflater { get { return new MenuInflater(this); } }

        public bool RequestWindowFeature(WindowFeatures featureId)
        {
            // This stub accepts any feature at any time and always returns true. Android returns
            // whether the feature is supported and throws once content has been set.
            if (featureId == WindowFeatures.NoTitle) WindowNoTitle = true;
            return true;
        }

        public virtual void SetContentView(int layoutResID)
        {
            SetContentView(LayoutInflater.Inflate(layoutResID, null));
        }

        public virtual void SetContentView(View view)
        {
            ContentView = view;
        }

        public View FindViewById(int id)
        {
            return ContentView?.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.FindViewById<T>(id);
        }

        public void RunOnUiThread(Action action)
        {
            if (AndroidHost.IsUiThread) action(); else AndroidHost.Post(action);
        }

        public virtual void Finish() { AndroidHost.Finish(this); }

        /// <summary>Finishes this activity and every activity below it in the task.</summary>
        public virtual void FinishAffinity() { AndroidHost.FinishAffinity(this); }

        public virtual void InvalidateOptionsMenu() { AndroidHost.Post(() => AndroidHost.BuildOptionsMenu(this)); }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        }

        protected virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected virtual void OnRestart() { }
        protected virtual void OnNewIntent(Intent intent) { }

        protected virtual void OnStart()
        {
            Application?.Dispatch(c => c.OnActivityStarted(this));
        }

        protected virtual void OnResume()
        {
            Application?.Dispatch(c => c.OnActivityResumed(this));
        }

        protected virtual void OnPause()
        {
            Application?.Dispatch(c => c.OnActivityPaused(this));
        }

        protected virtual void OnStop()
        {
            Application?.Dispatch(c => c.OnActivityStopped(this));
        }

        protected virtual void OnDestroy()
        {
            Application?.Dispatch(c => c.OnActivityDestroyed(this));
        }

        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

        /// <summary>
        /// This stub finishes at once. Android's Activity first pops the fragment back stack and
        /// finishes only when there was nothing to pop.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            return keyCode == Keycode.Back;
        }

        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            // This stub ignores the key event. Android calls OnBackPressed only for a Back release
            // that was tracked and not canceled.
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();
                return true;
            }
            return false;
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) { return true; }
        public virtual bool OnPrepareOptionsMenu(IMenu menu) { return true; }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

        // Called by the host in lifecycle order.
        internal void PerformCreate(Bundle state) { OnCreate(state); FragmentManager.MoveToState(FragmentManager.Created); }
        internal void PerformPostCreate(Bundle state) { OnPostCreate(state); }
        internal void PerformRestart() { OnRestart(); }
        internal void PerformNewIntent(Intent intent) { Intent = intent; OnNewIntent(intent); }
        internal void PerformStart() { IsStartedState = true; OnStart(); FragmentManager.ExecutePendingTransactions(); FragmentManager.MoveToState(FragmentManager.Started); }
        internal void PerformResume() { IsResumedState = true; OnResume(); FragmentManager.MoveToState(FragmentManager.Resumed); }
        internal void PerformPause() { FragmentManager.MoveToState(FragmentManager.Started); IsResumedState = false; OnPause(); }
        // Stopped fragments keep their views (Android destroys them only when the activity or fragment goes).
        internal void PerformStop() { FragmentManager.MoveToState(FragmentManager.ActivityCreated); IsStartedState = false; OnStop(); }
        internal void PerformDestroy() { FragmentManager.MoveToState(FragmentManager.Initializing); IsDestroyed = true; OnDestroy(); }
    }

    /// <summary>The action bar: home/up flags only.</summary>
    public partial class ActionBar : Java.Lang.Object
    {
        internal ActionBar() { }

        public bool DisplayHomeAsUpEnabled { get; private set; }
        public bool DisplayShowHomeEnabled { get; private set; } = true;
        public bool HomeButtonEnabled { get; private set; }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { DisplayHomeAsUpEnabled = showHomeAsUp; }
        public void SetDisplayShowHomeEnabled(bool showHome) { DisplayShowHomeEnabled = showHome; }
        public void SetHomeButtonEnabled(bool enabled) { HomeButtonEnabled = enabled; }
    }
}
