// Stand-in for the Android system around the app (zygote, activity manager, window manager, connectivity):
// one UI thread, the activity stack, shown dialogs, receivers, the network setting; Screen() and input for the launcher and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.Net.Wifi;
using Android.Preferences;
using Android.Views;
using Android.Widget;

// For tests: Start(typeof(SApplication).Assembly, freshTempDir) starts the app; Stop() ends it (activities destroyed, host state reset).
// Screen() is the screen as text; input: Click(id), LongClick(id), Text(id, value), Item(id, row), Swipe(id, +1|-1), Menu(title),
// Pref(key, value), Button(text), Back(), SetNetwork(HostNetwork.Off). Ids are the app's Resource.Id names.
// Invoke(() => ...) runs code on the UI thread (e.g. to read TopActivity, Dialogs); WaitFor(() => cond, ms) polls it there;
// Wait(ms) lets time pass. Toast.Shown and Errors (exceptions escaping the UI thread) collect what happened.
namespace Android.Host
{
    public enum HostNetwork { Wifi, Mobile, Off }

    public static partial class AndroidHost
    {
        public static readonly XNamespace AndroidNs = Android.Util.XmlAttributeSet.AndroidNs;

        public static Assembly App { get; private set; }
        /// <summary>The app's build output folder, holding its Resources/ and Properties/.</summary>
        public static string AppRoot { get; private set; }
        /// <summary>Shared preferences and the app's personal folder live here.</summary>
        public static string DataDir { get; private set; } = Path.Combine(Path.GetTempPath(), "androidhost");
        public static string PersonalDir { get { return Path.Combine(DataDir, "files"); } }
        public static XElement Manifest { get; private set; }
        public static string PackageName { get; private set; } = "app";
        public static Application Application { get; private set; }
        static Resources resources;
        public static Resources Resources { get { return resources ?? (resources = new Resources()); } }

        public static HostNetwork Network { get; private set; } = HostNetwork.Wifi;
        public static string Ssid { get; set; } = Environment.GetEnvironmentVariable("ANDROID_HOST_SSID") ?? "BraleFen-WiFi";

        /// <summary>Exceptions that escaped code run on the UI thread (a crash on a phone).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool AppClosed { get; private set; }

        static readonly List<Activity> stack = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<Tuple<Context, BroadcastReceiver, IntentFilter>> receivers = new List<Tuple<Context, BroadcastReceiver, IntentFilter>>();
        static int toastsSeen;

        // ---- the UI thread (looper) ----
        sealed class QueueItem { public long Due; public long Seq; public Action Action; }
        static readonly object gate = new object();
        static readonly List<QueueItem> queue = new List<QueueItem>();
        static long seq;
        static bool running;
        static Thread uiThread;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static bool IsUiThread { get { return Thread.CurrentThread == uiThread; } }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { AndroidHost.Post(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { if (IsUiThread) d(state); else Invoke(() => d(state)); }
        }

        static void EnsureLooper()
        {
            lock (gate)
            {
                if (uiThread != null) return;
                // The UI thread is a background thread started on first use and named "main",
                // unlike Android, where the main thread is the one the app process starts on.
                uiThread = new Thread(Loop) { IsBackground = true, Name = "main" };
                uiThread.Start();
            }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            while (true)
            {
                QueueItem next;
                lock (gate)
                {
                    while (true)
                    {
                        var now = clock.ElapsedMilliseconds;
                        next = queue.Where(i => i.Due <= now).OrderBy(i => i.Due).ThenBy(i => i.Seq).FirstOrDefault();
                        if (next != null) { queue.Remove(next); running = true; break; }
                        Monitor.PulseAll(gate);
                        var wait = queue.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, queue.Min(i => i.Due) - now);
                        Monitor.Wait(gate, wait);
                    }
                }
                try { next.Action(); }
                catch (Exception e) { Crash(e); }
                finally { lock (gate) { running = false; Monitor.PulseAll(gate); } }
            }
        }

