/*
 * Turns arbitrary object graphs into JSON-like text by reflection, and offers string escaping and
 * unescaping. Serialize picks a starting routine, and SerializeSomething dispatches on the runtime
 * type: strings, numbers and a few reflection types become scalars, dictionaries become objects
 * keyed by entry, other enumerables become arrays, and anything else is walked through its public
 * properties and fields. Each nested step passes recursionLevel minus one, and a container reached
 * with no levels left is replaced by the MaxRecursionLevelReached string. JsonDebug only switches
 * indentation and line breaks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace Xamarin.InsightsCore
{
    static class TinyJson
    {
        /// <summary>
        /// Written as a quoted string in place of any object, dictionary or enumerable reached once
        /// the depth budget is used up.
        /// </summary>
        internal const string MaxRecursionLevelReached = "X-Xamarin-MaxRecursionLevelReached";

        //recursionLevel: 0 means unlimited, 1 is max level
        public static string Serialize(object obj, uint maxRecursion = 0, JsonDebug debug = JsonDebug.Disabled)
        {
            // Zero maps to uint.MaxValue, which acts as no limit. With maxRecursion 1 the root
            // container is written, but any nested object, dictionary or collection becomes the
            // MaxRecursionLevelReached marker, while scalars inside the root still serialize
            // normally.
            uint recursionLevel = maxRecursion == 0 ? uint.MaxValue : maxRecursion;
            // A null root gives an empty string rather than "null". IDictionary is tested before
            // IEnumerable because every dictionary is also enumerable; a root string is an
            // IEnumerable too, so it comes out as an array of one-character strings.
            if (obj == null) //do not cast!
                return "";            
            else if (obj is IDictionary)
                return SerializeDictionary(obj as IDictionary, recursionLevel, 0, debug);
            else if (obj is IEnumerable)
                return SerializeEnumerable(obj as IEnumerable, recursionLevel, 0, debug);
            else
                return SerializeSomething(obj, recursionLevel, 0, debug);
        }

        /// <summary>
        /// With debugging disabled the text passes through untouched; otherwise the result is
        /// preStyle, four spaces per indent level, the text, then postStyle, so indent 2 adds eight
        /// spaces.
        /// </summary>
        static string Stylize(string str, int indent, JsonDebug debug, string preStyle = "", string postStyle = "")
        {
            if (debug == JsonDebug.Disabled)
                return str;
            return preStyle + new String(' ', indent*4) + str + postStyle;
        }

        /// <summary>
        /// Lowercases only the first character: "GetType" becomes "getType" and "URL" becomes
        /// "uRL". The key is not escaped here, and an empty key would throw on key[0].
        /// </summary>
        static string BuildKeyValue(string key, string value)
        {
            if (char.IsUpper(key[0]))
                key = char.ToLower(key[0]) + key.Substring(1);
            return "\"" + key + "\": " + value;
        }

        /// <summary>
        /// Returns the JSON text for one value. Dates use the invariant culture's general format
        /// rather than ISO 8601, byte arrays become one Base64 string, enums are written by name
        /// inside quotes, and short, byte and decimal go through Convert.ToString with the
        /// invariant culture so a decimal keeps '.' as separator.
        /// </summary>
        static string SerializeSomething(object value, uint recursionLevel = uint.MaxValue, int indent = 0, JsonDebug debug = JsonDebug.Disabled)
        {
            string str;
            // Order matters: string and byte[] must be tested before IEnumerable or they would be
            // written as arrays, and the reflection types must precede the object fallback. Types
            // not listed, such as sbyte, ushort or other structs, end up in SerializeObject.
            if (value == null) 
               str = "null"; 
            else if (value is string) 
                str = SerializeString(value as string);
            else if (value is System.Type)
                str = "\"" + (value as System.Type).Name + "\"";
            else if (value is System.Reflection.Assembly)
                str = "\"" + (value as System.Reflection.Assembly).FullName + "\""; 
            else if (value is System.Reflection.Module)
                str = "\"" + (value as System.Reflection.Module).Name + "\""; 
            else if (value is System.Reflection.MethodBase)
                str = "\"" + (value as System.Reflection.MethodBase).Name + "\""; 
            else if (value is DateTime)
                str = "\"" + ((DateTime)value).ToString(CultureInfo.InvariantCulture) + "\"";
            else if (value is byte[])
                str = "\"" + Convert.ToBase64String(value as byte[]) + "\"";
            else if (value is Enum)
                str = "\"" + SerializeEnum(value as Enum) + "\"";
            else if (value is char) 
                str = SerializeString((char)value);
            else if (value is bool) 
                str = SerializeBool((bool)value);
            else if (value is int) 
                str = SerializeNumber((int)value);
            else if (value is uint) 
                str = SerializeNumber((uint)value);
            else if (value is long) 
                str = SerializeNumber((long)value);
            else if (value is ulong) 
                str = SerializeNumber((ulong)value);
            else if (value is float)
                str = SerializeNumber((float)value);
            else if (value is double)
                str = SerializeNumber((double)value);
            else if (value is short || value is byte || value is decimal)
                str = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (value is IDictionary)
                str = SerializeDictionary(value as IDictionary, recursionLevel, indent, debug);
            else if (value is IEnumerable)
                str = SerializeEnumerable(value as IEnumerable, recursionLevel, indent, debug);
            else
                str = SerializeObject(value, recursionLevel, indent, debug);

            return str;
        }

        /// <summary>
        /// Keeps public instance properties that can be read, carry no JsonIgnore attribute and do
        /// not start with an underscore. The Where chain is lazy, so attributes are inspected only
        /// when the caller enumerates it.
        /// </summary>
        static IEnumerable<PropertyInfo> GetProperties(object obj)
        {
            var type = obj.GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            //remove all unreadable properties
            var readableProperties = properties.Where(property => property.CanRead)
                                        .Where(property => !property.GetCustomAttributes(true).OfType<JsonIgnore>().Any())
                                        .Where(property => !property.Name.StartsWith("_"));

            if (Device.DisabledCollectionTypes == DataCollectionType.None)
                return readableProperties;

            // When some collection types are disabled, a property is left out if one of its
            // JsonFieldType attributes has an IgnoredType in the disabled set; a property without
            // the attribute is kept.
            var disabledTypeProperties = new List<PropertyInfo>();
            foreach (var prop in readableProperties)
            {
                var attributes = prop.GetCustomAttributes(true).OfType<JsonFieldType>();
                // Example: a member whose IgnoredType has flags A and B, while B is disabled,
                // gives a non-zero AND and is dropped; with only C disabled it is kept.
                if (attributes.All(attribute => (attribute.IgnoredType & Device.DisabledCollectionTypes) == DataCollectionType.None))
                    disabledTypeProperties.Add(prop);
            }
            return disabledTypeProperties;
        }

        /// <summary>
        /// Applies the same JsonIgnore, underscore and disabled-collection filters as
        /// GetProperties, to public instance fields.
        /// </summary>
        static IEnumerable<FieldInfo> GetFields(object obj)
        {
            var type = obj.GetType();
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);

            var readableProperties = fields.Where(field => field.IsPublic)
                                        .Where(field => !field.GetCustomAttributes(true).OfType<JsonIgnore>().Any())
                                        .Where(field => !field.Name.StartsWith("_"));

            if (Device.DisabledCollectionTypes == DataCollectionType.None)
                return readableProperties;

            var disabledTypeProperties = new List<FieldInfo>();
            foreach (var prop in readableProperties)
            {
                var attributes = prop.GetCustomAttributes(true).OfType<JsonFieldType>();
                if (attributes.All(attribute => (attribute.IgnoredType & Device.DisabledCollectionTypes) == DataCollectionType.None))
                    disabledTypeProperties.Add(prop);
            }
            return disabledTypeProperties;
        }
        
        /// <summary>
        /// Writes the readable properties, then the public fields, then a trailing getType entry
        /// holding the runtime type's full name. Members are separated by ",\n" when debugging is
        /// disabled and by "," otherwise; in debug mode each member sits one indent level deeper
        /// than the braces.
        /// </summary>
        static string SerializeObject(object obj, uint recursionLevel = uint.MaxValue,  int indent = 0, JsonDebug debug = JsonDebug.Disabled)
        {           
            if (obj == null)
                return "null";

            // Past this check recursionLevel is at least 1, so recursionLevel - 1 below cannot
            // wrap around.
            if (recursionLevel < 1)
                return SerializeString(MaxRecursionLevelReached);

            string str = Stylize("{", 0, debug, "", "\n");
            bool first = true;

            // Each member is wrapped in its own try so a throwing getter only drops that member;
            // the separator is appended only after the value is computed.
            foreach (var prop in GetProperties(obj))
            {
                try
                {
                    var propName = prop.Name; //cannot be null
                    // GetValue with null index arguments throws for an indexer property, so
                    // indexers never appear in the output.
                    var propValue = prop.GetValue(obj, null);
                    var serialized = SerializeSomething(propValue, (recursionLevel - 1), indent + 1, debug); //nested
                    var keyValue = BuildKeyValue(propName, serialized);

                    if (!first)
                        str += debug == JsonDebug.Disabled ? ",\n" : ",";
                    str += Stylize(keyValue, indent + 1, debug);
                    first = false;
                }
                catch
                {
                } //error silently
            }
            foreach (var field in GetFields(obj).Where(field => !field.GetCustomAttributes(true).OfType<JsonIgnore>().Any()))
            {
                try
                {
                    var fieldName = field.Name;
                    var fieldValue = field.GetValue(obj);
                    var serialized = SerializeSomething(fieldValue, (recursionLevel - 1), indent + 1, debug); //nested
                    var keyValue = BuildKeyValue(fieldName, serialized);

                    // The separator is added only after the field serialized successfully, as in
                    // the property loop.
                    if (!first) 
                        str += debug == JsonDebug.Disabled ? ",\n" : ",";
                    str += Stylize(keyValue, indent + 1, debug);
                    first = false;
                }
                catch
                {
                } //error silently
            }

            // getType is always the last entry, so a separator is needed exactly when at least one
            // member came before it; an object with no members contains only the type entry.
            if (!first)
                str += debug == JsonDebug.Disabled ? ",\n" : ",";

            // The type name is serialized with no depth limit and no styling, so it is always a
            // plain escaped string.
            string value = SerializeSomething(obj.GetType().FullName, uint.MaxValue, 0, JsonDebug.Disabled);
            str += Stylize(BuildKeyValue("GetType", value), indent + 1, debug);

            // In debug mode the closing brace starts on a new line at the object's own indent.
            str += Stylize("}", indent, debug, "\n");
            return str;
        }

        /// <summary>
        /// Prefixes the quote, the backslash and the \n, \r, \b, \f and \t controls with a
        /// backslash; every other character, other control characters and non-ASCII text included,
        /// is copied as is. Example: a"b becomes a\"b.
        /// </summary>
        public static string Escape(string str)
        {
            int index = 0;
            StringBuilder sb = new StringBuilder(str.Length);
            
            while (index < str.Length)
            {
                char chr = str[index++];
                switch (chr)
                {
                    case '\n':
                        sb.Append(@"\n");
                        break;
                    case '\r':
                        sb.Append(@"\r");
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\b':
                        sb.Append(@"\b");
                        break;
                    case '\f':
                        sb.Append(@"\f");
                        break;
                    case '\t':
                        sb.Append(@"\t");
                        break;
                    case '\\':
                        sb.Append(@"\\");
                        break;
                    default:
                        sb.Append(chr);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses Escape by looking at each character together with the next. A backslash
        /// consumes two characters, so backslash followed by n becomes a newline. A backslash
        /// followed by a character not in the switch produces nothing and both are dropped, while a
        /// backslash in the last position is kept literally.
        /// </summary>
        public static string Unescape(string str)
        {
            int index = 0;
            StringBuilder sb = new StringBuilder(str.Length);
            
            while (index < str.Length)
            {
                // The final character has no partner, so it is appended directly and the loop
                // ends.
                if (index == str.Length - 1)
                {
                    sb.Append(str[index]);
                    break;
                }
                char chr = str[index];
                char nextChr = str[index + 1];
                index++;
                if (chr != '\\')
                {
                    sb.Append(chr);
                    continue;
                }

                switch (nextChr)
                {
                    case '\\':
                        sb.Append("\\");
                        break;
                    case '"':
                        sb.Append("\"");
                        break;
                    case 'b':
                        sb.Append("\b");
                        break;
                    case 'n':
                        sb.Append("\n");
                        break;
                    case 'r':
                        sb.Append("\r");
                        break;
                    case 'f':
                        sb.Append("\f");
                        break;
                    case 't':
                        sb.Append("\t");;
                        break;
                }
                // This second increment skips the escape letter, so each escape pair advances
                // index by two.
                index++;
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// A single char is escaped like a one-character string, so a quote char gives "\"".
        /// </summary>
        static string SerializeString(char str)
        {
            return "\"" + Escape(str.ToString()) + "\"";
        }

        static string SerializeString(string str)
        {
            return "\"" + Escape(str) + "\"";
        }

        /// <summary>
        /// float and double use "G" with the invariant culture, so the decimal separator is always
        /// '.', and very large or small magnitudes come out in exponent form such as 1E+20.
        /// </summary>
        static string SerializeNumber(float number)
        {
            return number.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        static string SerializeNumber(double number)
        {
            return number.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// int and uint pass through double, and every value in their range has at most ten digits,
        /// so the text equals the integer: 42 gives 42.
        /// </summary>
        static string SerializeNumber(int number)
        {
            return ((double)number).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        static string SerializeNumber(uint number)
        {
            return ((double)number).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// long and ulong are printed directly, keeping every digit; through double,
        /// 9007199254740993 would not survive exactly.
        /// </summary>
        static string SerializeNumber(long number)
        {
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        static string SerializeNumber(ulong number)
        {
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        static string SerializeBool(bool value)
        {
            return value ? "true" : "false";
        }

        static string SerializeEnum(Enum value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Writes the items as an array. The cap is checked before each item and count rises after
        /// it, so items 0 through 1024 are written and the loop stops on reaching the 1026th: at
        /// most 1025 items.
        /// </summary>
        static string SerializeEnumerable(IEnumerable enumerator, uint recursionLevel = uint.MaxValue, int indent = 0, JsonDebug debug = JsonDebug.Disabled)
        {
            if (recursionLevel < 1)
                return SerializeString(MaxRecursionLevelReached);

            var str = Stylize("[", 0, debug, "", "\n");
            bool first = true;
            int count = 0;
            foreach (var value in enumerator)
            {
                if (count > 1024) //cap the number of serialized items in a collection
                    break; //will terminate the loop
                if (!first)
                    str += (debug == JsonDebug.Disabled) ? ",\n" : ",";                

                var serialized = SerializeSomething(value, (recursionLevel - 1), indent + 1, debug);
                str += Stylize(serialized, indent + 1, debug);
                first = false;
                count++;
            }

            str += Stylize("]", indent, debug, "\n");
            return str;
        }

        /// <summary>
        /// Writes a non-generic dictionary as an object, naming each entry by its key's ToString.
        /// Entries with an empty name are skipped without a separator, since the comma is written
        /// only inside the branch. Unlike SerializeObject there is no try here, so a value that
        /// fails to serialize throws to the caller.
        /// </summary>
        static string SerializeDictionary(IDictionary dictionary, uint recursionLevel = uint.MaxValue, int indent = 0, JsonDebug debug = JsonDebug.Disabled)
        {
            if (recursionLevel < 1)
                return SerializeString(MaxRecursionLevelReached);

            var str = Stylize("{", 0, debug, "", "\n");
            bool first = true;

            foreach (DictionaryEntry entry in dictionary)
            {
                var propName = entry.Key.ToString();

                if (!String.IsNullOrEmpty(propName))
                {
                    if (!first)
                        str += (debug == JsonDebug.Disabled) ? ",\n" : ",";

                    var serialized = SerializeSomething(entry.Value, (recursionLevel - 1), indent + 1, debug);
                    // The key is escaped first, and BuildKeyValue then lowercases its first
                    // character: a key "Name" is written as "name".
                    str += Stylize(BuildKeyValue(Escape(propName), serialized), indent + 1, debug);
                    first = false;
                }
            }
            str += Stylize("}", indent, debug, "\n");
            return str;
        }
    }
}
