// Stand-in for Newict.Xamarin.Android.v17.JavaObject: wraps .NET objects as Java objects and unwraps them.
namespace Newict.Xamarin.Android.v17.JavaObject
{
    /// <summary>Uses the framework stand-in's own wrapper (Android.Runtime.JavaObject), as adapters over .NET lists do.</summary>
    public static class ObjectExtensions
    {
        /// <summary>The object itself when it is already a Java object, otherwise wrapped.</summary>
        public static Java.Lang.Object ToJavaObject(this object value)
        {
            return global::Android.Runtime.JavaObject.Wrap(value);
        }

        /// <summary>The wrapped .NET object; a cast that throws when it is not a T.</summary>
        public static T ToNetObject<T>(this Java.Lang.Object value)
        {
            return value == null ? default(T) : (T)global::Android.Runtime.JavaObject.Unwrap(value);
        }

        /// <summary>The wrapped .NET object, or null when it is not a T.</summary>
        public static T ToNetClassObject<T>(this Java.Lang.Object value) where T : class
        {
            return global::Android.Runtime.JavaObject.Unwrap(value) as T;
        }
    }
}
