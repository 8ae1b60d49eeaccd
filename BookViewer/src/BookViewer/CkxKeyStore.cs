/*
 * Persists book keys as hex text files named after the book id with a .ckx extension, in the key
 * folder supplied by SecondaryBookFactory, and picks key stores and key parsers by file extension.
 * The BookId overloads turn the id into a string and forward to the explicit IKeyStoreByPath
 * members, which do the file work. KeyStoreResolver returns a CkxKeyStore for .ebix and .ebipre as
 * master store, but only for .ebix as sub store. Any other extension gives null, which the file
 * structures treat as no key to remove.
 */
using System;
using System.IO;
using BookFramework;
using BookFramework.IO;
using BookStreaming;
using LordaDor.Exchange;

namespace BookViewer
{
    using Path = System.IO.Path;
    using File = System.IO.File;
    using Directory = System.IO.Directory;

    internal class CkxKeyStore : IKeyStore, IKeyStoreByPath
    {
        public void StoreKey(BookId bookId, IKeyRepresentation keyRepr)
        {
            ((IKeyStoreByPath)this).StoreKey(bookId.ToString(), keyRepr);
        }

        public IKeyRepresentation GetKey(BookId bookId)
        {
            return ((IKeyStoreByPath)this).GetKey(bookId.ToString());
        }

        public void RemoveKey(BookId bookId)
        {
            ((IKeyStoreByPath)this).RemoveKey(bookId.ToString());
        }

        public void StoreKeyDetails(BookId bookId, string xmdfKey, string iSeriesEncKey)
        {
        }
        /// <summary>
        /// Reads the whole file as UTF-8 text and wraps it unchanged as hex key text.
        /// </summary>
        private static HexKeyRepresentation ReadInternal(String path)
        {
            return new HexKeyRepresentation(File.ReadAllText(path, System.Text.Encoding.UTF8));
        }

        /// <summary>
        /// Only HexKeyRepresentation is accepted and anything else throws; if the key folder does
        /// not exist nothing is written, and an existing file for the same id is overwritten.
        /// </summary>
        void IKeyStoreByPath.StoreKey(String bookId, IKeyRepresentation keyRepr)
        {
            if (!(keyRepr is HexKeyRepresentation))
                throw new ArgumentException("key");
            var outTarget = LordaDor.Factory.GetFactory<SecondaryBookFactory>().GetKeyFolder();
            if (!Directory.Exists(outTarget))
                return;
            var outPath = Path.Combine(outTarget, bookId + ".ckx");
            var body = ((HexKeyRepresentation)keyRepr).GetHexText();
            File.WriteAllText(outPath, body);
        }

        /// <summary>
        /// A missing file is logged and yields a representation with null hex text rather than a
        /// null result.
        /// </summary>
        IKeyRepresentation IKeyStoreByPath.GetKey(String bookId)
        {
            var srcPath = Path.Combine(LordaDor.Factory.GetFactory<SecondaryBookFactory>().GetKeyFolder(), bookId + ".ckx");
            if (File.Exists(srcPath))
                return ReadInternal(srcPath);
            Logger.WriteLine("ckx file not found," + bookId);
            return new HexKeyRepresentation(null);
        }

        /// <summary>
        /// Does nothing when the key folder is missing; otherwise deletes the .ckx file through
        /// FileEx.
        /// </summary>
        void IKeyStoreByPath.RemoveKey(String bookId)
        {
            var targetFolder = LordaDor.Factory.GetFactory<SecondaryBookFactory>().GetKeyFolder();
            if (!Directory.Exists(targetFolder))
                return;
            FileEx.Delete(Path.Combine(targetFolder, bookId + ".ckx"));
        }
    }

    internal static class KeyStoreResolver
    {
        internal static IKeyStore GetMasterStore(String extention)
        {
            // Matching is exact and case-sensitive, so ".EBIX" yields null.
            switch (extention)
            {
                case ".ebix":
                case ".ebipre":
                    {
                        return new CkxKeyStore();
                    }
                default:
                    {
                        return null;
                    }
            }
        }
        internal static IKeyStoreByPath GetSubStore(String extention)
        {
            switch (extention)
            {
                case ".ebix":
                    {
                        return new CkxKeyStore();
                    }
                default:
                    {
                        return null;
                    }
            }
        }
        /// <summary>
        /// The key argument is not used; the returned function wraps whatever text it is given as
        /// hex key text.
        /// </summary>
        internal static Func<String, IKeyRepresentation> GetKeyReader(String extention, String key)
        {
            switch (extention)
            {
                case ".ebix":
                case ".ebipre":
                    {
                        return (body) => new HexKeyRepresentation(body);
                    }
                default:
                    {
                        return null;
                    }
            }
        }
        internal static String DecodeHexKey(String extention, String key)
        {
            switch (extention)
            {
                case ".ebix":
                case ".ebipre":
                    {
                        // Turns the hex text into bytes and reads those bytes as ASCII characters.
                        return System.Text.Encoding.ASCII.GetString(Util.HexTextToBinary(key));
                    }
                default:
                    {
                        return null;
                    }
            }
        }
    }
}
