// Stand-in for Android.Views.LayoutInflater: builds a view tree from the app's Resources/layout/<name>.xml.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Text;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
	public partial class LayoutInflater : Java.Lang.Object
	{
		static readonly XNamespace AndroidNs = XmlAttributeSet.AndroidNs;
		static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type> ();

		protected LayoutInflater (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		/// <summary>
		/// Each call builds a new inflater, whereas the real From asks the context for its layout
		/// inflater system service.
		/// </summary>
		public static LayoutInflater From (Context context)
		{
			return new LayoutInflater (context);
		}

		public LayoutInflater CloneInContext (Context newContext)
		{
			return new LayoutInflater (newContext);
		}

		public View Inflate (int resource, ViewGroup root)
		{
			return Inflate (resource, root, root != null);
		}

		public View Inflate (int resource, ViewGroup root, bool attachToRoot)
		{
			View view = FrameworkLayout (resource);
			if (view == null) {
				string path = ResourceTable.PathOf (resource);
				XElement element;
				try {
					element = XDocument.Load (path).Root;
				} catch (Exception e) when (!(e is Resources.NotFoundException)) {
					throw new InflateException ("Binary XML file: cannot read " + path + ": " + e.Message, e);
				}
				if (element.Name.LocalName == "merge") {
					if (root == null || !attachToRoot)
						throw new InflateException ("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
					AddChildren (element, root);
					return root;
				}
				view = CreateView (element);
			}
			// When root is given but attachToRoot is false, root is ignored here; the real
			// inflater still uses it to build layout params for the returned view.
			if (root != null && attachToRoot) {
				root.AddView (view);
				return root;
			}
			return view;
		}

		/// <summary>android.R.layout rows: a single TextView with id text1.</summary>
		View FrameworkLayout (int resource)
		{
			switch (resource) {
			case global::Android.Resource.Layout.SimpleListItem1:
			case global::Android.Resource.Layout.SimpleSpinnerItem:
			case global::Android.Resource.Layout.SimpleSpinnerDropDownItem:
			case global::Android.Resource.Layout.SimpleDropDownItem1Line:
			case global::Android.Resource.Layout.SelectDialogItem:
				return new TextView (Context) { Id = global::Android.Resource.Id.Text1 };
			}
			return null;
		}

		View CreateView (XElement element)
		{
			string tag = element.Name.LocalName;
			if (tag == "include") {
				int layout = Reference ((string)element.Attribute ("layout"));
				var included = Inflate (layout, null, false);
				ApplyAttributes (included, element);
				return included;
			}
			if (tag == "view")
				tag = (string)element.Attribute ("class") ?? "View";
			var attrs = Attributes (element);
			View view = Construct (tag, attrs);
			ApplyAttributes (view, element);
			if (view is ViewGroup group)
				AddChildren (element, group);
			return view;
		}

		void AddChildren (XElement element, ViewGroup group)
		{
			foreach (var child in element.Elements ()) {
				string tag = child.Name.LocalName;
				// These children are skipped, so nothing happens; the real inflater gives the
				// parent focus for <requestFocus> and sets a keyed tag on it for <tag>.
				if (tag == "requestFocus" || tag == "tag")
					continue;
				group.AddView (CreateView (child));
			}
		}

		static int Reference (string value)
		{
			if (string.IsNullOrEmpty (value) || !value.StartsWith ("@"))
				return 0;
			var (prefix, type, name) = ResourceTable.Split (value);
			return type == null ? 0 : ResourceTable.IdOf (prefix + type, name);
		}

		static XmlAttributeSet Attributes (XElement element)
		{
			var set = new XmlAttributeSet { ResolveReference = Reference };
			foreach (var a in element.Attributes ())
				if (!a.IsNamespaceDeclaration)
					set.Add (a.Name.NamespaceName, a.Name.LocalName, a.Value);
			return set;
		}

		View Construct (string tag, IAttributeSet attrs)
		{
			var type = FindType (tag);
			if (type == null)
				throw new InflateException ("Binary XML file: Error inflating class " + tag);
			var ctor = type.GetConstructor (new[] { typeof (Context), typeof (IAttributeSet) });
			try {
				if (ctor != null)
					return (View)ctor.Invoke (new object[] { Context, attrs });
				// Falls back to a (Context) constructor; the real inflater needs the (Context,
				// IAttributeSet) constructor and throws an InflateException without it.
				ctor = type.GetConstructor (new[] { typeof (Context) });
				if (ctor != null)
					return (View)ctor.Invoke (new object[] { Context });
			} catch (TargetInvocationException e) {
				throw new InflateException ("Binary XML file: Error inflating class " + tag + ": " + e.InnerException.Message, e.InnerException);
			}
			throw new InflateException ("Binary XML file: Error inflating class " + tag + ": no (Context, IAttributeSet) constructor");
		}

		static Type FindType (string tag)
		{
			return types.GetOrAdd (tag, t => {
				var mine = typeof (View).Assembly;
				if (!t.Contains (".")) {
					foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }) {
						var found = mine.GetType (ns + t);
						if (found != null)
							return found;
					}
					return null;
				}
				foreach (var asm in Candidates (t)) {
					Type found;
					try {
						found = asm.GetType (t, false, true);
					} catch (Exception) {
						continue;
					}
					if (found != null && typeof (View).IsAssignableFrom (found))
						return found;
				}
				return null;
			});
		}

		/// <summary>Loaded assemblies, then the app's references and an assembly named like the class's namespace (loaded on demand).</summary>
		static System.Collections.Generic.IEnumerable<Assembly> Candidates (string typeName)
		{
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies ())
				yield return a;
			var names = new System.Collections.Generic.List<AssemblyName> ();
			if (ResourceTable.App != null)
				names.AddRange (ResourceTable.App.GetReferencedAssemblies ());
			for (int dot = typeName.LastIndexOf ('.'); dot > 0; dot = typeName.LastIndexOf ('.', dot - 1))
				names.Add (new AssemblyName (typeName.Substring (0, dot)));
			foreach (var n in names) {
				Assembly a = null;
				try {
					a = Assembly.Load (n);
				} catch (Exception) {
				}
				if (a != null)
					yield return a;
			}
		}

		static void ApplyAttributes (View view, XElement element)
		{
			foreach (var a in element.Attributes ()) {
				if (a.Name.Namespace != AndroidNs)
					continue;
				string v = a.Value;
				switch (a.Name.LocalName) {
				case "id":
					view.Id = ResourceTable.ViewId (v);
					break;
				case "visibility":
					view.Visibility = v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
					break;
				case "enabled":
					view.Enabled = v != "false";
					break;
				case "tag":
					view.Tag = ResourceTable.Resolve (v);
					break;
				case "layout_gravity":
					foreach (var g in v.Split ('|'))
						if (Enum.TryParse (g.Replace ("_", ""), true, out GravityFlags flag))
							view.LayoutGravity |= flag;
					break;
				case "background":
				case "src":
					view.ResourceId = Reference (v);
					break;
				}
			}
			string text = Value (element, "text");
			if (text != null && view is TextView tv)
				tv.Text = ResourceTable.Resolve (text);
			string hint = Value (element, "hint");
			if (hint != null && view is TextView hv)
				hv.Hint = ResourceTable.Resolve (hint);
			string input = Value (element, "inputType");
			if (input != null && view is TextView iv)
				iv.InputType = input.Contains ("Password") ? InputTypes.ClassText | InputTypes.TextVariationPassword : input.StartsWith ("number") ? InputTypes.ClassNumber : InputTypes.ClassText;
			string check = Value (element, "checked");
			if (check != null && view is ICheckable c)
				c.Checked = check == "true";
			if (check != null && view is CheckedTextView ctv)
				ctv.Checked = check == "true";
			int n;
			if (view is ProgressBar pb) {
				string style = (string)element.Attribute ("style");
				if (style != null && style.IndexOf ("Horizontal", StringComparison.OrdinalIgnoreCase) >= 0)
					pb.Indeterminate = false;
				if (Value (element, "indeterminate") != null)
					pb.Indeterminate = Value (element, "indeterminate") == "true";
				if (int.TryParse (Value (element, "max"), out n))
					pb.Max = n;
				if (int.TryParse (Value (element, "progress"), out n))
					pb.Progress = n;
			}
			if (view is RadioGroup rg && Value (element, "checkedButton") != null)
				rg.PendingCheck = ResourceTable.ViewId (Value (element, "checkedButton"));
			string orientation = Value (element, "orientation");
			if (view is LinearLayout ll)
				ll.Orientation = orientation == "horizontal" || orientation == null && !(view is RadioGroup) ? Orientation.Horizontal : Orientation.Vertical;
		}

		static string Value (XElement element, string name)
		{
			return (string)element.Attribute (AndroidNs + name);
		}
	}

	public partial class InflateException : Exception
	{
		public InflateException (string message) : base (message)
		{
		}

		public InflateException (string message, Exception inner) : base (message, inner)
		{
		}
	}
}
