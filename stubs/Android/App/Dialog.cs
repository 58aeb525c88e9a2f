// Stand-in for Android.App.Dialog, AlertDialog, ProgressDialog and TimePickerDialog of Mono.Android.
// A shown dialog sits above its activity in the host and takes input first.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public partial class Dialog : Java.Lang.Object, IDialogInterface
    {
        bool created;

        public Dialog(Context context, int theme)
        {
            Context = context;
            ThemeResId = theme;
            Cancelable = true;
        }

        public Context Context { get; }
        public int ThemeResId { get; }
        public bool IsShowing { get; private set; }
        public string Title { get; private set; }
        public bool Cancelable { get; private set; }
        /// <summary>The activity the dialog belongs to (the context, unwrapped).</summary>
        public Activity OwnerActivity { get { return AndroidHost.ActivityOf(Context); } }
        /// <summary>The dialog's view tree once created.</summary>
        internal View ContentView { get; private set; }

        public event EventHandler<DialogKeyEventArgs> KeyPress;

        internal IDialogInterfaceOnDismissListener DismissListener { get; set; }
        internal IDialogInterfaceOnCancelListener CancelListener { get; set; }

        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { DismissListener = listener; }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { CancelListener = listener; }

        /// <summary>
        /// This only stores the text, and an AlertDialog builds its title view once, at creation,
        /// so a title set after the first Show is never displayed. Android's AlertDialog.setTitle
        /// updates the visible title.
        /// </summary>
        public virtual void SetTitle(string title) { Title = title; }
        public virtual void SetCancelable(bool flag) { Cancelable = flag; }

        public void SetContentView(View view) { ContentView = view; }

        public T FindViewById<T>(int id) where T : View { EnsureCreated(); return ContentView?.FindViewById<T>(id); }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }

        internal void EnsureCreated()
        {
            if (created) return;
            created = true;
            OnCreate(null);
        }

        public virtual void Show()
        {
            AndroidHost.RunNowOrPost(() =>
            {
                if (IsShowing) return;
                EnsureCreated();
                IsShowing = true;
                OnStart();
                AndroidHost.AddDialog(this);
            });
        }

        public virtual void Hide()
        {
            AndroidHost.RunNowOrPost(() =>
            {
                if (!IsShowing) return;
                IsShowing = false;
                AndroidHost.RemoveDialog(this);
            });
        }

        public virtual void Dismiss()
        {
            AndroidHost.RunNowOrPost(() =>
            {
                if (!IsShowing) return;
                IsShowing = false;
                AndroidHost.RemoveDialog(this);
                OnStop();
                DismissListener?.OnDismiss(this);
            });
        }

        public virtual void Cancel()
        {
            AndroidHost.RunNowOrPost(() =>
            {
                // Each Cancel call runs the cancel listener again, even on a dialog already
                // canceled, while Android delivers the cancel callback at most once per Show.
                CancelListener?.OnCancel(this);
                Dismiss();
            });
        }

        /// <summary>A key on the dialog: KeyPress listeners first, then Back cancels a cancelable dialog.</summary>
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            var handler = KeyPress;
            if (handler != null)
            {
                var args = new DialogKeyEventArgs(true, e.KeyCode, e);
                handler(this, args);
                if (args.Handled) return true;
            }
            if (e.KeyCode == Keycode.Back && e.Action == KeyEventActions.Up && Cancelable)
            {
                Cancel();
                return true;
            }
            return false;
        }
    }

    /// <summary>Dialog with title, message, up to three buttons, a list of items and a custom view.</summary>
    public partial class AlertDialog : Dialog
    {
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        readonly Dictionary<int, Tuple<string, Action<int>>> buttonSpecs = new Dictionary<int, Tuple<string, Action<int>>>();
        string message;
        View customTitle, customView;
        IListAdapter adapter;
        Action<int> itemClick;
        TextView messageView;

        protected AlertDialog(Context context) : base(context, 0) { }
        protected AlertDialog(Context context, int theme) : base(context, theme) { }

        public string Message { get { return message; } }
        public ListView ListView { get; private set; }

        public void SetMessage(string message)
        {
            this.message = message;
            if (messageView != null) messageView.Text = message;
        }

        public void SetCustomTitle(View view) { customTitle = view; }
        public void SetView(View view) { customView = view; }

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            buttonSpecs[whichButton] = Tuple.Create<string, Action<int>>(text, which => handler?.Invoke(this, new DialogClickEventArgs(which)));
        }

        public void SetButton(int whichButton, string text, IDialogInterfaceOnClickListener listener)
        {
            buttonSpecs[whichButton] = Tuple.Create<string, Action<int>>(text, which => listener?.OnClick(this, which));
        }

        /// <summary>The old one-button form: the positive button.</summary>
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            SetButton((int)DialogButtonType.Positive, text, handler);
        }

        internal void SetItems(IListAdapter adapter, Action<int> click)
        {
            this.adapter = adapter;
            itemClick = click;
        }

        /// <summary>The button, once the dialog has been created (shown).</summary>
        public Button GetButton(int whichButton)
        {
            Button b;
            return buttons.TryGetValue(whichButton, out b) ? b : null;
        }

        /// <summary>Presses a button as a tap does: its own Click listeners if the app set any, else the builder's listener, then dismiss.</summary>
        internal void PressButton(int whichButton)
        {
            var button = GetButton(whichButton);
            if (button != null && button.PerformClick()) return;
            Tuple<string, Action<int>> spec;
            if (buttonSpecs.TryGetValue(whichButton, out spec)) spec.Item2(whichButton);
            Dismiss();
        }

        internal int? ButtonWithText(string text)
        {
            foreach (var kv in buttons)
                if (string.Equals(kv.Value.Text, text, StringComparison.OrdinalIgnoreCase) && kv.Value.Visibility == ViewStates.Visible)
                    return kv.Key;
            return null;
        }

        internal void ClickItem(int position)
        {
            itemClick?.Invoke(position);
            Dismiss();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var root = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            if (customTitle != null)
                root.AddView(customTitle);
            else if (Title != null)
                root.AddView(new TextView(Context) { Text = Title });
            if (message != null)
                root.AddView(messageView = new TextView(Context) { Text = message });
            if (adapter != null)
            {
                ListView = new ListView(Context);
                ListView.Adapter = adapter;
                ListView.ItemClick += (s, e) => ClickItem(e.Position);
                root.AddView(ListView);
            }
            if (customView != null)
                root.AddView(customView);
            foreach (var which in new[] { (int)DialogButtonType.Negative, (int)DialogButtonType.Neutral, (int)DialogButtonType.Positive })
            {
                Tuple<string, Action<int>> spec;
                if (!buttonSpecs.TryGetValue(which, out spec)) continue;
                var button = new Button(Context) { Text = spec.Item1 };
                buttons[which] = button;
                root.AddView(button);
            }
            SetContentView(root);
        }

        public partial class Builder : Java.Lang.Object
        {
            readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();
            bool cancelable = true;

            public Builder(Context context) : this(context, 0) { }
            public Builder(Context context, int theme) { Context = context; Theme = theme; }

            public Context Context { get; }
            int Theme { get; }

            Builder Step(Action<AlertDialog> step) { steps.Add(step); return this; }

            public Builder SetTitle(string title) { return Step(d => d.SetTitle(title)); }
            public Builder SetMessage(string message) { return Step(d => d.SetMessage(message)); }
            public Builder SetCustomTitle(View customTitleView) { return Step(d => d.SetCustomTitle(customTitleView)); }
            public Builder SetView(View view) { return Step(d => d.SetView(view)); }
            public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return Step(d => d.SetButton((int)DialogButtonType.Positive, text, handler)); }
            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) { return Step(d => d.SetButton((int)DialogButtonType.Positive, text, listener)); }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return Step(d => d.SetButton((int)DialogButtonType.Negative, text, handler)); }
            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) { return Step(d => d.SetButton((int)DialogButtonType.Negative, text, listener)); }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { return Step(d => d.SetButton((int)DialogButtonType.Neutral, text, handler)); }
            public Builder SetNeutralButton(string text, IDialogInterfaceOnClickListener listener) { return Step(d => d.SetButton((int)DialogButtonType.Neutral, text, listener)); }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                return Step(d => d.SetItems(new ArrayAdapter<string>(Context, 0, items), which => handler?.Invoke(d, new DialogClickEventArgs(which))));
            }

            public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler)
            {
                return Step(d => d.SetItems(adapter, which => handler?.Invoke(d, new DialogClickEventArgs(which))));
            }

            public Builder SetAdapter(IListAdapter adapter, IDialogInterfaceOnClickListener listener)
            {
                return Step(d => d.SetItems(adapter, which => listener?.OnClick(d, which)));
            }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(Context, Theme);
                foreach (var step in steps) step(dialog);
                dialog.SetCancelable(cancelable);
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public partial class ProgressDialog : AlertDialog
    {
        /// <summary>
        /// This has only a constructor and builds no spinner or progress bar, so the dialog shows
        /// just its title, message and buttons. Android's ProgressDialog shows a progress
        /// indicator.
        /// </summary>
        public ProgressDialog(Context context) : base(context) { }
    }

    /// <summary>Time picker dialog: the host's "text time HH:mm" sets the time, its Done button reports it.</summary>
    public partial class TimePickerDialog : AlertDialog
    {
        readonly EventHandler<TimeSetEventArgs> callBack;

        /// <summary>
        /// There is no picker widget: the time is only the message text. is24HourView is ignored,
        /// so the time always reads as two-digit 24-hour HH:mm, e.g. 14:05 for hourOfDay 14 and
        /// minute 5. Android shows a 12-hour picker with AM/PM when is24HourView is false.
        /// </summary>
        public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView)
            : base(context)
        {
            this.callBack = callBack;
            HourOfDay = hourOfDay;
            Minute = minute;
            SetButton((int)DialogButtonType.Positive, "Done", (s, e) => this.callBack?.Invoke(this, new TimeSetEventArgs(HourOfDay, Minute)));
            SetButton((int)DialogButtonType.Negative, "Cancel", (EventHandler<DialogClickEventArgs>)null);
        }

        public int HourOfDay { get; private set; }
        public int Minute { get; private set; }

        public void UpdateTime(int hourOfDay, int minuteOfHour)
        {
            HourOfDay = hourOfDay;
            Minute = minuteOfHour;
            SetMessage(string.Format("{0:00}:{1:00}", HourOfDay, Minute));
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            if (Message == null) SetMessage(string.Format("{0:00}:{1:00}", HourOfDay, Minute));
            base.OnCreate(savedInstanceState);
        }

        public partial class TimeSetEventArgs : EventArgs
        {
            public TimeSetEventArgs(int hourOfDay, int minute)
            {
                HourOfDay = hourOfDay; Minute = minute;
            }

            public int HourOfDay { get; }
            public int Minute { get; }
        }
    }
}
