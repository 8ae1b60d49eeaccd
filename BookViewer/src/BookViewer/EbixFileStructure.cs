/*
 * Deletes the files of an .ebix book and its stored key. Each delete method removes the master
 * path with every extension in FileExtentions, then asks KeyStoreResolver for a store by the
 * master file's extension. Destory removes the key by BookId through the master store, and
 * Destory2 removes it by uid string through the sub store.
 */
using System.Collections.Generic;
using System.Linq;
using BookFramework;
using BookFramework.IO;
using IO = System.IO;

namespace BookViewer {
    using Path = IO.Path;
    using Directory = IO.Directory;

    internal class EbixFileStructure: IFileStructure {

        public string MasterFileExtention
          => ".ebix";

        /// <summary>
        /// Virtual and empty here, so only the .ebix file is removed unless a subclass adds
        /// extensions.
        /// </summary>
        public virtual IEnumerable<string> SubFileExtentions => Enumerable.Empty<string>();

        public IEnumerable<string> FileExtentions => new[] { MasterFileExtention }.Concat(SubFileExtentions);

        /// <summary>
        /// Path.ChangeExtension swaps the master's extension for each listed one; key removal runs
        /// even when the directory does not exist.
        /// </summary>
        public void Destory(string dirctoryName, string masterFileName, BookId bookId) {
            if(Directory.Exists(dirctoryName)) {
                var path = Path.Combine(dirctoryName, masterFileName);
                foreach(var subExt in FileExtentions)
                    FileEx.Delete(Path.ChangeExtension(path, subExt));
            }
            var store = KeyStoreResolver.GetMasterStore(Path.GetExtension(masterFileName));
            store?.RemoveKey(bookId);
        }

        public void Destory2(string dirctoryName, string masterFileName, string bookUid) {
            if(Directory.Exists(dirctoryName)) {
                var path = Path.Combine(dirctoryName, masterFileName);
                foreach(var subExt in FileExtentions)
                    FileEx.Delete(Path.ChangeExtension(path, subExt));
            }
            var store = KeyStoreResolver.GetSubStore(Path.GetExtension(masterFileName));
            store?.RemoveKey(bookUid);
        }
    }
}
