/*
 * Holds a fixed version tag string for the viewer.
 */
namespace BookViewer
{
    class BookVersionInfo
    {
        internal const string VersionTag = "MINOR500";
    }
}
