/*
 * Lets an assembly carry named string values as attributes and looks them up by name. GetValue
 * scans the given assembly, or the one ReaderAssembly loads when none is given, and returns the
 * value of the first attribute whose name matches exactly and case-sensitively, or null when none
 * does.
 */
using System;
using System.Reflection;

namespace TelraVo
{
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

        internal static string GetValue(string name, Assembly assembly)
        {
            var searchedAssembly = assembly ?? ReaderAssembly.GetReaderAssembly();
            // AllowMultiple permits many pairs; when a name appears more than once, the first one
            // GetCustomAttributes returns wins.
            foreach (AssemblyUserDefineAttribute item in searchedAssembly.GetCustomAttributes(typeof(AssemblyUserDefineAttribute), false))
            {
                if (item.Name == name)
                {
                    return item.Value;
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
