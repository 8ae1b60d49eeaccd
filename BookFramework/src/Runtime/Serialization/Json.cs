/*
 * Turns a value into JSON text by reflecting over public properties. ToJsonObject chooses between
 * wrapping a property-less value and walking properties, and ToJsonObjectCore emits one name:value
 * pair per property. ToJsonValue formats each value and hands collections and nested objects to
 * NonBuiltinTypeToJsonValue, which calls back into ToJsonValue and ToJsonObjectCore.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BookFramework.Runtime.Serialization
{
    public static class Json
    {
        public static string ToJsonObject<T>(T @object)
        {
            if (typeof(T).GetProperties().Any())
                return ToJsonObjectCore(@object);
            // A type with no public properties is wrapped under the key object using its ToString
            // text, so ToJsonObject(5) gives {"object":"5"}.
            return "{\"object\":\"" + @object + "\"}";
        }

        private static string ToJsonObjectCore<T>(T @object)
        {
            // A nested value comes in as object: a class takes the properties of its own type.
            var properties = (typeof(T) == typeof(object) && @object.GetType().IsClass ? @object.GetType() : typeof(T)).GetProperties();
            // A value whose chosen type has no properties becomes a quoted ToString; a DateTime or
            // enum arriving as object is not a class, so typeof(object) is used, it has no
            // properties, and the value comes out quoted.
            if (!properties.Any()) return String.Format("\"{0}\"", @object);
            var jsonBuilder = new StringBuilder();

            foreach (var property in properties)
            {
                if (jsonBuilder.Length > 0)
                {
                    jsonBuilder.Append(',');
                }

                jsonBuilder.AppendFormat("\"{0}\":{1}", property.Name, ToJsonValue(property.GetValue(@object, null)));
            }

            return "{" + jsonBuilder + "}";
        }

        private static string ToJsonValue(object value)
        {
            if (value == null)
            {
                return "null";
            }

            // Strings, chars and bare object instances are escaped and quoted; bool below becomes
            // true or false in lower case.
            if (value is string || value is char || value.GetType() == typeof (object))
            {
                return "\"" + TelraVo.Json.Escape(value.ToString()) + "\"";
            }

            if (value is bool)
            {
                return value.ToString().ToLower();
            }

            if (!IsBuiltinType(value))
            {
                return NonBuiltinTypeToJsonValue(value);
            }

            // Numbers are written with their ToString text.
            return value.ToString();
        }

        private static bool IsBuiltinType(object value)
        {
            if (value == null)
            {
                return false;
            }

            return value is string
                || value is bool
                || value is byte
                || value is sbyte
                || value is char
                || value is decimal
                || value is double
                || value is float
                || value is int
                || value is uint
                || value is long
                || value is ulong
                || value is short
                || value is ushort
                || value.GetType() == typeof(object);
        }

        private static string NonBuiltinTypeToJsonValue(object value)
        {
            System.Collections.Generic.IEnumerable<object> values = null;

            // A collection is written in full, but any other sequence only up to its first 10
            // items, so a 25-item iterator yields a 10-element array.
            if (value is System.Collections.ICollection)
            {
                values = ((System.Collections.IEnumerable)value).Cast<object>();
            }
            else if (value is System.Collections.IEnumerable)
            {
                values = ((System.Collections.IEnumerable)value).Cast<object>().Take(10);
            }

            if (values != null)
            {
                return String.Format(
                    "[{0}]",
                    String.Join(",", values.Select(ToJsonValue).ToArray()));
            }

            // Anything not enumerable is written as a nested object.
            return ToJsonObjectCore(value);
        }
    }
}
