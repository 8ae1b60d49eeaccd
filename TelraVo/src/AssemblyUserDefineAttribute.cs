using System;
using System.Linq;
using System.Reflection;

namespace TelraVo
{
    /// <summary>
    /// Multiple instances are allowed so one assembly can carry several name/value pairs, looked up
    /// by name through GetValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AssemblyUserDefineAttribute : Attribute
    {
        private string _Name;

        private string _Value;

        public AssemblyUserDefineAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        internal string Name
        {
            get => _Name;
            set => _Name = value;
        }

        internal string Value
        {
            get => _Value;
            set => _Value = value;
        }

        /// <summary>
        /// A null assembly means the reader assembly is searched. The first attribute whose name
        /// matches exactly (case-sensitive) wins. Null is returned when none matches.
        /// </summary>
        internal static string GetValue(string name, Assembly assembly)
        {
            var assembly2 = assembly == null ? ReaderAssembly.GetReaderAssembly() : assembly;
            using (var enumerator =
                   (from AssemblyUserDefineAttribute x in assembly2.GetCustomAttributes(typeof(AssemblyUserDefineAttribute), false)
                    select x).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var item = (AssemblyUserDefineAttribute)enumerator.Current;
                    if (item.Name == name)
                    {
                        return item.Value;
                    }
                }
            }

            return null;
        }

        internal static string GetValue(string name)
        {
            return GetValue(name, null);
        }
    }
}
