/*
 * Deletes the files of an .ebipre preview book, a folder of extracted files beside it, and its
 * stored key. The folder shares the master file's name without its extension; its top-level files
 * are deleted one by one before the folder itself is removed. Destory removes the key by BookId
 * through the master store. Destory2 asks the sub store, which KeyStoreResolver provides only for
 * .ebix, so for an .ebipre file it removes no key.
 */
using System.Collections.Generic;
using System.Linq;
using BookFramework;
using BookFramework.IO;
using IO = System.IO;

namespace BookViewer {
    using Path = IO.Path;
    using Directory = IO.Directory;
    using File = IO.File;

    internal class PreviewFileStructure: IFileStructure {

        public string MasterFileExtention
          => ".ebipre";

        public IEnumerable<string> SubFileExtentions => Enumerable.Empty<string>();

        public IEnumerable<string> FileExtentions => new[] { MasterFileExtention }.Concat(SubFileExtentions);

        public void Destory(string dirctoryName, string masterFileName, BookId bookId) {
            if(Directory.Exists(dirctoryName)){
                var path = Path.Combine(dirctoryName, masterFileName);
                foreach(var subExt in FileExtentions)
                    FileEx.Delete(Path.ChangeExtension(path, subExt));
            }

            // This check runs whether or not the book directory itself existed.
            var arcivedDir = Path.Combine(dirctoryName, Path.GetFileNameWithoutExtension(masterFileName));
            if(Directory.Exists(arcivedDir)) {
                // Only files directly in the folder are enumerated, and the folder is then deleted
                // non-recursively.
                foreach(var item in Directory.EnumerateFiles(arcivedDir))
                    FileEx.Delete(item);
                DirectoryEx.DeleteDirectory(arcivedDir, false);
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

            var arcivedDir = Path.Combine(dirctoryName, Path.GetFileNameWithoutExtension(masterFileName));
            if(Directory.Exists(arcivedDir)) {
                foreach(var item in Directory.EnumerateFiles(arcivedDir))
                    FileEx.Delete(item);
                DirectoryEx.DeleteDirectory(arcivedDir, false);
            }
            // GetSubStore returns null for .ebipre, so the null-conditional call skips key removal
            // here.
            var store = KeyStoreResolver.GetSubStore(Path.GetExtension(masterFileName));
            store?.RemoveKey(bookUid);
        }
    }
}
