/*
 * Holds one font's metadata as settable properties and answers per-character size-index queries by
 * delegating to the EbipreBookModel stored through SetSizeLookup, which this object also disposes.
 */
using System;

namespace BookViewer
{
    internal partial class FontInfo : BookFramework.IFont
    {
        /// <summary>
        /// フォントファイル名
        /// </summary>
        public string FontFileName { get; set; }

        /// <summary>
        /// フォントＩＤ
        /// </summary>
        public string FontID { get; set; }

        /// <summary>
        /// フォントサイズＩＤ
        /// </summary>
        public string FontSizeID { get; set; }

        /// <summary>
        /// フォントダウンロード先
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// フォント添字
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 基本フォントID
        /// </summary>
        public string BaseID { get; set; }

        /// <summary>
        /// 対応書籍ID
        /// </summary>
        public string BookID { get; set; }

        /// <summary>
        /// 基本フォントファイル名
        /// </summary>
        public string BaseFilePath { get; set; }

        public string FilePath { get; set; }

        public string Title { get; set; }

        internal EbipreBookModel GetSizeLookup() => sizeLookup;
        internal void SetSizeLookup(EbipreBookModel model) => sizeLookup = model;

        /// <summary>
        /// ページサイズインデックスを取得する
        /// </summary>
        public int GetPageSizeIndex(uint xmlNo, uint nodeNo, uint charNo)
        {
            // SetSizeLookup must be called first; with no model stored, this call throws a
            // NullReferenceException.
            return GetSizeLookup().GetPageSizeIndex2(this.FontID, this.FontSizeID, xmlNo, nodeNo, charNo);
        }

        public void Dispose()
        {
            // A using block on null skips disposal, so Dispose is harmless when no model was set;
            // the model stays referenced after it is disposed.
            using (this.GetSizeLookup()) { }
        }
    }
}
