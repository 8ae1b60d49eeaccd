/*
 * Defines what a book page exposes and the enums that classify pages. An IPage carries its decoded
 * image stream with PixelFormat and ColorPalette, a settable PageState, its position numbers and
 * type, and a list of IPageLayer overlays. Each layer paints into a rectangle, hit-tests a mouse
 * point and raises Invalidate when it needs repainting. Several enum members are aliases that
 * share a value with another member, so code comparing states or types sees them as the same
 * value.
 */
using System;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace BookFramework
{
    public interface IPage
    {
        ushort PagePresentNumber { get; }
        System.Windows.Size Size { get; }
        PageState State { get; set; }
        UnmanagedMemoryStream Image { get; set; }
        PixelFormat PixelFormat { get; }
        /// <summary>
        /// The palette as an int array plus two int values, used together with PixelFormat.
        /// </summary>
        Tuple<int[], int, int> ColorPalette { get; }
        int Page { get; }
        int PageNumber { get; }
        System.Collections.Generic.IList<IPageLayer> PageLayer { get; }
        int Element { get; }
        void Purge();
        /// <summary>
        /// Returns null when the point hits no jump target.
        /// </summary>
        int? JumpDetect(System.Drawing.Point mouse, bool hover);
        void ChangeOutlineColor();
        void ChangeOutlineVisible();
        uint XmlNo { get; }
        uint NodeNo { get; }
        uint CharNo { get; }
        ImageType PageType { get; }
        AddImageType AddendumAttribute { get; }
        int AddendumIndex { get; }
        int PageOffset { get; set; }
        byte[] GetClickImage();
    }

    /// <summary>
    /// None and NotAddendum are aliases for Padding (0) and NotUse (16); the two members after them
    /// continue the numbering at 17 and 18.
    /// </summary>
    public enum AddImageType : int
    {
        Padding = 0,
        Door = 1,
        TOC = 2,
        Body = 3,
        BackCover = 4,
        Belt = 5,
        Description = 6,
        Person = 7,
        Map = 8,
        Flap = 9,
        Frontspiece = 10,
        Notes = 11,
        Information = 12,
        Chart = 13,
        ContinuingPub = 14,
        Appendix = 15,
        NotUse = 16,
        None = Padding,
        NotAddendum = NotUse,
        CoverImage = 17,
        OnePageWideImage = 18
    }

    /// <summary>
    /// The trailing members are aliases: Loaded equals Complete, Busy equals Reading, Failed and
    /// Unloadable equal Error, and ExtractFailed and Extractable equal ErrorUnsramble, so a switch
    /// can list only one name per value.
    /// </summary>
    public enum PageState : int
    {
        None,
        Reading,
        Complete,
        Error,
        /// <summary>
        /// A separate error state, distinct from the general Error value.
        /// </summary>
        ErrorUnsramble,
        Partial,
        TimeOut,
        Canceled,
        Loaded = Complete,
        Busy = Reading,
        Unloaded = None,
        Failed = Error,
        Unloadable = Error,
        ExtractFailed = ErrorUnsramble,
        Extractable = ErrorUnsramble
    }

    /// <summary>
    /// LargeImage, InsertPage, Afterward and WholeBook reuse the values of BodyPage, Addendum, Link
    /// and Colophon.
    /// </summary>
    public enum ImageType : int
    {
        Thumbnail,
        Spine,
        Cover,
        Link,
        Colophon,
        Addendum,
        BodyPage,
        Epub,
        LargeImage = BodyPage,
        InsertPage = Addendum,
        Afterward = Link,
        WholeBook = Colophon
    }

    public enum PageRotation : int
    {
        None,
        Left,
        Right,
    }

    /// <summary>
    /// A drawable overlay on a page. Raise Invalidate to request a repaint.
    /// </summary>
    public interface IPageLayer: IDisposable
    {
        string Type { get; set; }
        void OnPaint(Graphics g, Rectangle clientRect);
        bool Visible { get; set;}
        bool Detect(System.Drawing.Point mouse);
        event Action Invalidate;
    }
}
