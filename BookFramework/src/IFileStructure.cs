/*
 * Describes a book format's master and sub file extensions and deletes its files; Destory2 takes a
 * string uid instead of a BookId.
 */
using System.Collections.Generic;

namespace BookFramework
{
    public interface IFileStructure
    {
        string MasterFileExtention { get; }
        IEnumerable<string> SubFileExtentions { get; }
        IEnumerable<string> FileExtentions { get; }
        void Destory(string dirctoryName, string masterFileName, BookId bookId);
        void Destory2(string dirctoryName, string masterFileName, string bookUid);
    }
}
