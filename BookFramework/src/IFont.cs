/*
 * Describes a font resource by IDs, paths and a size-index lookup. It declares Dispose without
 * extending IDisposable, so a using statement cannot take an IFont.
 */
namespace BookFramework
{
    public interface IFont
    {
        string FontFileName { get; }
        string FontID { get; }
        string FontSizeID { get; }
        string URL { get; }
        int Index { get; }
        string BaseID { get; }
        string BookID { get; }
        string BaseFilePath { get; set; }
        string FilePath { get; set; }
        string Title { get; }

        int GetPageSizeIndex(uint xmlNo, uint nodeNo, uint charNo);

        void Dispose();
    }
}