        /// <summary>
        /// An exception from posted work is recorded and reported, and Loop then goes on to the
        /// next queued item, unlike Android, where an uncaught exception on the main thread ends
        /// the app process by default.
        /// </summary>
        static void Crash(Exception e)
        {
            lock (Errors) Errors.Add(e);
            Console.Error.WriteLine("CRASH on the UI thread: " + e);
            if (Android.Runtime.AndroidEnvironment.RaiseUnhandled(e)) return;
            Java.Lang.Thread.DefaultUncaughtExceptionHandler?.UncaughtException(new Java.Lang.Thread(), Java.Lang.Throwable.FromException(e));
        }

        public static void Post(Action action) { PostDelayed(action, 0); }

        public static void PostDelayed(Action action, long delayMillis)
        {
            EnsureLooper();
            lock (gate)
            {
                queue.Add(new QueueItem { Due = clock.ElapsedMilliseconds + Math.Max(0, delayMillis), Seq = seq++, Action = action });
                Monitor.PulseAll(gate);
            }
        }

        public static void RemoveCallbacks(Action action)
        {
            lock (gate) queue.RemoveAll(i => i.Action == action);
        }

        internal static void RunNowOrPost(Action action)
        {
            if (IsUiThread) action(); else Post(action);
        }

        /// <summary>Runs the action on the UI thread and waits until the queue has nothing due; rethrows what the action threw.</summary>
        public static void Invoke(Action action)
        {
            if (IsUiThread) { action(); return; }
            Exception thrown = null;
            Post(() => { try { action(); } catch (Exception e) { thrown = e; } });
            WaitIdle();
            if (thrown != null) throw new InvalidOperationException("UI action failed: " + thrown.Message, thrown);
        }

        public static T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            Invoke(() => { result = func(); });
            return result;
        }

        /// <summary>Waits until nothing is due on the UI thread (work posted for later does not count).</summary>
        public static void WaitIdle()
        {
            lock (gate)
                while (running || queue.Any(i => i.Due <= clock.ElapsedMilliseconds))
                    Monitor.Wait(gate, 50);
        }

