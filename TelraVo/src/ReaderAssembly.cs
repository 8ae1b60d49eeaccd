/*
 * Loads normevio.dll from the executing assembly's folder; AssemblyUserDefineAttribute reads its
 * attributes.
 */
using System.IO;
using System.Reflection;

internal class ReaderAssembly
{
    internal static Assembly GetReaderAssembly()
    {
        var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var path = Path.Combine(directoryName!, "normevio.dll");
        return Assembly.LoadFile(path);
    }
}
