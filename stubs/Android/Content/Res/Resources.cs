// Stand-in for Android.Content.Res (Resources, Configuration) and the app's resource table (ids <-> names, Resources/ folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
	/// <summary>The app's resource ids by type and name, read by reflection from its Resource class; files under its Resources/ folder.</summary>
	public static class ResourceTable
	{
		static Assembly app;
		static string root;
		static Dictionary<int, (string Type, string Name)> byId;
		static Dictionary<string, int> byName;
		static Dictionary<string, string> strings;
		static int nextId = 0x7f200000;
		static readonly object gate = new object ();

		/// <summary>The app assembly; when not set, the loaded assembly holding a Resource class with Layout and Id.</summary>
		public static Assembly App {
			get {
				if (app == null)
					app = AppDomain.CurrentDomain.GetAssemblies ().FirstOrDefault (a => a != typeof (ResourceTable).Assembly && FindResourceClass (a) != null);
				return app;
			}
			set { lock (gate) { app = value; byId = null; byName = null; strings = null; } }
		}

		/// <summary>The folder holding the app's Resources/ folder; defaults to the app assembly's folder.</summary>
		public static string Root {
			get { return root ?? (App == null ? AppContext.BaseDirectory : Path.GetDirectoryName (App.Location)); }
			set { lock (gate) { root = value; strings = null; } }
		}

		static Type FindResourceClass (Assembly a)
		{
			try {
				return a.GetTypes ().FirstOrDefault (t => t.Name == "Resource" && !t.IsNested && t.GetNestedType ("Layout") != null && t.GetNestedType ("Id") != null);
			} catch (ReflectionTypeLoadException) {
				return null;
			}
		}

		static void Load ()
		{
			lock (gate) {
				if (byId != null)
					return;
				var ids = new Dictionary<int, (string, string)> ();
				var names = new Dictionary<string, int> ();
				void Add (Type cls, string typeName)
				{
					foreach (var nested in cls.GetNestedTypes ()) {
						string type = char.ToLowerInvariant (nested.Name [0]) + nested.Name.Substring (1);
						foreach (var f in nested.GetFields (BindingFlags.Public | BindingFlags.Static)) {
							if (f.FieldType != typeof (int))
								continue;
							int v = (int)f.GetValue (null);
							string key = (typeName ?? "") + type + "/" + f.Name;
							names [key] = v;
							if (typeName != null)
								names [typeName + type + "/" + Framework (f.Name)] = v;
							if (!ids.ContainsKey (v))
								ids [v] = (type, f.Name);
						}
					}
				}
				var res = App == null ? null : FindResourceClass (App);
				if (res != null)
					Add (res, null);
				Add (typeof (global::Android.Resource), "android:");
				byName = names;
				byId = ids;
			}
		}

		/// <summary>Framework names match as written in XML ("simple_list_item_1") or in C# ("SimpleListItem1").</summary>
		static string Framework (string name)
		{
			return name.Replace ("_", "").ToLowerInvariant ();
		}

		/// <summary>Id of an app resource (type "id", "layout", "string"...; prefix "android:" for the framework), or 0.</summary>
		public static int IdOf (string type, string name)
		{
			Load ();
			int v;
			if (byName.TryGetValue (type + "/" + name, out v))
				return v;
			return type.StartsWith ("android:") && byName.TryGetValue (type + "/" + Framework (name), out v) ? v : 0;
		}

		/// <summary>"@+id/name", "@android:layout/name"...: the "android:" prefix (or ""), the type (null without a slash) and the name.</summary>
		internal static (string Prefix, string Type, string Name) Split (string reference)
		{
			string r = reference.TrimStart ('@').Replace ("+", "");
			string prefix = "";
			if (r.StartsWith ("android:")) {
				prefix = "android:";
				r = r.Substring (8);
			}
			int slash = r.IndexOf ('/');
			return slash < 0 ? (prefix, null, r) : (prefix, r.Substring (0, slash), r.Substring (slash + 1));
		}

		/// <summary>Id for "@+id/name" / "@id/name" / "@android:id/name", made up when the app declares none.</summary>
		public static int ViewId (string reference)
		{
			if (string.IsNullOrEmpty (reference))
				return 0;
			var (prefix, _, name) = Split (reference);
			int id = IdOf (prefix + "id", name);
			if (id != 0)
				return id;
			lock (gate) {
				id = nextId++;
				byName [prefix + "id/" + name] = id;
				byId [id] = ("id", name);
			}
			return id;
		}

		/// <summary>Type and name of an id ("layout", "Main"), or null.</summary>
		public static string NameOf (int id, out string type)
		{
			Load ();
			(string Type, string Name) e;
			if (byId.TryGetValue (id, out e)) {
				type = e.Type;
				return e.Name;
			}
			type = null;
			return null;
		}

		/// <summary>Entry name of an id, or null.</summary>
		public static string NameOf (int id)
		{
			string type;
			return NameOf (id, out type);
		}

		/// <summary>Path of the xml file of a layout/xml/menu resource id: Root/Resources/&lt;type&gt;/&lt;name&gt;.xml.</summary>
		public static string PathOf (int id)
		{
			string type;
			string name = NameOf (id, out type);
			if (name == null)
				throw new Resources.NotFoundException ("Resource ID #0x" + id.ToString ("x"));
			string dir = Path.Combine (Root, "Resources", type);
			string path = Path.Combine (dir, name + ".xml");
			if (!File.Exists (path) && Directory.Exists (dir))
				path = Directory.GetFiles (dir, "*.xml").FirstOrDefault (p => string.Equals (Path.GetFileNameWithoutExtension (p), name, StringComparison.OrdinalIgnoreCase)) ?? path;
			return path;
		}

		/// <summary>Value of a string resource from Resources/values*/*.xml, or null.</summary>
		public static string GetString (string name)
		{
			lock (gate) {
				if (strings == null) {
					strings = new Dictionary<string, string> ();
					string dir = Path.Combine (Root, "Resources", "values");
					if (Directory.Exists (dir))
						foreach (var file in Directory.GetFiles (dir, "*.xml"))
							try {
								foreach (var e in XDocument.Load (file).Root.Elements ())
									if (e.Attribute ("name") != null)
										strings [e.Name.LocalName + "/" + (string)e.Attribute ("name")] = Unescape (e.Value);
							} catch (Exception) {
							}
				}
				string v;
				return strings.TryGetValue ("string/" + name, out v) ? v : null;
			}
		}

		/// <summary>Value of any "type/name" entry of Resources/values (bool, integer, color...), or null.</summary>
		public static string GetValue (string type, string name)
		{
			GetString (name);
			lock (gate) {
				string v;
				return strings.TryGetValue (type + "/" + name, out v) ? v : null;
			}
		}

		static string Unescape (string s)
		{
			s = s.Trim ();
			if (s.Length >= 2 && s [0] == '"' && s [s.Length - 1] == '"')
				s = s.Substring (1, s.Length - 2);
			return s.Replace ("\\n", "\n").Replace ("\\'", "'").Replace ("\\\"", "\"");
		}

		/// <summary>A layout attribute value: "@string/x" gives the string, anything else itself.</summary>
		public static string Resolve (string value)
		{
			if (value != null && value.StartsWith ("@string/"))
				return GetString (value.Substring (8)) ?? value;
			if (value != null && value.StartsWith ("@android:string/"))
				return value.Substring (16);
			return value;
		}
	}

	public partial class Resources : Java.Lang.Object
	{
		public class NotFoundException : Exception
		{
			public NotFoundException (string message) : base (message)
			{
			}
		}

		public Resources ()
		{
		}

		public string GetString (int id)
		{
			string name = ResourceTable.NameOf (id);
			return (name == null ? null : ResourceTable.GetString (name)) ?? throw new NotFoundException ("String resource ID #0x" + id.ToString ("x"));
		}

		public string GetText (int id)
		{
			return GetString (id);
		}

		public bool GetBoolean (int id)
		{
			string v = ResourceTable.GetValue ("bool", ResourceTable.NameOf (id) ?? "");
			if (v == null)
				throw new NotFoundException ("Boolean resource ID #0x" + id.ToString ("x"));
			return bool.Parse (v);
		}

		public int GetIdentifier (string name, string defType, string defPackage)
		{
			return ResourceTable.IdOf (defType, name);
		}

		public string GetResourceEntryName (int resid)
		{
			return ResourceTable.NameOf (resid) ?? throw new NotFoundException ("Resource ID #0x" + resid.ToString ("x"));
		}
	}

	public partial class Configuration : Java.Lang.Object
	{
	}

	/// <summary>Attribute values of one element (here: a preference's android:defaultValue), read by index.</summary>
	public partial class TypedArray : Java.Lang.Object
	{
		readonly object[] values;

		public TypedArray (object[] values)
		{
			this.values = values ?? new object[0];
		}

		object At (int index)
		{
			return index >= 0 && index < values.Length ? values [index] : null;
		}

		public string GetString (int index)
		{
			return At (index)?.ToString ();
		}

		public bool GetBoolean (int index, bool defValue)
		{
			bool b;
			return bool.TryParse (GetString (index), out b) ? b : defValue;
		}

		public int GetInt (int index, int defValue)
		{
			int i;
			return int.TryParse (GetString (index), global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out i) ? i : defValue;
		}
	}
}
