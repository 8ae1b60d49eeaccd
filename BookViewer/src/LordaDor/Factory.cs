/*
 * Keeps static, process-wide registries of book factories, file structures and exchange protocols,
 * and picks entries from them by file extension, format id, assembly or type. LoadFactory fills
 * the lists and must run first: until then the lookups that call First throw on empty lists, and
 * GetUserId returns null. Every lookup takes the first match, so registration order is priority
 * order, and the first entry of the searched list is the default when nothing matches and null is
 * not allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BookFramework;
using BookFramework.Download;
using LordaDor.Exchange;
using BookViewer;
using BookStreaming;
using BookFactoryBase = BookViewer.BookFactoryBase;

namespace LordaDor
{
    public static class Factory
    {
        #region Constants
        private const string FORMAT_ID_LVF = "lvf";
        private const string FORMAT_ID_ZBF = "zbf";
        #endregion

        #region public static members
        /// <summary>
        /// ファイル名から取得するファクトリの処理を行う
        /// </summary>
        internal static IFactory GetFactory(string fileName, bool allowNull = false, string subExt = null)
        {
            return GetFactoryPri(fileName, allowNull, subExt);
        }

        /// <summary>
        /// For a .ebix file with no id given (this extension check ignores case), a first lookup
        /// finds a factory that opens the file info-only to read its FormatExtention as the id, so
        /// the second lookup can prefer a factory by that id. If the book is unavailable, the id
        /// stays null and the second lookup repeats the first. With allowNull set, a failed first
        /// lookup returns null at once.
        /// </summary>
        static IFactory GetFactoryPri(string fileName, bool allowNull = false, string itemId = null)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                string ext = Path.GetExtension(fileName);
                if (ext.ToLower() == ".ebix" && itemId == null)
                {
                    var factory = GetFormatFromFileName(fileName, _plugins, allowNull, null);
                    if (factory == null) return null;
                    using (var book = factory.CreateInstanceInfoOnly(fileName))
                        if (book.Available)
                            itemId = book.FormatExtention;
                }
            }
            return GetFormatFromFileName(fileName, _plugins, allowNull, itemId);
        }

        /// <summary>
        /// Tries, in order: an explicit id, which counts only when it is lvf or zbf and some format
        /// has it as a sub-extension; then the extension as Path.GetExtension gives it, dot
        /// included ("b.ebix" gives ".ebix"), matched exactly; then the fallback.
        /// </summary>
        private static IFactory GetFormatFromFileName(string fileName, List<BookFactoryBase> formats, bool allowNull, string itemId)
        {
            FindApropriateFormat formatFinder = new FindApropriateFormat();
            IFactory ret = null;

            //明示的に固有id指定があったらそれを優先的に取りに行く.
            if (itemId != null)
            {
                if (itemId == FORMAT_ID_LVF || itemId == FORMAT_ID_ZBF)
                {
                    for (int i = 0; i < formats.Count; i++)
                    {
                        if (formats[i].HasSubExtension(itemId))
                        {
                            ret = formats[i];
                            return ret;
                        }
                    }
                }
            }

            formatFinder.extension = Path.GetExtension(fileName);

            if (!string.IsNullOrEmpty(formatFinder.extension))
            {
                ret = formats.FirstOrDefault(formatFinder.MatchesExtension);
            }

            if (ret == null)
            {
                // A null file name gives a null extension and skips this log. A name without an
                // extension gives an empty string and is still logged.
                if (formatFinder.extension != null) Logger.WriteLine("unavailable file type. " + fileName);

                // Without allowNull, the first format in the list is the default; First throws
                // when the list is empty, as it is for an assembly with no registered formats.
                if (!allowNull)
                    return formats.First();
                else
                    return null;
            }

            return ret;
        }

        /// <summary>
        /// Carries the extension for the FirstOrDefault predicate above.
        /// </summary>
        private class FindApropriateFormat
        {
            public bool MatchesExtension(BookFactoryBase format)
            {
                return format.GetExtensions().Contains(extension);
            }
            public string extension;
        }

        /// <summary>
        /// アセンブリからFormatを取得する為に使われる。
        /// </summary>
        /// <returns>Assemblyでフィルタリングされた読み込み済みのFormat</returns>
        internal static IFactory GetFactory(Assembly assembly, string fileName, bool allowNull = false, string subExt = null)
        {
            return GetFormatFromAssembly(assembly, fileName, allowNull, subExt);
        }

        private static IFactory GetFormatFromAssembly(Assembly assembly, string fileName, bool allowNull, string itemId)
        {
            FindApropriateFormatForAssembly assemblyFinder = new FindApropriateFormatForAssembly();
            assemblyFinder.assembly = assembly;

            // Filters by the runtime type's assembly, so only factories whose concrete class is in
            // that assembly are searched, and the fallback is the first of those.
            return GetFormatFromFileName(fileName, _plugins.Where(assemblyFinder.IsFromAssembly).ToList(), allowNull, itemId);
        }

        private class FindApropriateFormatForAssembly
        {
            public bool IsFromAssembly(BookFactoryBase format)
            {
                return format.GetType().Assembly == assembly;
            }
            public Assembly assembly;
        }

        /// <summary>
        /// ファイル名からFileStructureを取得する処理。
        /// </summary>
        internal static IFileStructure GetFileStructure(string fileName, bool allowNull = false)
        {
            return GetFileStructurePri(fileName, allowNull);
        }

        /// <summary>
        /// Matches the master extension by exact string equality, case and dot included. Unlike the
        /// factory lookup, the fallback uses FirstOrDefault, so it returns null instead of throwing
        /// when nothing is registered.
        /// </summary>
        static IFileStructure GetFileStructurePri(string fileName, bool allowNull = false)
        {
            FindApropariateFileStructure structureFinder = new FindApropariateFileStructure();
            structureFinder.masterExtension = Path.GetExtension(fileName);

            IFileStructure ret = null;
            if (!string.IsNullOrEmpty(structureFinder.masterExtension))
            {
                ret = _fileStructures.FirstOrDefault(structureFinder.MatchesMasterExtension);
            }

            if (ret == null)
            {
                if (structureFinder.masterExtension != null) Logger.WriteLine("unavailable file type. " + fileName);

                if (!allowNull)
                    return _fileStructures.FirstOrDefault();
                else
                    return null;
            }

            return ret;
        }

        private class FindApropariateFileStructure
        {
            public bool MatchesMasterExtension(IFileStructure fileStructure)
            {
                return fileStructure.MasterFileExtention == masterExtension;
            }
            public string masterExtension;
        }

        /// <summary>
        /// genericsによるIFactory取得処理。
        /// </summary>
        /// <typeparam name="T">取得したいIFactoryの型。</typeparam>
        internal static T GetFactory<T>() where T : class ,IFactory
        {
            return GetFormatGeneric<T>();
        }

        static T GetFormatGeneric<T>() where T : class ,IFactory
        {
            // Returns the earliest registered plugin assignable to T, and throws when there is
            // none.
            return _plugins.OfType<T>().First();
        }

        /// <summary>
        /// genericsによるIFileStructure取得処理。
        /// </summary>
        /// <typeparam name="T">取得したいIFileStructureの型。</typeparam>
        internal static T GetFileStructure<T>() where T : class, IFileStructure
        {
            return GetFileStructureGeneric<T>();
        }

        private static T GetFileStructureGeneric<T>() where T : class, IFileStructure
        {
            // Same rule as the factory lookup: the first registered match, or an exception when
            // there is none.
            return _fileStructures.OfType<T>().First();
        }

        /// <summary>
        /// 読み込んでいるFormatから参照可能なExtentionを参照する処理。
        /// </summary>
        internal static IEnumerable<string> GetExtentions()
        {
            return GetExtentionsPri();
        }

        private static IEnumerable<string> GetExtentionsPri()
        {
            // Deferred: duplicates across plugins are dropped, and the result is recomputed each
            // time it is enumerated, so it reflects the list at that moment.
            return _plugins.SelectMany(_ => _.GetExtensions()).Distinct();
        }

        /// <summary>
        /// ファクトリとFileStructureを登録して初期化する処理。
        /// </summary>
        internal static void LoadFactory(string pluginPath, Func<string> getKeyFolder, Func<string> getUserId)
        {
            LoadFactoryPri(pluginPath, getKeyFolder, getUserId);
        }

        private static void LoadFactoryPri(string pluginPath, Func<string> getKeyFolder, Func<string> getUserId)
        {
            // Each call appends, so a second call registers every entry again; the first entry
            // added of each kind becomes that kind's default.
            _protocols.Add(new ExchangeProtocol());
            _plugins.Add(new PrimaryBookFactory());
            _fileStructures.Add(new PreviewFileStructure());
            _plugins.Add(new SecondaryBookFactory());
            _fileStructures.Add(new EbixFileStructure());
            _plugins.Add(new StreamingBookFactory());
            _fileStructures.Add(new ComponentFileStructure());

            // Only plugins that report support receive the key-folder resolver; the others are not
            // given one here.
            foreach (var plugin in _plugins)
            {
                if (plugin.IsSupported()) plugin.SetPathResolver(getKeyFolder);
            }
            // This check runs after the registrations, so a null getUserId throws with the lists
            // already filled.
            if (getUserId == null) throw new ArgumentNullException("getUserId");
            _getUserId = getUserId;
        }

        /// <summary>
        /// 現在読み込んでいるプロトコルを取得する。
        /// </summary>
        internal static IExchangeProtocol Exchange
        {
            get { return GetProtocol(); }
        }

        static IExchangeProtocol GetProtocol()
        {
            // Only the first protocol is used, and LoadFactory adds one ExchangeProtocol per call.
            return _protocols.First();
        }

        /// <summary>
        /// ユーザのIDが取得できるdelegateを呼び出す。
        /// </summary>
        internal static string GetUserId()
        {
            // Returns null until LoadFactory has stored the delegate.
            return _getUserId == null ? null : _getUserId();
        }
        #endregion

        #region privates
        private static readonly List<BookFactoryBase> _plugins = new List<BookFactoryBase>();
        private static readonly List<IExchangeProtocol> _protocols = new List<IExchangeProtocol>();
        private static readonly List<IFileStructure> _fileStructures = new List<IFileStructure>();
        static Func<string> _getUserId;
        #endregion
    }
}
