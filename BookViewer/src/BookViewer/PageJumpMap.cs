/*
 * Describes clickable jump areas on a page: each area keeps the target page number, its rectangle
 * as stored in the jump info, and the same rectangle scaled for display.
 */
using System.Drawing;

namespace BookViewer
{
    internal sealed class PageJumpMap
    {
        internal struct PageJumpArea
        {
            private ushort pageNumber;
            private Rectangle scaledBounds;
            private Rectangle bounds;

            public ushort GetPageNumber() => pageNumber;
            private void SetPageNumber(ushort value) => pageNumber = value;
            public Rectangle GetScaledBounds() => scaledBounds;
            private void SetScaledBounds(Rectangle value) => scaledBounds = value;
            public Rectangle GetBounds() => bounds;
            /// <summary>
            /// The setters are private, so Assign is the only way to fill an area; a default area
            /// is all zeros.
            /// </summary>
            private void SetBounds(Rectangle value) => bounds = value;

            public void Assign(LorneRia.JumpInfo jumpInfo, float scale)
            {
                ushort top = jumpInfo.Top;
                ushort left = jumpInfo.Left;
                ushort bottom = jumpInfo.Bottom;
                ushort right = jumpInfo.Right;

                SetPageNumber(jumpInfo.PageNumber);
                // For example, left 11, top 21, right 111, bottom 71 at scale 0.5 gives 5.5, 10.5,
                // 50×25, which rounds up to a rectangle at 6, 11 with size 50×25.
                SetScaledBounds(Rectangle.Ceiling(RectangleF.FromLTRB(left * scale, top * scale, right * scale, bottom * scale)));
                SetBounds(Rectangle.FromLTRB(left, top, right, bottom));
            }
        }
    }
}
