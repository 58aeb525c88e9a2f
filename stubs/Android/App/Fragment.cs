// Stand-in for Android.App.Fragment, DialogFragment, FragmentManager and FragmentTransaction of Mono.Android.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Fragment : Java.Lang.Object
    {
        public Fragment() { }

        internal int State { get; set; }
        internal ViewGroup Container { get; set; }

        public Activity Activity { get; internal set; }
        public FragmentManager FragmentManager { get; internal set; }
        public Bundle Arguments { get; set; }
        public View View { get; internal set; }
        public string Tag { get; internal set; }
        public int Id { get; internal set; }
        public bool HasOptionsMenu { get; private set; }
        public bool IsAdded { get { return Activity != null && State > FragmentManager.Initializing; } }
        public bool IsVisible { get { return IsAdded && View != null && View.Visibility == ViewStates.Visible; } }
        public bool IsRemoving { get; internal set; }
        public bool UserVisibleHint { get; set; } = true;
        public bool RetainInstance { get; set; }
        /// <summary>
        /// Resources, and so GetText and StartActivity, go straight through Activity. On a fragment
        /// that isn't attached they throw NullReferenceException, where Android throws
        /// IllegalStateException.
        /// </summary>
        public Android.Content.Res.Resources Resources { get { return Activity.Resources; } }

        public void SetHasOptionsMenu(bool hasMenu)
        {
            HasOptionsMenu = hasMenu;
            if (Activity != null) Activity.InvalidateOptionsMenu();
        }

        public string GetText(int resId) { return Resources.GetText(resId); }

        public void StartActivity(Intent intent) { Activity.StartActivity(intent); }

        public virtual void OnAttach(Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
        public virtual void OnPrepareOptionsMenu(IMenu menu) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

        /// <summary>Makes the view: OnCreateView into the container (null for a dialog fragment).</summary>
        internal virtual void PerformCreateView(Bundle state)
        {
            View = OnCreateView(Activity.LayoutInflater, Container, state);
            if (View != null)
            {
                if (Container != null) Container.AddView(View);
                OnViewCreated(View, state);
            }
        }

        internal virtual void PerformDestroyView()
        {
            OnDestroyView();
            if (View != null && Container != null) Container.RemoveView(View);
            View = null;
        }

    }

    /// <summary>A fragment shown as a dialog: OnCreateDialog gives the dialog, OnCreateView (if any) its content.</summary>
    public partial class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        bool dismissed;

        public DialogFragment() { }

        public Dialog Dialog { get; private set; }
        public bool ShowsDialog { get; set; } = true;
        public bool Cancelable { get; set; } = true;

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new Dialog(Activity, 0);
        }

        public virtual void Show(FragmentManager manager, string tag)
        {
            dismissed = false;
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public virtual void Dismiss()
        {
            if (dismissed) return;
            dismissed = true;
            if (Dialog != null) Dialog.Dismiss();
            if (FragmentManager != null) FragmentManager.BeginTransaction().Remove(this).Commit();
        }

        public virtual void OnCancel(IDialogInterface dialog) { }

        public virtual void OnDismiss(IDialogInterface dialog)
        {
            if (dismissed) return;
            dismissed = true;
            if (FragmentManager != null) FragmentManager.BeginTransaction().Remove(this).Commit();
        }

        internal override void PerformCreateView(Bundle state)
        {
            if (!ShowsDialog)
            {
                base.PerformCreateView(state);
                return;
            }
            Dialog = OnCreateDialog(state);
            View = OnCreateView(Activity.LayoutInflater, null, state);
            if (Dialog == null) return;
            if (View != null) Dialog.SetContentView(View);
            Dialog.SetCancelable(Cancelable);
            Dialog.SetOnCancelListener(this);
            Dialog.SetOnDismissListener(this);
        }

        public override void OnStart()
        {
            base.OnStart();
            if (Dialog != null && !dismissed) Dialog.Show();
        }

        public override void OnStop()
        {
            base.OnStop();
            if (Dialog != null) Dialog.Hide();
        }

        internal override void PerformDestroyView()
        {
            if (!ShowsDialog)
            {
                base.PerformDestroyView();
                return;
            }
            OnDestroyView();
            if (Dialog != null)
            {
                dismissed = true;
                Dialog.SetOnDismissListener(null);
                Dialog.Dismiss();
            }
            View = null;
        }
    }

    /// <summary>Keeps an activity's fragments and moves them with its state.</summary>
    public partial class FragmentManager : Java.Lang.Object
    {
        internal const int Initializing = 0, Created = 1, ActivityCreated = 2, Started = 3, Resumed = 4;

        readonly Activity activity;
        readonly List<Fragment> added = new List<Fragment>();
        readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
        int state;

        internal FragmentManager(Activity activity) { this.activity = activity; }

        internal IList<Fragment> Added { get { return added; } }

        public FragmentTransaction BeginTransaction() { return new FragmentTransaction(this); }

        public Fragment FindFragmentByTag(string tag) { return added.LastOrDefault(f => f.Tag == tag); }

        internal void Enqueue(FragmentTransaction transaction)
        {
            pending.Add(transaction);
            AndroidHost.Post(() => ExecutePendingTransactions());
        }

        public bool ExecutePendingTransactions()
        {
            var any = false;
            while (pending.Count > 0)
            {
                var t = pending[0];
                pending.RemoveAt(0);
                t.Run();
                any = true;
            }
            return any;
        }

        internal void AddFragment(Fragment fragment, int containerViewId, string tag)
        {
            // Adding a fragment that is already added is silently skipped here. Android's
            // FragmentManager throws IllegalStateException for it.
            if (added.Contains(fragment)) return;
            fragment.Id = containerViewId;
            fragment.Tag = tag;
            fragment.IsRemoving = false;
            fragment.Activity = activity;
            fragment.FragmentManager = this;
            fragment.Container = containerViewId == 0 ? null : AndroidHost.FindContainer(activity, containerViewId);
            if (containerViewId != 0 && fragment.Container == null)
                throw new ArgumentException("No view found for id " + containerViewId + " for fragment " + fragment.GetType().Name);
            added.Add(fragment);
            MoveFragment(fragment, state);
            if (fragment.HasOptionsMenu) activity.InvalidateOptionsMenu();
        }

        internal void RemoveFragment(Fragment fragment)
        {
            if (!added.Contains(fragment)) return;
            fragment.IsRemoving = true;
            MoveFragment(fragment, Initializing);
            added.Remove(fragment);
            if (fragment.HasOptionsMenu) activity.InvalidateOptionsMenu();
        }

        internal void MoveToState(int newState)
        {
            state = newState;
            foreach (var f in added.ToArray()) MoveFragment(f, newState);
        }

        void MoveFragment(Fragment f, int target)
        {
            while (f.State < target)
            {
                switch (f.State)
                {
                    case Initializing:
                        f.OnAttach(activity);
                        // Every lifecycle callback gets a null bundle because the stub keeps no
                        // saved instance state. A fragment therefore never gets restored state, as
                        // it would when Android recreates it.
                        f.OnCreate(null);
                        break;
                    case Created:
                        f.PerformCreateView(null);
                        f.OnActivityCreated(null);
                        break;
                    case ActivityCreated:
                        f.OnStart();
                        break;
                    case Started:
                        f.OnResume();
                        break;
                }
                f.State++;
            }
            while (f.State > target)
            {
                switch (f.State)
                {
                    case Resumed:
                        f.OnPause();
                        break;
                    case Started:
                        f.OnStop();
                        break;
                    case ActivityCreated:
                        f.PerformDestroyView();
                        break;
                    case Created:
                        f.OnDestroy();
                        f.OnDetach();
                        f.Activity = null;
                        f.FragmentManager = null;
                        break;
                }
                f.State--;
            }
        }
    }

    /// <summary>A batch of fragment operations, run on the UI thread after Commit.</summary>
    public partial class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly List<Action> ops = new List<Action>();
        bool committed;

        internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

        public FragmentTransaction Add(Fragment fragment, string tag) { return Add(0, fragment, tag); }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) { return Add(containerViewId, fragment, null); }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            ops.Add(() => manager.AddFragment(fragment, containerViewId, tag));
            return this;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment) { return Replace(containerViewId, fragment, null); }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            ops.Add(() =>
            {
                foreach (var old in manager.Added.Where(f => f.Id == containerViewId && f != fragment).ToArray())
                    manager.RemoveFragment(old);
                manager.AddFragment(fragment, containerViewId, tag);
            });
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            ops.Add(() => manager.RemoveFragment(fragment));
            return this;
        }

        public int Commit()
        {
            if (committed) throw new InvalidOperationException("commit already called");
            committed = true;
            manager.Enqueue(this);
            // This always returns 0. Android returns the back stack entry id, or a negative number
            // when the transaction wasn't added to the back stack, and this stub has no back
            // stack.
            return 0;
        }

        /// <summary>
        /// This is the same as Commit because the stub never checks for saved state. So Commit
        /// never throws the IllegalStateException that Android raises after the activity's state is
        /// saved.
        /// </summary>
        public int CommitAllowingStateLoss() { return Commit(); }

        internal void Run() { foreach (var op in ops) op(); }
    }
}
