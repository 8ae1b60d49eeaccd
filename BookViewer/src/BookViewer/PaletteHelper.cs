using System;
using System.Linq;

namespace BookViewer
{
    internal class PaletteHelper
    {
        /// <summary>
        /// The palette's colours as ARGB values, with the first index and the count of the entries;
        /// an image without a palette gives null.
        /// </summary>
        internal static Tuple<int[], int, int> ConvertPalette(System.Windows.Media.Imaging.BitmapPalette palette)
        {
            if (palette == null)
            {
                return null;
            }
            var colors = palette.Colors.Select(c => (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B).ToArray();
            return Tuple.Create(colors, 0, colors.Length);
        }
    }
}
