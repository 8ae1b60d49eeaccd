/*
 * Registers one book format with the viewer. Its single extension is the master extension of the
 * preview file structure, and every create call builds an EbipreBookModel, a StreamingBook or an
 * InfoDetailForm for the given path. Info-only and full instances are built without reading the
 * file. Only the face-image path loads the header first, and it gives null when that fails.
 * Streaming is reported as unsupported and the book count as zero, yet a streaming instance can
 * still be made. A path resolver set by the host is kept and read back by GetKeyFolder.
 */
using System;
using System.Collections.Generic;
using BookViewer;

namespace BookStreaming
{
    internal partial class PrimaryBookFactory : BookViewer.BookFactoryBase
    {
        internal override IEnumerable<string> GetExtensions()
        {
            yield return LordaDor.Factory.GetFileStructure<PreviewFileStructure>().MasterFileExtention;
        }

        internal override bool HasSubExtension(string extension)
        {
            return false;
        }

        public override BookFramework.IBook CreateInstanceInfoOnly(string filePath)
        {
            return CreatePrimaryInfoBook(filePath);
        }

        internal static EbipreBookModel CreatePrimaryInfoBook(string filePath)
        {
            return new EbipreBookModel(filePath);
        }

        public override BookFramework.IBook CreateInstanceForFaceImage(string filePath)
        {
            var wrapper = new EbipreBookModel(filePath);
            // The wrapper is returned only when its header loads. Otherwise it is disposed here,
            // so the caller, which gets null, has nothing to release.
            if (wrapper.LoadBookHeader()) { return wrapper; }
            wrapper.Dispose();
            return null;
        }

        public override BookFramework.IBook CreateInstance(string filePath, BookFramework.XmdfProperty xmdfParam = null)
        {
            // xmdfParam is ignored, and the model is not asked to load its header here, unlike in
            // CreateInstanceForFaceImage.
            return (new EbipreBookModel(filePath));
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
            var form = new InfoDetailForm();
            form.LoadBook(filePath);
            return form;
        }

        internal override bool IsSupported()
        {
            return true;
        }

        #region Version Organizer

        internal override void SetPathResolver(Func<string> resolver)
        {
            pathResolver = resolver;
        }

        internal string GetKeyFolder()
        {
            // Copying the delegate to a local makes the null check and the call use the same
            // value, even if SetPathResolver replaces it in between.
            var func = pathResolver;

            if (func == null)
            {
                // With no resolver set, the key folder is the empty string.
                return string.Empty;
            }

            return func();
        }

        #endregion
    }
}
