/*
 * Declares the abstract factory that the viewer's book-format factories derive from, on top of
 * LordaDor.IFactory. Its public members create a book object for a file path in one of four forms
 * (info only, full with optional xmdf parameters, for face images, or streaming by book ID) and
 * build a detail dialog form. The internal and protected members expose per-format details such as
 * handled extensions, display order, streaming support and book count, and accept a path resolver.
 * Every member is abstract, so each concrete factory supplies all of the behaviour.
 */
using System;
using System.Collections.Generic;

using BookFramework;

namespace BookViewer
{
    /// <summary>
    /// Ebiフォーマットの本のオブジェクトを生成するクラス。
    /// </summary>
    internal abstract class BookFactoryBase : LordaDor.IFactory
    {
        /// <summary>
        /// 情報ビューア用にフルページ画像のないBookインスタンスを生成します。
        /// </summary>
        /// <param name="filePath">インスタンスを保持するBook_filenameのパス</param>
        /// <returns>指定したファイルに対応するBookインスタンス</returns>
        public abstract IBook CreateInstanceInfoOnly(string filePath);

        /// <summary>
        /// Bookインスタンスを生成します。
        /// </summary>
        /// <param name="filePath">インスタンスを保持するBook_filenameのパス</param>
        /// <param name="xmdfParam">xmdf取得時のパラメータ。</param>
        /// <returns>指定したファイルに対応するBookインスタンス</returns>
        public abstract IBook CreateInstance(string filePath, XmdfProperty xmdfParam = null);

        /// <summary>
        /// 資料(見返し等)用にBookインスタンスを生成します。
        /// </summary>
        /// <param name="filePath">インスタンスを保持するBook_filenameのパス</param>
        /// <returns>指定したファイルに対応するBookインスタンス</returns>
        public abstract IBook CreateInstanceForFaceImage(string filePath);

        /// <summary>
        /// ストリーミング読み込み用のBookインスタンスを生成します。
        /// </summary>
        /// <param name="filePath">インスタンスを保持するBook_filenameのパス</param>
        /// <param name="bookId">読み込む本のBookID</param>
        /// <returns>指定したファイルに対応するBookインスタンス</returns>
        public abstract IBookStreaming CreateInstanceStreaming(string filePath, BookId bookId);

        /// <summary>
        /// 詳細ダイアログを生成します。
        /// </summary>
        /// <param name="filePath">Ebix_filenameのパス</param>
        public abstract System.Windows.Forms.Form CreateDetailDialog(string filePath);

        /// <summary>
        /// ローカルで配信可能な中断本を判定する。
        /// </summary>
        public abstract bool IsXmdfBook { get; }

        internal abstract IEnumerable<string> GetExtensions();

        internal abstract bool HasSubExtension(string extension);

        protected abstract ushort GetDisplayOrder();

        protected abstract bool GetSupportsStreaming();

        protected abstract int GetBookCount();

        internal abstract bool IsSupported();

        /// <summary>
        /// The resolver is passed as a delegate, so the factory receives a function it can call for
        /// a path rather than a fixed path string.
        /// </summary>
        internal abstract void SetPathResolver(Func<string> resolver);
    }
}
