using System;

namespace BookViewer
{
    internal class PaletteHelper
    {
        internal static Tuple<int[], int, int> ConvertPalette(System.Windows.Media.Imaging.BitmapPalette palette)
        {
            return null;
        }
    }
}