        /// <summary>Lets the given time pass (timers, network replies), then waits for the UI thread to be idle.</summary>
        public static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            WaitIdle();
        }

        // ---- start ----
        /// <summary>Starts the app: its [Application] class, then its MainLauncher activity.</summary>
        public static void Start(Assembly app, string dataDir)
        {
            if (Application != null) Stop();
            App = app;
            AppRoot = Path.GetDirectoryName(app.Location);
            ResourceTable.App = app;
            ResourceTable.Root = AppRoot;
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(PersonalDir);
            Environment.SetEnvironmentVariable("HOME", PersonalDir);
            // .NET maps SpecialFolder.Personal to XDG_DOCUMENTS_DIR (else $HOME/Documents) and gives "" when that is missing.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", PersonalDir);
            var manifestPath = Path.Combine(AppRoot, "Properties", "AndroidManifest.xml");
            Manifest = File.Exists(manifestPath) ? XDocument.Load(manifestPath).Root : null;
            PackageName = (string)Manifest?.Attribute("package") ?? app.GetName().Name.ToLowerInvariant();
            AppClosed = false;
            var types = app.GetTypes();
            var appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
            var launcher = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcher == null)
                throw new InvalidOperationException("The app has no [Activity(MainLauncher = true)]");
            Invoke(() =>
            {
                Application = appType == null ? new Application() : (Application)Create(appType);
                Application.OnCreate();
                Launch(new Intent(Application, launcher).SetAction(Intent.ActionMain));
            });
        }

        /// <summary>Ends the app session: destroys every activity, drops dialogs, receivers and pending UI work, and resets the host.</summary>
        public static void Stop()
        {
            if (uiThread == null) return;
            try
            {
                Invoke(() =>
                {
                    PopupMenu.Showing?.Dismiss();
                    List<Activity> all;
                    lock (stack) all = stack.ToList();
                    FinishNow(all);
                });
            }
            finally
            {
                lock (gate) queue.Clear();
                WaitIdle();
                Reset();
            }
        }

        static void Reset()
        {
            lock (stack) stack.Clear();
            dialogs.Clear();
            lock (receivers) receivers.Clear();
            lock (Errors) Errors.Clear();
            lock (Toast.Shown) Toast.Shown.Clear();
            toastsSeen = 0;
            Network = HostNetwork.Wifi;
            Application = null;
            resources = null;
            AppClosed = true;
            Android.Runtime.AndroidEnvironment.Reset();
            Java.Lang.Thread.DefaultUncaughtExceptionHandler = null;
        }

        /// <summary>Waits (up to timeoutMillis) until the condition, checked on the UI thread when it is idle, holds.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMillis = 5000)
        {
            var until = clock.ElapsedMilliseconds + timeoutMillis;
            while (true)
            {
                WaitIdle();
                if (Invoke(condition)) return true;
                if (clock.ElapsedMilliseconds > until) return false;
                Thread.Sleep(20);
            }
        }

        static object Create(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer }, null);
        }

        internal static Type FindType(string name)
        {
            return App?.GetType(name) ?? typeof(AndroidHost).Assembly.GetType(name)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
        }

        internal static int ResolveReference(Context context, string reference)
        {
            var r = reference.TrimStart('@').Replace("+", "");
            var prefix = "";
            if (r.StartsWith("android:")) { prefix = "android:"; r = r.Substring(8); }
            var slash = r.IndexOf('/');
            return slash < 0 ? 0 : ResourceTable.IdOf(prefix + r.Substring(0, slash), r.Substring(slash + 1));
        }

        internal static string LabelOf(Type activityType)
        {
            var label = activityType.GetCustomAttribute<ActivityAttribute>()?.Label;
            if (label != null) return ResourceTable.Resolve(label);
            var appLabel = Application?.GetType().GetCustomAttribute<ApplicationAttribute>()?.Label;
            return appLabel != null ? ResourceTable.Resolve(appLabel) : activityType.Name;
        }

        internal static Activity ActivityOf(Context context)
        {
            while (context != null)
            {
                if (context is Activity a) return a;
                context = (context as ContextWrapper)?.BaseContext;
            }
            return null;
        }

        internal static Java.Lang.Object GetSystemService(Context context, string name)
        {
            switch (name)
            {
                case Context.ConnectivityService: return new ConnectivityManager();
                case Context.WifiService: return new WifiManager();
                case Context.LayoutInflaterService: return LayoutInflater.From(context);
                // Any other service name gives null here, unlike Android, which also supplies
                // services such as notifications, alarms or location.
                default: return null;
            }
        }

        // ---- activities ----
        public static Activity TopActivity { get { lock (stack) return stack.LastOrDefault(); } }
        public static IList<Activity> Activities { get { lock (stack) return stack.ToArray(); } }

        internal static void StartActivity(Context from, Intent intent)
        {
            var copy = new Intent(intent);
            Post(() => Launch(copy));
        }

        static void Launch(Intent intent)
        {
            var type = intent.ComponentType;
            // Only an intent naming an Activity class gets this far; an implicit intent fails with
            // InvalidOperationException, unlike Android, which resolves it through the manifest's
            // intent filters and throws ActivityNotFoundException when nothing matches.
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
                throw new InvalidOperationException("No Activity found to handle " + intent);
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            // Only SingleTop and ClearTop change what happens; other launch modes (SingleTask,
            // SingleInstance) and flags such as NewTask or ClearTask are ignored, unlike Android,
            // where they choose or clear a task.
            var singleTop = intent.Flags.HasFlag(ActivityFlags.SingleTop) || attr?.LaunchMode == LaunchMode.SingleTop;
            if (intent.Flags.HasFlag(ActivityFlags.ClearTop))
            {
                var existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
                if (existing != null)
                {
                    var above = stack.Skip(stack.IndexOf(existing) + 1).ToList();
                    if (singleTop)
                    {
                        FinishNow(above);
                        if (existing.IsResumedState) existing.PerformPause();
                        existing.PerformNewIntent(intent);
                        existing.PerformResume();
                        return;
                    }
                    above.Add(existing);
                    FinishNow(above);
                }
            }
            var top = TopActivity;
            if (singleTop && top != null && top.GetType() == type)
            {
                top.PerformPause();
                top.PerformNewIntent(intent);
                top.PerformResume();
                return;
            }
            var activity = (Activity)Create(type);
            activity.Intent = intent;
            if (top != null && top.IsResumedState) top.PerformPause();
            lock (stack) stack.Add(activity);
            AppClosed = false; // FinishAffinity then StartActivity empties the stack only for a moment
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformPostCreate(null);
            activity.PerformResume();
            BuildOptionsMenu(activity);
            if (top != null && !top.IsFinishing)
            {
                top.PerformStop();
                if (top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true || top.Intent?.Flags.HasFlag(ActivityFlags.NoHistory) == true)
                    FinishNow(new List<Activity> { top });
            }
        }

        internal static void Finish(Activity activity)
        {
            if (activity.IsFinishing) return;
            activity.IsFinishing = true;
            Post(() => FinishNow(new List<Activity> { activity }));
        }

        /// <summary>
        /// Finishes the activity and every one under it in the single stack, whatever their
        /// affinity, unlike Android, which stops at activities of the same task with that affinity.
        /// </summary>
        internal static void FinishAffinity(Activity activity)
        {
            List<Activity> list;
            lock (stack)
            {
                var index = stack.IndexOf(activity);
                list = index < 0 ? new List<Activity> { activity } : stack.Take(index + 1).ToList();
            }
            foreach (var a in list) a.IsFinishing = true;
            Post(() => FinishNow(list));
        }

        /// <summary>Takes activities off the stack: the top one pauses, the one under it comes back, then they stop and are destroyed.</summary>
        static void FinishNow(List<Activity> list)
        {
            list = list.Where(a => stack.Contains(a)).ToList();
            if (list.Count == 0) return;
            var top = TopActivity;
            var topGoes = list.Contains(top);
            if (topGoes && top.IsResumedState) top.PerformPause();
            lock (stack) foreach (var a in list) { stack.Remove(a); a.IsFinishing = true; }
            var newTop = TopActivity;
            if (topGoes && newTop != null && !newTop.IsResumedState)
            {
                if (!newTop.IsStartedState) { newTop.PerformRestart(); newTop.PerformStart(); }
                newTop.PerformResume();
            }
            foreach (var a in list.AsEnumerable().Reverse())
            {
                if (a.IsStartedState) a.PerformStop();
                a.PerformDestroy();
                foreach (var d in dialogs.Where(d => d.OwnerActivity == a).ToList()) dialogs.Remove(d);
                lock (receivers) receivers.RemoveAll(r => ActivityOf(r.Item1) == a);
            }
            if (TopActivity == null) AppClosed = true;
        }

        internal static void BuildOptionsMenu(Activity activity)
        {
            if (activity.IsDestroyed) return;
            var menu = new SimpleMenu(activity);
            var show = activity.OnCreateOptionsMenu(menu);
            foreach (var f in activity.FragmentManager.Added.Where(f => f.HasOptionsMenu))
                f.OnCreateOptionsMenu(menu, activity.MenuInflater);
            activity.OnPrepareOptionsMenu(menu);
            foreach (var f in activity.FragmentManager.Added.Where(f => f.HasOptionsMenu))
                f.OnPrepareOptionsMenu(menu);
            activity.OptionsMenu = show ? menu : null;
        }

        internal static ViewGroup FindContainer(Activity activity, int id)
        {
            var found = activity.FindViewById(id)
                ?? activity.FragmentManager.Added.Select(f => f.View?.FindViewById(id)).FirstOrDefault(v => v != null)
                ?? dialogs.Select(d => d.ContentView?.FindViewById(id)).FirstOrDefault(v => v != null);
            return found as ViewGroup;
        }

        // ---- dialogs ----
        internal static void AddDialog(Dialog dialog) { dialogs.Remove(dialog); dialogs.Add(dialog); }
        internal static void RemoveDialog(Dialog dialog) { dialogs.Remove(dialog); }

        /// <summary>Dialogs shown over the top activity, the topmost last.</summary>
        public static IList<Dialog> Dialogs
        {
            get { var top = TopActivity; return dialogs.Where(d => d.IsShowing && (d.OwnerActivity == null || d.OwnerActivity == top)).ToList(); }
        }

        public static Dialog TopDialog { get { return Dialogs.LastOrDefault(); } }

        // ---- broadcasts and network ----
        internal static Intent RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            // Only CONNECTIVITY_ACTION is treated as sticky; other sticky broadcasts Android
            // keeps, such as the battery state, give null and nothing is delivered at
            // registration.
            lock (receivers) receivers.Add(Tuple.Create(context, receiver, filter));
            if (!filter.HasAction(ConnectivityManager.ConnectivityAction)) return null;
            // CONNECTIVITY_CHANGE is sticky: a new receiver gets the current state at once.
            var sticky = ConnectivityIntent();
            Post(() => { if (IsRegistered(receiver)) receiver.OnReceive(context, sticky); });
            return sticky;
        }

        static bool IsRegistered(BroadcastReceiver receiver)
        {
            lock (receivers) return receivers.Any(r => r.Item2 == receiver);
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            // An unknown receiver throws ArgumentException, where Android throws
            // IllegalArgumentException.
            lock (receivers)
                if (receivers.RemoveAll(r => r.Item2 == receiver) == 0)
                    throw new ArgumentException("Receiver not registered: " + receiver);
        }

        internal static void SendBroadcast(Intent intent)
        {
            Post(() =>
            {
                Tuple<Context, BroadcastReceiver, IntentFilter>[] list;
                // A receiver is chosen by action alone; the filter's categories, data and any
                // permission are not checked, unlike Android's intent matching.
                lock (receivers) list = receivers.Where(r => r.Item3.HasAction(intent.Action)).ToArray();
                foreach (var r in list)
                    if (IsRegistered(r.Item2)) r.Item2.OnReceive(r.Item1, intent);
            });
        }

        /// <summary>
        /// The broadcast carries only the network type and the no-connectivity flag, fewer extras
        /// than Android's own CONNECTIVITY_ACTION broadcast, so code that reads other extras gets
        /// their defaults.
        /// </summary>
        static Intent ConnectivityIntent()
        {
            var intent = new Intent(ConnectivityManager.ConnectivityAction);
            intent.PutExtra("networkType", (int)(Network == HostNetwork.Mobile ? ConnectivityType.Mobile : ConnectivityType.Wifi));
            intent.PutExtra(ConnectivityManager.ExtraNoConnectivity, Network == HostNetwork.Off);
            return intent;
        }

        /// <summary>Changes the host's network (Wi-Fi, mobile data, none) and broadcasts CONNECTIVITY_CHANGE.</summary>
        public static void SetNetwork(HostNetwork network)
        {
            Network = network;
            SendBroadcast(ConnectivityIntent());
        }

        // ---- the screen as text ----
        public static string Screen()
        {
            return Invoke(() =>
            {
                var sb = new StringBuilder();
                var top = TopActivity;
                if (top == null)
                {
                    sb.AppendLine("(no activity: the app is closed)");
                }
                else
                {
                    sb.AppendLine(string.Format("== {0} \"{1}\"", top.GetType().Name, top.Title));
                    Render(top.ContentView, 1, sb);
                    if (top.OptionsMenu != null)
                    {
                        var items = MenuTitles(top.OptionsMenu);
                        if (items.Count > 0) sb.AppendLine("  menu: " + string.Join(" | ", items));
                    }
                    foreach (var d in Dialogs)
                    {
                        sb.AppendLine(string.Format("-- dialog {0}{1}", d.GetType().Name, d.Title != null ? " \"" + d.Title + "\"" : ""));
                        Render(d.ContentView, 1, sb);
                    }
                }
                if (PopupMenu.Showing != null)
                    sb.AppendLine("-- popup: " + string.Join(" | ", MenuTitles(PopupMenu.Showing.Menu)));
                lock (Toast.Shown)
                {
                    for (; toastsSeen < Toast.Shown.Count; toastsSeen++)
                        sb.AppendLine("toast: " + Toast.Shown[toastsSeen]);
                }
                return sb.ToString();
            });
        }

        static List<string> MenuTitles(IMenu menu)
        {
            var list = new List<string>();
            for (var i = 0; i < menu.Size(); i++)
            {
                var item = menu.GetItem(i);
                if (item.IsVisible) list.Add(item.TitleFormatted?.ToString());
            }
            return list;
        }

        static string IdName(int id)
        {
            return id <= 0 ? null : ResourceTable.NameOf(id) ?? "#" + id;
        }

        static void Render(View view, int depth, StringBuilder sb)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return;
            var indent = new string(' ', depth * 2);
            if (view is PreferenceListView plv)
            {
                RenderPreferences(plv.Screen, depth, sb);
                return;
            }
            if (view is Android.Support.V4.View.ViewPager pager)
            {
                sb.AppendLine(indent + (IdName(view.Id) ?? "-") + " ViewPager page " + pager.CurrentItem);
                Render(pager.CurrentPageView, depth + 1, sb);
                return;
            }
            if (view is ViewGroup group && !(view is AdapterView) && !(view is NumberPicker))
            {
                var drawers = view as Android.Support.V4.Widget.DrawerLayout;
                for (var i = 0; i < group.ChildCount; i++)
                {
                    var child = group.GetChildAt(i);
                    if (drawers == null || !drawers.IsDrawerView(child) || drawers.IsDrawerOpen(child)) Render(child, depth, sb);
                }
                return;
            }
            var line = new StringBuilder(indent);
            line.Append(IdName(view.Id) ?? "-").Append(' ').Append(view.GetType().Name);
            if (view is TextView tv && tv.Text != null) line.Append(" \"").Append(tv.Text.Replace("\n", "\\n")).Append('"');
            if (view is ICheckable c) line.Append(c.Checked ? " [x]" : " [ ]");
            if (view is ImageView iv && iv.ResourceId > 0 && ResourceTable.NameOf(iv.ResourceId) != null) line.Append(" @").Append(ResourceTable.NameOf(iv.ResourceId));
            if (view is NumberPicker np) line.Append(" value=").Append(np.Value);
            else if (view is ProgressBar pb && !pb.Indeterminate) line.Append(" progress=").Append(pb.Progress);
            if (!view.Enabled) line.Append(" (disabled)");
            sb.AppendLine(line.ToString());
            if (view is AdapterView av)
                for (var i = 0; i < av.ChildCount; i++)
                {
                    sb.AppendLine(indent + "  [" + i + "]");
                    Render(av.GetChildAt(i), depth + 2, sb);
                }
        }

        static void RenderPreferences(PreferenceGroup group, int depth, StringBuilder sb)
        {
            if (group == null) return;
            foreach (var p in group.Children)
            {
                p.GetView(null, null);
                var indent = new string(' ', depth * 2);
                var value = p.DisplayValue;
                sb.AppendLine(string.Format("{0}pref {1} \"{2}\"{3}{4}{5}", indent, p.Key ?? "-", p.Title,
                    p.Summary != null ? " - " + p.Summary : "", value != null ? " = " + value : "", p.Enabled ? "" : " (disabled)"));
                if (p is PreferenceGroup g) RenderPreferences(g, depth + 1, sb);
            }
        }

        // ---- input ----
        static IEnumerable<View> Roots()
        {
            foreach (var d in Dialogs.Reverse()) if (d.ContentView != null) yield return d.ContentView;
            var top = TopActivity;
            if (top?.ContentView != null) yield return top.ContentView;
        }

        /// <summary>The view with this id name, looked up in the top dialog first, then the activity; the shown one first
        /// (a pager's current page). "id#n" is the n-th shown view with that id (0-based, e.g. the row n of a list).</summary>
        public static View FindView(string idName)
        {
            var hash = idName.LastIndexOf('#');
            var nth = hash > 0 ? int.Parse(idName.Substring(hash + 1)) : -1;
            if (hash > 0) idName = idName.Substring(0, hash);
            var id = ResourceTable.IdOf("id", idName);
            if (id == 0) id = ResourceTable.IdOf("android:id", idName);
            if (id == 0) throw new ArgumentException("unknown id " + idName);
            var shown = Roots().SelectMany(Shown).Where(v => v.Id == id);
            var view = nth >= 0 ? shown.Skip(nth).FirstOrDefault()
                : shown.FirstOrDefault() ?? Roots().Select(r => r.FindViewById(id)).FirstOrDefault(v => v != null);
            if (view == null) throw new ArgumentException("no view " + idName + " on screen");
            return view;
        }

        /// <summary>The views on screen, in the order Screen() prints them.</summary>
        static IEnumerable<View> Shown(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible) yield break;
            yield return view;
            IEnumerable<View> children = Enumerable.Empty<View>();
            if (view is Android.Support.V4.View.ViewPager pager) children = new[] { pager.CurrentPageView };
            else if (view is ViewGroup group && !(view is NumberPicker))
            {
                var drawers = view as Android.Support.V4.Widget.DrawerLayout;
                children = Enumerable.Range(0, group.ChildCount).Select(group.GetChildAt)
                    .Where(child => drawers == null || !drawers.IsDrawerView(child) || drawers.IsDrawerOpen(child));
            }
            foreach (var child in children.ToList())
                foreach (var v in Shown(child))
                    yield return v;
        }

        public static void Click(string idName) { Invoke(() => Touchable(idName).PerformClick()); }
        public static void LongClick(string idName) { Invoke(() => Touchable(idName).PerformLongClick()); }

        static View Touchable(string idName)
        {
            var view = FindView(idName);
            if (!view.Enabled) throw new ArgumentException(idName + " is disabled");
            return view;
        }

        public static void Text(string idName, string value)
        {
            Invoke(() =>
            {
                if (TopDialog is TimePickerDialog tp && idName == "time")
                {
                    var parts = value.Split(':');
                    tp.UpdateTime(int.Parse(parts[0]), int.Parse(parts[1]));
                    return;
                }
                // "picker": a dialog's number picker that has no id.
                var view = idName == "picker" ? Roots().SelectMany(Shown).OfType<NumberPicker>().First() : FindView(idName);
                if (view is NumberPicker np) np.Pick(int.Parse(value));
                else if (view is SeekBar seekBar) seekBar.Slide(int.Parse(value));
                else if (view is ProgressBar pb) pb.Progress = int.Parse(value);
                else if (view is TextView tv) tv.Text = value;
                else throw new ArgumentException(idName + " takes no text");
            });
        }

        /// <summary>Swipes a ViewPager one page on (+1) or back (-1).</summary>
        public static void Swipe(string idName, int by)
        {
            Invoke(() =>
            {
                var pager = FindView(idName) as Android.Support.V4.View.ViewPager;
                if (pager == null) throw new ArgumentException(idName + " is no pager");
                pager.SetCurrentItem(pager.CurrentItem + by, true);
            });
        }

        public static void Item(string idName, int row)
        {
            Invoke(() =>
            {
                AdapterView av;
                try { av = FindView(idName) as AdapterView; }
                catch (ArgumentException) { av = (TopDialog as AlertDialog)?.ListView; }
                if (av == null) throw new ArgumentException(idName + " is no list");
                if (av is Spinner sp) { sp.SetSelection(row); return; }
                av.PerformItemClick(av.GetChildAt(row), row, av.RawAdapter.GetItemId(row));
            });
        }

        public static void Menu(string title)
        {
            Invoke(() =>
            {
                var popup = PopupMenu.Showing;
                if (popup != null)
                {
                    popup.PerformItemClick(FindItem(popup.Menu, title));
                    return;
                }
                var top = TopActivity;
                var item = title == "home" ? new SimpleMenu(top).Add(0, Android.Resource.Id.Home, 0, "home") : FindItem(top.OptionsMenu, title);
                if (top.OnOptionsItemSelected(item)) return;
                foreach (var f in top.FragmentManager.Added.Where(f => f.HasOptionsMenu).ToList())
                    if (f.OnOptionsItemSelected(item)) return;
            });
        }

        static IMenuItem FindItem(IMenu menu, string title)
        {
            for (var i = 0; menu != null && i < menu.Size(); i++)
            {
                var item = menu.GetItem(i);
                if (item.IsVisible && string.Equals(item.TitleFormatted?.ToString(), title, StringComparison.OrdinalIgnoreCase)) return item;
            }
            throw new ArgumentException("no menu item " + title);
        }

        /// <summary>Taps a preference (no value) or sets its value as its own dialog would.</summary>
        public static void Pref(string key, string value)
        {
            Invoke(() =>
            {
                var top = TopActivity;
                var pref = (top as PreferenceActivity)?.FindPreference(key)
                    ?? top.FragmentManager.Added.OfType<PreferenceFragment>().Select(f => f.FindPreference(key)).FirstOrDefault(p => p != null);
                if (pref == null) throw new ArgumentException("no preference " + key);
                if (value == null) pref.PerformClick(); else pref.SetValueFromUser(value);
            });
        }

        /// <summary>Presses a dialog button (or a button on screen) by its text.</summary>
        public static void Button(string text)
        {
            Invoke(() =>
            {
                foreach (var d in Dialogs.Reverse())
                    if (d is AlertDialog ad && ad.ButtonWithText(text) is int which) { ad.PressButton(which); return; }
                foreach (var root in Roots())
                {
                    var b = FindByText(root, text);
                    if (b != null) { b.PerformClick(); return; }
                }
                throw new ArgumentException("no button " + text);
            });
        }

        static View FindByText(View view, string text)
        {
            if (view == null || view.Visibility != ViewStates.Visible) return null;
            if (view is Button b && b.Enabled && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase)) return b;
            if (view is ViewGroup g)
                for (var i = 0; i < g.ChildCount; i++)
                {
                    var found = FindByText(g.GetChildAt(i), text);
                    if (found != null) return found;
                }
            return null;
        }

        /// <summary>The Back key: the top dialog or popup first, else the activity.</summary>
        public static void Back()
        {
            Invoke(() =>
            {
                var down = new KeyEvent(KeyEventActions.Down, Keycode.Back);
                var up = new KeyEvent(KeyEventActions.Up, Keycode.Back);
                var dialog = TopDialog;
                if (dialog != null)
                {
                    dialog.DispatchKeyEvent(down);
                    dialog.DispatchKeyEvent(up);
                    return;
                }
                if (PopupMenu.Showing != null) { PopupMenu.Showing.Dismiss(); return; }
                var top = TopActivity;
                if (top == null) return;
                top.OnKeyDown(Keycode.Back, down);
                top.OnKeyUp(Keycode.Back, up);
            });
        }
    }
}
