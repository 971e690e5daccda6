/*
 * Adds `Graphics` extensions: a `RectangleF` overload for drawing a rectangle outline, and a
 * helper that measures text and returns where to place it inside a box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Fenvilix.GanttChart
{
	/// <summary>
	/// GDI 的基本拡張
	/// </summary>
	internal static class GDIExtention
	{
		/// <summary>
		/// 矩形線を書く
		/// </summary>
		public static void DrawRectangle(this Graphics graphics, Pen pen, RectangleF rectangle)
		{
			graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
		}
		/// <summary>
		/// テキストボックスにテキストをアライン
		/// </summary>
		public static RectangleF TextBoxAlign(this Graphics graphics, string text, ChartTextAlign align, Font font, RectangleF textbox, float margin = 0)
		{
			// テキスト矩形を計算
			SizeF size = graphics.MeasureString(text, font);

			if (align == ChartTextAlign.MiddleCenter)
			{
				// Example: a box at Left 10, Width 100 with text 40 wide gives X = 10 + 30 = 40.
				// Text larger than the box gets a negative offset and overflows evenly on both
				// sides.
				return new RectangleF(new PointF(textbox.Left + (textbox.Width - size.Width) / 2, textbox.Top + (textbox.Height - size.Height) / 2), size);
			}
			if (align == ChartTextAlign.MiddleLeft)
			{
				// The margin only shifts the text horizontally, and the vertical centering matches
				// `MiddleCenter`.
				return new RectangleF(new PointF(textbox.Left + margin, textbox.Top + (textbox.Height - size.Height) / 2), size);
			}

			// Any other alignment throws.
			throw new NotImplementedException("Need to implement more alignment types");
		}
	}
}
