using System.Collections.Generic;
using System.Linq;
using BookFramework;
using BookFramework.IO;
using IO = System.IO;

namespace BookViewer {
    using Path = IO.Path;
    using Directory = IO.Directory;

    /// <summary>
    /// XMDF book: an ".ebix" master whose format extension is "lvf" or "zbf", with its
    /// component files of those extensions beside it.
    /// </summary>
    internal class ComponentFileStructure: IFileStructure {

        public string MasterFileExtention
          => ".ebix";

        public IEnumerable<string> SubFileExtentions => new[] { "lvf", "zbf" };

        public IEnumerable<string> FileExtentions => new[] { MasterFileExtention }.Concat(SubFileExtentions);

        public void Destory(string dirctoryName, string masterFileName, BookId bookId) {
            DeleteFiles(dirctoryName, masterFileName);
            KeyStoreResolver.GetMasterStore(Path.GetExtension(masterFileName))?.RemoveKey(bookId);
        }

        public void Destory2(string dirctoryName, string masterFileName, string bookUid) {
            DeleteFiles(dirctoryName, masterFileName);
            KeyStoreResolver.GetSubStore(Path.GetExtension(masterFileName))?.RemoveKey(bookUid);
        }

        void DeleteFiles(string dirctoryName, string masterFileName) {
            if(Directory.Exists(dirctoryName)) {
                var path = Path.Combine(dirctoryName, masterFileName);
                foreach(var subExt in FileExtentions)
                    FileEx.Delete(Path.ChangeExtension(path, subExt));
            }
        }
    }
}
