// Stands in for the QuestPDF package (not served by any registry here): a small layout engine that measures the
// element tree the fluent API builds and draws it through PDFsharp, with DejaVu Sans from Debian's fonts-dejavu-core.
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Resolves every family to DejaVu Sans, in the face that matches bold and italic.</summary>
internal sealed class DejaVuFonts : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new("DejaVuSans" + (bold || italic ? "-" : "") + (bold ? "Bold" : "") + (italic ? "Oblique" : ""));

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
}

/// <summary>The state of one render: the document, the page being filled and where the flow has got to.</summary>
internal sealed class Ctx(PdfDocument pdf)
{
    private readonly XGraphics measurer =
        XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private readonly Dictionary<(double, bool, bool), XFont> fonts = [];

    public XGraphics Gfx = null!;
    public TextStyle Style = new();
    public double PageWidth, PageHeight, Top, Bottom, Y;
    public int Page, Total;

    public void NewPage()
    {
        Gfx?.Dispose();
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(PageWidth);
        page.Height = XUnit.FromPoint(PageHeight);
        Gfx = XGraphics.FromPdfPage(page);
        Y = Top;
    }

    /// <summary>Moves to a new page when a block of this height doesn't fit below the flow, unless the page is still empty.</summary>
    public double Fit(double height)
    {
        if (Y + height > Bottom && Y > Top) NewPage();
        return Y;
    }

    public double Size(TextSpanDescriptor s) => s.Size ?? Style.Size ?? 12;

    public XFont Font(TextSpanDescriptor s)
    {
        var key = (Size(s), s.IsBold, s.IsItalic);
        if (!fonts.TryGetValue(key, out var font))
            fonts[key] = font = new XFont("DejaVu Sans", key.Item1,
                (s.IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (s.IsItalic ? XFontStyleEx.Italic : XFontStyleEx.Regular));
        return font;
    }

    public double Width(string text, TextSpanDescriptor s) =>
        measurer.MeasureString(text, Font(s)).Width + text.Length * s.Spacing * Size(s);

    public static XColor Color(string? hex) =>
        XColor.FromArgb(0xFF000000 | uint.Parse((hex ?? "#000000")[1..], NumberStyles.HexNumber));
}

internal abstract class Element
{
    /// <summary>The size the element needs within the given width: its natural width and its height.</summary>
    public abstract (double W, double H) Measure(Ctx c, double width);

    /// <summary>Draws into the box it was given.</summary>
    public abstract void Draw(Ctx c, double x, double y, double width, double height);

    /// <summary>Places the element in the page flow; by default whole, on a new page when it doesn't fit.</summary>
    public virtual void Flow(Ctx c, double x, double width) => Place(c, x, width);

    protected void Place(Ctx c, double x, double width)
    {
        var height = Measure(c, width).H;
        Draw(c, x, c.Fit(height), width, height);
        c.Y += height;
    }

    /// <summary>Splits a width between constant and relative parts, with a gap between neighbours.</summary>
    protected static double[] Split(double width, IReadOnlyList<(double Size, bool Relative)> parts, double gap)
    {
        var free = width - gap * (parts.Count - 1) - parts.Where(p => !p.Relative).Sum(p => p.Size);
        var weights = parts.Where(p => p.Relative).Sum(p => p.Size);
        return parts.Select(p => p.Relative ? free * p.Size / weights : p.Size).ToArray();
    }
}

/// <summary>An empty place for one child; it lets what it holds flow across pages.</summary>
internal class Slot : Element, IContainer
{
    public Element? Child;

    public override (double W, double H) Measure(Ctx c, double width) => Child?.Measure(c, width) ?? (0, 0);
    public override void Draw(Ctx c, double x, double y, double width, double height) => Child?.Draw(c, x, y, width, height);
    public override void Flow(Ctx c, double x, double width) => Child?.Flow(c, x, width);
}

internal sealed class Padding(double left, double top, double right, double bottom) : Slot
{
    public override (double W, double H) Measure(Ctx c, double width)
    {
        var (w, h) = base.Measure(c, width - left - right);
        return (w + left + right, h + top + bottom);
    }

    public override void Draw(Ctx c, double x, double y, double width, double height) =>
        base.Draw(c, x + left, y + top, width - left - right, height - top - bottom);

    /// <summary>In the page flow the padding holds on every page the child reaches.</summary>
    public override void Flow(Ctx c, double x, double width)
    {
        c.Y += top;
        c.Top += top;
        c.Bottom -= bottom;
        base.Flow(c, x + left, width - left - right);
        c.Top -= top;
        c.Bottom += bottom;
        c.Y += bottom;
    }
}

/// <summary>Lines on the chosen edges of its box, drawn over the child without taking space; kept whole on a page.</summary>
internal sealed class Border(double left, double top, double right, double bottom) : Slot
{
    public string? Color;

    public override void Flow(Ctx c, double x, double width) => Place(c, x, width);

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        base.Draw(c, x, y, width, height);
        var color = Ctx.Color(Color);
        void Edge(double w, double x1, double y1, double x2, double y2)
        {
            if (w > 0) c.Gfx.DrawLine(new XPen(color, w), x1, y1, x2, y2);
        }
        Edge(left, x, y, x, y + height);
        Edge(top, x, y, x + width, y);
        Edge(right, x + width, y, x + width, y + height);
        Edge(bottom, x, y + height, x + width, y + height);
    }
}

/// <summary>Gives the child its natural width against the right edge.</summary>
internal sealed class AlignRight : Slot
{
    public override void Flow(Ctx c, double x, double width) => Place(c, x, width);

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        var w = Math.Min(width, base.Measure(c, width).W);
        base.Draw(c, x + width - w, y, w, height);
    }
}

