/*
 * Scales sizes and computes the ratio and offset that fit a picture inside a cell while keeping
 * its aspect ratio. The Size overloads convert to SizeF, do the float work there, and round only
 * the resulting point. GetScaleRatio compares aspect ratios to choose between GetScaleRatioH,
 * which fills the cell width, and GetScaleRatioV, which fills the cell height; each centres the
 * picture on the other axis.
 */
using System;
using System.Drawing;

namespace BookFramework.Drawing;

public static class SizeExtentions
{
    public static readonly Size Identity = new(1, 1);

    public static SizeF Scale(this SizeF size, SizeF scale)
    {
        return size.Scale(scale.Width, scale.Height);
    }

    /// <summary>
    /// [Size]型の大きさを倍率によりスケーリングする
    /// </summary>
    public static SizeF Scale(this SizeF size, float scaleWidth, float scaleHeight)
    {
        return new SizeF(size.Width * scaleWidth, size.Height * scaleHeight);
    }

    /// <summary>
    /// [Size]型の大きさを倍率によりスケーリングする
    /// </summary>
    public static SizeF Scale(this SizeF size, float scale)
    {
        return size.Scale(scale, scale);
    }

    public static SizeF Scale(this Size size, SizeF scale)
    {
        return ((SizeF)size).Scale(scale.Width, scale.Height);
    }

    public static SizeF Scale(this Size size, float scaleWidth, float scaleHeight)
    {
        return ((SizeF)size).Scale(scaleWidth, scaleHeight);
    }

    public static SizeF Scale(this Size size, float scale)
    {
        return ((SizeF)size).Scale(scale, scale);
    }

    /// <summary>
    /// [Size]型の幅と高さの比(アスペクト比)を返す
    /// </summary>
    public static float Aspect(this Size size)
    {
        return ((SizeF)size).Aspect();
    }

    /// <summary>
    /// [Size]型の幅と高さの比(アスペクト比)を返す
    /// </summary>
    public static float Aspect(this SizeF size)
    {
        // This is float division, so a zero height yields infinity or NaN rather than throwing;
        // 1920x1080 gives about 1.78.
        return size.Width / size.Height;
    }

    public static float GetImageZoomRatio(Size originalsize, Size scaledsize)
    {
        var oriratio = Aspect(originalsize);
        var sratio = Aspect(scaledsize);
        // The axis that limits the fit decides: an original of 2000x1000 (aspect 2.0) is wider
        // than a target of 800x600 (1.33), so the ratio is 800/2000 = 0.4.
        return oriratio > sratio ?
            (float)scaledsize.Width / (float)originalsize.Width :
            (float)scaledsize.Height / (float)originalsize.Height;
    }

    public static Tuple<float, Point> GetScaleRatio(this Size size, Size cell,
        bool offset = false, bool marginflag = false)
    {
        var tuple = ((SizeF)size).GetScaleRatio(cell, offset, marginflag);
        // Only the offset is rounded to whole pixels; the ratio keeps its float value.
        return new Tuple<float, Point>(tuple.Item1, Point.Round(tuple.Item2));
    }
    public static Tuple<float, PointF> GetScaleRatio(this SizeF size, Size cell,
        bool offset = false, bool marginflag = false)
    {
        var sizeratio = size.Aspect();
        var bufratio = cell.Aspect();
        // Only the horizontal fit can get the margin, and only when offset and marginflag are both
        // true; the vertical fit always runs without it.
        return sizeratio > bufratio ?
            size.GetScaleRatioH(cell, offset && marginflag) :
            size.GetScaleRatioV(cell, false);
    }

    // 1/2
    // 横長パネルにした場合
    public static Tuple<float, Point> GetScaleRatioH(this Size size, SizeF cell, bool offset = false)
    {
        var tuple = ((SizeF)size).GetScaleRatioH(cell, offset);
        return new Tuple<float, Point>(tuple.Item1, Point.Round(tuple.Item2));
    }

    public static Tuple<float, PointF> GetScaleRatioH(this SizeF size, SizeF cell, bool offset = false)
    {
        const int P_MARGIN = 30;

        var basewidth = offset ? cell.Width - P_MARGIN : cell.Width;
        // Integer division of the margin gives 15, so the content is centred within the reduced
        // width.
        var basex = offset ? P_MARGIN / 2 : 0;

        var ratio = basewidth / size.Width;
        // A 400x200 picture in a 300x300 cell without offset gives ratio 0.75 and scaled height
        // 150, so y = (300 - 150) / 2 = 75; with offset the width is 270, the ratio 0.675, x = 15
        // and y = 82.5.
        var point = new PointF(basex, (cell.Height - (size.Height * ratio)) / 2);

        return Tuple.Create(ratio, point);
    }

    // 2/2
    // 縦長パネルにした場合
    public static Tuple<float, Point> GetScaleRatioV(this Size size, SizeF cell, bool offset = false)
    {
        var tuple = ((SizeF)size).GetScaleRatioV(cell, offset);
        return new Tuple<float, Point>(tuple.Item1, Point.Round(tuple.Item2));
    }

    // intステップによる丸めこみはしない
    public static Tuple<float, PointF> GetScaleRatioV(this SizeF size, SizeF cell, bool offset = false)
    {
        const int P_MARGIN = 30;

        var baseheight = offset ? cell.Height - P_MARGIN : cell.Height;
        var basey = offset ? P_MARGIN / 2 : 0;

        var ratio = baseheight / size.Height;
        // This mirrors the horizontal case: 200x400 in a 300x300 cell gives ratio 0.75 and x = 75.
        var point = new PointF((cell.Width - (size.Width * ratio)) / 2, basey);

        return Tuple.Create(ratio, point);
    }
}
