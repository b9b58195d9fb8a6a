// Plain stand-in for the ATAS trading platform's rendering (OFT) and utility namespaces (not
// served by any registry), holding only the members the strategy in src/ calls. No renderer is
// rebuilt: RenderContext keeps what was drawn so a host or a test can print or read it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OFT.Rendering.Tools;

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string name, float size)
        {
            Size = size;
        }

        public float Size { get; }
    }

    public class RenderPen
    {
        public RenderPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
    }
}

namespace OFT.Rendering.Settings
{
    public enum LineDashStyle
    {
        Solid,
        Dash,
    }
}

namespace OFT.Rendering.Context
{
    public enum DrawKind
    {
        Text,
        FillRectangle,
        Rectangle,
        Line,
    }

    /// <summary>
    /// One drawing call. Bounds is the rectangle drawn or filled, the measured box of a text, or the
    /// box around a line; Points holds a line's start and end; PenWidth is 0 for fills and text.
    /// </summary>
    public sealed record DrawCall(DrawKind Kind, string Text, Color Color, Rectangle Bounds, Point[] Points, float PenWidth);

    public class RenderContext
    {
        private readonly List<DrawCall> calls = new List<DrawCall>();

        public IReadOnlyList<DrawCall> Calls => calls;

        public IEnumerable<string> Texts => calls.Where(c => c.Kind == DrawKind.Text).Select(c => c.Text);

        public void DrawString(string text, RenderFont font, Color color, int x, int y)
        {
            calls.Add(new DrawCall(DrawKind.Text, text, color, new Rectangle(new Point(x, y), MeasureString(text, font)), null, 0f));
        }

        /// <summary>Approximate: each character is 0.6 of the font size wide, a line 1.4 of it high.</summary>
        public Size MeasureString(string text, RenderFont font)
        {
            if (font == null)
                throw new ArgumentNullException(nameof(font));
            int width = (int)Math.Ceiling((text?.Length ?? 0) * font.Size * 0.6f);
            return new Size(width, (int)Math.Ceiling(font.Size * 1.4f));
        }

        public void FillRectangle(Color color, Rectangle rectangle)
        {
            calls.Add(new DrawCall(DrawKind.FillRectangle, null, color, rectangle, null, 0f));
        }

        public void DrawRectangle(RenderPen pen, Rectangle rectangle)
        {
            calls.Add(new DrawCall(DrawKind.Rectangle, null, pen.Color, rectangle, null, pen.Width));
        }

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2)
        {
            Rectangle box = Rectangle.FromLTRB(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
            calls.Add(new DrawCall(DrawKind.Line, null, pen.Color, box, new[] { new Point(x1, y1), new Point(x2, y2) }, pen.Width));
        }
    }
}

namespace OFT.Rendering.Settings.Legacy
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace OFT.Attributes.Editors
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Utils.Common
{
    internal static class NamespacePlaceholder
    {
    }
}
