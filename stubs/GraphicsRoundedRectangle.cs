// Stand-in for Graphics.FillRoundedRectangle and DrawRoundedRectangle (RectangleF, SizeF), which .NET 9
// added and net48 lacks: the same outline .NET 9 builds (four corner arcs of the given size), handed on
// to the framework's FillPath / DrawPath.
using System.Drawing.Drawing2D;

namespace System.Drawing;

internal static class GraphicsRoundedRectangleExtensions
{
    extension(Graphics graphics)
    {
        public void FillRoundedRectangle(Brush brush, RectangleF rect, SizeF radius)
        {
            using var path = RoundedRectangle(rect, radius);
            graphics.FillPath(brush, path);
        }

        public void DrawRoundedRectangle(Pen pen, RectangleF rect, SizeF radius)
        {
            using var path = RoundedRectangle(rect, radius);
            graphics.DrawPath(pen, path);
        }
    }

    private static GraphicsPath RoundedRectangle(RectangleF rect, SizeF radius)
    {
        var path = new GraphicsPath();
        if (radius.Width <= 0 || radius.Height <= 0)
        {
            path.AddRectangle(rect);
            return path;
        }

        path.StartFigure();
        path.AddArc(rect.Right - radius.Width, rect.Top, radius.Width, radius.Height, -90f, 90f);
        path.AddArc(rect.Right - radius.Width, rect.Bottom - radius.Height, radius.Width, radius.Height, 0f, 90f);
        path.AddArc(rect.Left, rect.Bottom - radius.Height, radius.Width, radius.Height, 90f, 90f);
        path.AddArc(rect.Left, rect.Top, radius.Width, radius.Height, 180f, 90f);
        path.CloseFigure();
        return path;
    }
}
