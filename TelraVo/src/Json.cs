/*
 * Builds JSON text by reflection: an object becomes its public properties as name-value pairs,
 * recursing through ToJsonValue into nested objects and sequences. Nulls print as null, booleans
 * as lowercase literals and numbers by ToString. Strings, chars and plain objects print as escaped
 * quoted text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelraVo
{
    public class Json
    {
        /// <summary>
        /// A type with no public properties is wrapped whole, so ToJsonObject(5) gives
        /// {"object":"5"}.
        /// </summary>
        public static string ToJsonObject<T>(T @object)
        {
            if (!typeof(T).GetProperties().Any())
            {
                return "{\"object\":\"" + @object + "\"}";
            }

            return ToJsonObjectCore(@object);
        }

        /// <summary>
        /// A type with no properties yields its ToString in quotes; otherwise the pairs are joined
        /// with commas in the order GetProperties returns them.
        /// </summary>
        private static string ToJsonObjectCore<T>(T @object)
        {
            // A nested value comes in as object: a class takes the properties of its own type.
            var properties = (typeof(T) == typeof(object) && @object.GetType().IsClass ? @object.GetType() : typeof(T)).GetProperties();
            if (!properties.Any())
            {
                return $"\"{@object}\"";
            }

            var stringBuilder = new StringBuilder();
            for (var i = 0; i < properties.Length; i++)
            {
                var propertyInfo = properties[i];
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(',');
                }

                stringBuilder.AppendFormat("\"{0}\":{1}", propertyInfo.Name, ToJsonValue(propertyInfo.GetValue(@object, null)));
            }

            return "{" + stringBuilder + "}";
        }

        private static string ToJsonValue(object value)
        {
            if (value == null)
            {
                return "null";
            }

            if ((value is not string) && (value is not char) && value.GetType() != typeof(object))
            {
                if (value is bool)
                {
                    return value.ToString().ToLower();
                }

                // Strings, chars and plain objects were already excluded above, so IsBuiltinType
                // is true here only for the numeric types.
                return IsBuiltinType(value) ? value.ToString() : NonBuiltinTypeToJsonValue(value);
            }
            else
            {
                return "\"" + Escape(value.ToString()) + "\"";
            }
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters for a JSON string; BookFramework's Json uses it too.
        /// </summary>
        internal static string Escape(string text)
        {
            var stringBuilder = new StringBuilder();
            foreach (var c in text)
            {
                if (c == '"' || c == '\\')
                {
                    stringBuilder.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    stringBuilder.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Throws on null; ToJsonValue screens out null before calling it.
        /// </summary>
        private static bool IsBuiltinType(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return (value is string) || (value is bool) || (value is byte) || (value is sbyte) || (value is char) ||
                   (value is decimal) || (value is double) || (value is float) || (value is int) || (value is uint) ||
                   (value is long) || value is ulong || value is short || value is ushort || value.GetType() == typeof(object);
        }

        /// <summary>
        /// ICollection values list every element, while other sequences list only their first 10;
        /// each element goes back through ToJsonValue, so nested lists and objects recurse.
        /// </summary>
        private static string NonBuiltinTypeToJsonValue(object value)
        {
            IEnumerable<object> enumerable = null;
            if (value is ICollection collection)
            {
                enumerable = collection.Cast<object>();
            }
            else if (value is IEnumerable sequence)
            {
                enumerable = sequence.Cast<object>().Take(10);
            }

            // Other classes come out as objects of their own properties; other values as their quoted
            // ToString text.
            return enumerable == null ? ToJsonObjectCore(value) :
                $"[{string.Join(",", enumerable.Select(ToJsonValue))}]";
        }
    }
}
