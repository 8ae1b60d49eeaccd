/*
 * Builds a closed GraphicsPath for a rectangle with rounded corners by adding four quarter-ellipse
 * arcs, going clockwise from the top-right corner.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BookFramework.Drawing
{
    // ------------------------------------------------------------------------
    // 角丸長方形を描くクラス
    // ------------------------------------------------------------------------

    public static class RoundRect
    {
    	// ------------------------------------------------------------------------
        // 角丸長方形を作成する
        // + 引　　数：r: 角丸長方形を作成する矩形領域
        // + 　　　　　size: 角丸の長円の幅と高さ
        // + 戻り値　：GraphicsPath: 作成したパス
        // ------------------------------------------------------------------------
        public static GraphicsPath Create(RectangleF r, SizeF size)
		{
            return Create(r, size.Width, size.Height);
		}
        
		/// <summary>
		/// 角丸長方形を作成する（楕円ではない形状を作成したい時のために、高さと幅は別々に指定できるようにした）
		/// </summary>
		/// <param name="r">角丸長方形を作成する矩形領域</param>
		/// <param name="aw">角丸の長円の幅</param>
		/// <param name="ah">角丸の長円の高さ</param>
		/// <returns>作成したパス</returns>
		public static GraphicsPath Create(RectangleF r, float aw, float ah)
		{
			// aw and ah are the full width and height of each corner's ellipse box, so the
			// rounding radii are half of each; for r = (0,0,100,50), aw = 20 and ah = 10, the
			// top-right arc sits in the box (80,0,20,10). AddArc joins consecutive arcs with
			// straight lines, which form the edges, and CloseFigure adds the last one.
			GraphicsPath path = new GraphicsPath();
			//図形の開始
			path.StartFigure();

			//右上
			path.AddArc(r.Right  - aw, r.Top,          aw, ah, 270, 90);
			//右下
			path.AddArc(r.Right  - aw, r.Bottom - ah,  aw, ah, 0, 90);
			//左下
			path.AddArc(r.Left, r.Bottom - ah,  aw, ah, 90, 90);
			//左上
			path.AddArc(r.Left, r.Top,          aw, ah, 180, 90);

			//図形の終了
			path.CloseFigure();
            return path;
        }
    }
}
