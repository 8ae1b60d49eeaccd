/*
 * Registers the format whose extension is the master extension of the Ebix file structure, and
 * builds EbixBookModel, StreamingBook or BookInfoDialog objects for a path. Info-only and
 * face-image books are built with the constructor flag false, and full instances with true. The
 * face-image path alone loads the header and returns null after disposing the model when that
 * fails. Streaming support is reported as false and the book count as zero, while
 * CreateInstanceStreaming still returns a StreamingBook. A host-supplied path resolver is stored
 * by SetPathResolver and called by GetKeyFolder.
 */
using System;
using System.Collections.Generic;
using BookViewer;

namespace BookStreaming
{
    internal partial class SecondaryBookFactory : BookViewer.BookFactoryBase
    {
        #region interface stereotype

        internal override IEnumerable<string> GetExtensions()
        {
            yield return LordaDor.Factory.GetFileStructure<EbixFileStructure>().MasterFileExtention;
        }

        internal override bool HasSubExtension(string extension)
        {
            return false;
        }

        #endregion

        #region method

        public override BookFramework.IBook CreateInstanceInfoOnly(string filePath)
        {
            return CreateSecondaryInfoBook(filePath);
        }

        internal static EbixBookModel CreateSecondaryInfoBook(string filePath)
        {
            // Passes false to the model constructor, the same flag the face-image path uses. Only
            // CreateInstance passes true.
            return new EbixBookModel(filePath, false);
        }

        public override BookFramework.IBook CreateInstanceForFaceImage(string filePath)
        {
            var wrapper = new EbixBookModel(filePath, false);
            // On a failed header load the model is disposed before null is returned, so nothing
            // opened here outlives the call.
            if (wrapper.LoadBookHeader()) { return wrapper; }
            wrapper.Dispose();
            return null;
        }

        public override BookFramework.IBook CreateInstance(string filePath, BookFramework.XmdfProperty xmdfParam = null)
        {
            // xmdfParam plays no part. The flag true separates this instance from the info-only
            // and face-image ones.
            return (new EbixBookModel(filePath, true));
        }

        public override bool IsXmdfBook { get { return false; } }

        protected override ushort GetDisplayOrder()
        {
            return displayOrder;
        }

        protected override bool GetSupportsStreaming()
        {
            return false;
        }

        protected override int GetBookCount()
        {
            return 0;
        }

        public override BookFramework.IBookStreaming CreateInstanceStreaming(string filePath, BookFramework.BookId bookId)
        {
            return new StreamingBook(filePath, bookId);
        }

        public override System.Windows.Forms.Form CreateDetailDialog(string filePath)
        {
            // The dialog is filled from the path before it is returned, so the caller only has to
            // show it.
            var form = new BookInfoDialog();
            form.LoadBookInfo(filePath);
            return form;
        }

        #endregion

        #region untouchValue

        internal override bool IsSupported()
        {
            return true;
        }

        #endregion

        #region Version Organizer

        internal override void SetPathResolver(Func<string> resolver)
        {
            pathResolver = resolver;
        }

        internal string GetKeyFolder()
        {
            // Reading the field into a local means a resolver replaced or cleared between the
            // check and the call cannot change which delegate runs.
            var func = pathResolver;

            if (func == null)
            {
                // Without a resolver, the folder is the empty string rather than null.
                return string.Empty;
            }

            return func();
        }

        #endregion
    }
}
