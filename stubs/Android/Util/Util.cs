// Stand-in for Android.Util of Mono.Android: Log and IAttributeSet (the XML attributes of an inflated element).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Android.Util
{
    public static partial class Log
    {
        /// <summary>
        /// Writes to standard error and always returns 0; the real Android Log methods write to
        /// logcat and return the number of bytes written.
        /// </summary>
        static int Write(string level, string tag, string msg)
        {
            Console.Error.WriteLine("{0}/{1}: {2}", level, tag, msg);
            return 0;
        }

        public static int Debug(string tag, string msg) { return Write("D", tag, msg); }
        public static int Error(string tag, string msg) { return Write("E", tag, msg); }
    }

    /// <summary>Attributes of one XML element, looked up by namespace URI and local name.</summary>
    public partial interface IAttributeSet
    {
        string GetAttributeValue(string namespaceUri, string name);
        int GetAttributeIntValue(string namespaceUri, string name, int defaultValue);
        bool GetAttributeBooleanValue(string namespaceUri, string name, bool defaultValue);
        int GetAttributeResourceValue(string namespaceUri, string name, int defaultValue);
    }

    /// <summary>Plain IAttributeSet over (namespace, name, value) triples; a null namespace matches any.</summary>
    public partial class XmlAttributeSet : IAttributeSet
    {
        public const string AndroidNs = "http://schemas.android.com/apk/res/android";

        readonly List<Tuple<string, string, string>> attributes = new List<Tuple<string, string, string>>();

        /// <summary>Turns "@type/name" references into resource ids (set by whoever inflates).</summary>
        public Func<string, int> ResolveReference { get; set; }

        public void Add(string namespaceUri, string name, string value)
        {
            attributes.Add(Tuple.Create(namespaceUri ?? "", name, value));
        }

        public string GetAttributeValue(string namespaceUri, string name)
        {
            foreach (var a in attributes)
                if (a.Item2 == name && (namespaceUri == null || a.Item1 == namespaceUri))
                    return a.Item3;
            return null;
        }

        public int GetAttributeIntValue(string namespaceUri, string name, int defaultValue)
        {
            var v = GetAttributeValue(namespaceUri, name);
            if (v == null) return defaultValue;
            if (v.StartsWith("@")) return GetAttributeResourceValue(namespaceUri, name, defaultValue);
            int i;
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out i)) return i;
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        public bool GetAttributeBooleanValue(string namespaceUri, string name, bool defaultValue)
        {
            bool b;
            return bool.TryParse(GetAttributeValue(namespaceUri, name), out b) ? b : defaultValue;
        }

        public int GetAttributeResourceValue(string namespaceUri, string name, int defaultValue)
        {
            var v = GetAttributeValue(namespaceUri, name);
            if (v == null || !v.StartsWith("@") || ResolveReference == null) return defaultValue;
            var id = ResolveReference(v);
            return id != 0 ? id : defaultValue;
        }
    }
}
