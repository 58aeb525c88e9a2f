// Stand-in for the Java bridge of Mono.Android: Java.Lang, Java.Util, Java.Net, Java.Interop and Org.Json.
using System;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>Base of every framework object; the handle is a plain counter, Dispose only releases the peer.</summary>
    public partial class Object : IJavaObject, IDisposable
    {
        static long nextHandle;

        public Object()
        {
            // Handles come from a process-wide counter, not from JNI references as in
            // Mono.Android.
            Handle = new IntPtr(Interlocked.Increment(ref nextHandle));
        }

        /// <summary>
        /// The ownership argument is ignored here, whereas Mono.Android uses it to decide how the
        /// Java reference is held.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            Handle = handle != IntPtr.Zero ? handle : new IntPtr(Interlocked.Increment(ref nextHandle));
        }

        public IntPtr Handle { get; private set; }

        public Class Class { get { return new Class(GetType()); } }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Empty here, so disposing releases nothing and Handle keeps its value, unlike
        /// Mono.Android, which frees the Java reference and clears the handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(int value) { return new Integer(value); }
        public static implicit operator Object(bool value) { return new Boolean(value); }
        public static implicit operator Object(string value) { return value == null ? null : new String(value); }

        public static explicit operator int(Object value) { return ((Integer)value).IntValue(); }
        public static explicit operator bool(Object value) { return ((Boolean)value).BooleanValue(); }
    }

    /// <summary>Java class of an object: Name is the full .NET name, SimpleName the short one.</summary>
    public partial class Class : Object
    {
        readonly Type type;

        public Class(Type type) { this.type = type; }

        public string Name { get { return type.FullName; } }
        public string SimpleName { get { return type.Name; } }

        public override string ToString() { return "class " + Name; }
    }

    /// <summary>Boxed value of a Java primitive.</summary>
    public abstract partial class Number : Object
    {
        protected readonly object value;

        protected Number(object value) { this.value = value; }

        public int IntValue() { return Convert.ToInt32(value); }

        public override string ToString() { return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        public override bool Equals(object obj) { return obj is Number n && Equals(n.value, value); }
        public override int GetHashCode() { return value.GetHashCode(); }
    }

    public partial class Integer : Number { public Integer(int value) : base(value) { } }

    public partial class Boolean : Object
    {
        readonly bool value;

        public Boolean(bool value) { this.value = value; }

        public bool BooleanValue() { return value; }

        public override string ToString() { return value ? "true" : "false"; }
        public override bool Equals(object obj) { return obj is Boolean b && b.value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
    }

    public partial interface ICharSequence { }

    public partial class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value) { this.value = value; }

        public override string ToString() { return value; }
        public override bool Equals(object obj) { return obj is String s && s.value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
    }

    public partial class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }

        public static Throwable FromException(System.Exception e)
        {
            // Other exceptions become a plain Throwable with the original as inner exception,
            // where Mono.Android wraps them in a proxy throwable instead.
            return e as Throwable ?? new Throwable(e.Message, e);
        }
    }

    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    /// <summary>Java thread: only the default uncaught-exception handler is used; the host calls it for crashes on its UI thread.</summary>
    public partial class Thread : Object
    {
        public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }

        public partial interface IUncaughtExceptionHandler : IJavaObject
        {
            void UncaughtException(Thread thread, Throwable ex);
        }
    }
}

namespace Java.Util
{
    public partial class ConcurrentModificationException : Java.Lang.Exception
    {
    }
}

namespace Java.Net
{
    public partial class UnknownHostException : Java.Lang.Exception
    {
    }
}

namespace Java.Interop
{
    public static partial class JavaObjectExtensions
    {
    }
}

namespace Org.Json
{
    public partial class JSONException : Java.Lang.Exception
    {
    }
}