/// <summary>Items one under another; in the page flow each item flows on its own, so a column spans pages.</summary>
internal sealed class ColumnElement : Element
{
    public double Gap;
    public readonly List<Slot> Items = [];

    public override (double W, double H) Measure(Ctx c, double width)
    {
        var sizes = Items.Select(i => i.Measure(c, width)).ToList();
        return (sizes.Max(s => s.W), sizes.Sum(s => s.H) + Gap * (Items.Count - 1));
    }

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        foreach (var item in Items)
        {
            var h = item.Measure(c, width).H;
            item.Draw(c, x, y, width, h);
            y += h + Gap;
        }
    }

    public override void Flow(Ctx c, double x, double width)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) c.Y += Gap;
            Items[i].Flow(c, x, width);
        }
    }
}

/// <summary>Items side by side, of constant or equal relative widths, all as tall as the tallest.</summary>
internal sealed class RowElement : Element
{
    public double Gap;
    public readonly List<(Slot Slot, double Size, bool Relative)> Items = [];

    private double[] Widths(double width) => Split(width, Items.Select(i => (i.Size, i.Relative)).ToList(), Gap);

    public override (double W, double H) Measure(Ctx c, double width)
    {
        var widths = Widths(width);
        var natural = Items.Any(i => i.Relative) ? width : widths.Sum() + Gap * (Items.Count - 1);
        return (natural, Items.Select((item, i) => item.Slot.Measure(c, widths[i]).H).Max());
    }

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        var widths = Widths(width);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(c, x, y, widths[i], height);
            x += widths[i] + Gap;
        }
    }
}

/// <summary>Cells in rows of the defined columns; in the page flow a page breaks between rows.</summary>
internal sealed class TableElement : Element
{
    public readonly List<(double Size, bool Relative)> Columns = [];
    public readonly List<Slot> Cells = [];

    private IEnumerable<Slot[]> Rows => Cells.Chunk(Columns.Count);

    private double Height(Ctx c, Slot[] row, double[] widths) => row.Select((cell, i) => cell.Measure(c, widths[i]).H).Max();

    public override (double W, double H) Measure(Ctx c, double width)
    {
        var widths = Split(width, Columns, 0);
        return (Columns.Any(k => k.Relative) ? width : widths.Sum(), Rows.Sum(r => Height(c, r, widths)));
    }

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        var widths = Split(width, Columns, 0);
        foreach (var row in Rows)
            y += DrawRow(c, row, widths, x, y);
    }

    public override void Flow(Ctx c, double x, double width)
    {
        var widths = Split(width, Columns, 0);
        foreach (var row in Rows)
        {
            var y = c.Fit(Height(c, row, widths));
            c.Y = y + DrawRow(c, row, widths, x, y);
        }
    }

    private double DrawRow(Ctx c, Slot[] row, double[] widths, double x, double y)
    {
        var height = Height(c, row, widths);
        for (var i = 0; i < row.Length; i++)
        {
            row[i].Draw(c, x, y, widths[i], height);
            x += widths[i];
        }
        return height;
    }
}

/// <summary>Spans wrapped word by word into lines as wide as the box; a line is as tall as its largest font.</summary>
internal sealed partial class TextElement : Element
{
    public readonly List<TextSpanDescriptor> Spans = [];

    private sealed record Piece(TextSpanDescriptor Span, string Text, double Width, double Trimmed);

    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Words();

    private List<List<Piece>> Lines(Ctx c, double width)
    {
        var lines = new List<List<Piece>> { new() };
        var x = 0.0;
        foreach (var span in Spans)
            foreach (Match m in Words().Matches(span.Source(c)))
            {
                var piece = new Piece(span, m.Value, c.Width(m.Value, span), c.Width(m.Value.TrimEnd(), span));
                if (x + piece.Trimmed > width && lines[^1].Count > 0)
                {
                    lines.Add([]);
                    x = 0;
                }
                lines[^1].Add(piece);
                x += piece.Width;
            }
        return lines;
    }

    private static double LineWidth(List<Piece> line) => line.Count == 0 ? 0 : line.Sum(p => p.Width) - line[^1].Width + line[^1].Trimmed;

    private (double Height, double Ascent) Metrics(Ctx c, List<Piece> line)
    {
        var fonts = line.Count > 0 ? line.Select(p => c.Font(p.Span)) : Spans.Take(1).Select(c.Font);
        return (fonts.Max(f => f.GetHeight()), fonts.Max(f => f.GetHeight() * f.CellAscent / f.CellSpace));
    }

    public override (double W, double H) Measure(Ctx c, double width)
    {
        var lines = Lines(c, width);
        return (lines.Max(LineWidth), lines.Sum(l => Metrics(c, l).Height));
    }

    public override void Draw(Ctx c, double x, double y, double width, double height)
    {
        foreach (var line in Lines(c, width))
        {
            var (lineHeight, ascent) = Metrics(c, line);
            var px = x;
            foreach (var piece in line)
            {
                var font = c.Font(piece.Span);
                var brush = new XSolidBrush(Ctx.Color(piece.Span.Color ?? c.Style.Color));
                // Letter-spaced text goes down a character at a time; other text a word at a time.
                foreach (var part in piece.Span.Spacing == 0 ? [piece.Text] : piece.Text.Select(ch => ch.ToString()))
                {
                    c.Gfx.DrawString(part, font, brush, px, y + ascent);
                    px += c.Width(part, piece.Span);
                }
            }
            y += lineHeight;
        }
    }
}
