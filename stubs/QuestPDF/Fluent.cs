// Stands in for the QuestPDF package (not served by any registry here): the fluent API that PdfReportGenerator
// calls, building a tree of elements that the small layout engine in Layout.cs measures and draws through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    static Document() => GlobalFontSettings.FontResolver = new DejaVuFonts();

    internal readonly List<PageDescriptor> Pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    /// <summary>
    /// Content flows first, adding pages as it needs them; header and footer are drawn on every page after that,
    /// once the total page count is known.
    /// </summary>
    public void GeneratePdf(string path)
    {
        using var pdf = new PdfDocument();
        var c = new Ctx(pdf);
        var first = new List<(PageDescriptor Page, int From)>();
        foreach (var page in Pages)
        {
            first.Add((page, pdf.PageCount));
            page.FlowContent(c);
        }
        c.Total = pdf.PageCount;
        for (var i = 0; i < pdf.PageCount; i++)
        {
            c.Page = i + 1;
            using (c.Gfx = XGraphics.FromPdfPage(pdf.Pages[i], XGraphicsPdfPageOptions.Append))
                first.Last(f => f.From <= i).Page.DrawFrame(c);
        }
        pdf.Save(path);
    }
}

public sealed class PageDescriptor
{
    private PageSize size = PageSizes.A4;
    private float margin;
    private TextStyle style = new();
    private readonly Slot header = new(), content = new(), footer = new();

    public void Size(PageSize pageSize) => size = pageSize;
    public void Margin(float value) => margin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => style = handler(new TextStyle());
    public IContainer Header() => header;
    public IContainer Content() => content;
    public IContainer Footer() => footer;

    private double Width => size.Width - 2 * margin;

    private void Begin(Ctx c)
    {
        c.Style = style;
        c.PageWidth = size.Width;
        c.PageHeight = size.Height;
        c.Top = margin + header.Measure(c, Width).H;
        c.Bottom = size.Height - margin - footer.Measure(c, Width).H;
    }

    internal void FlowContent(Ctx c)
    {
        Begin(c);
        c.NewPage();
        content.Flow(c, margin, Width);
        c.Gfx.Dispose();
    }

    internal void DrawFrame(Ctx c)
    {
        Begin(c);
        header.Draw(c, margin, margin, Width, c.Top - margin);
        footer.Draw(c, margin, c.Bottom, Width, size.Height - margin - c.Bottom);
    }
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Element = new();

    public void Spacing(float value) => Element.Gap = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Element.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Element = new();

    public void Spacing(float value) => Element.Gap = value;
    /// <summary>
    /// RelativeItem takes no size in this stub, so every relative item gets weight 1; QuestPDF's
    /// RelativeItem takes an optional size that defaults to 1.
    /// </summary>
    public IContainer RelativeItem() => Add(1, true);
    public IContainer ConstantItem(float width) => Add(width, false);

    private Slot Add(double size, bool relative)
    {
        var slot = new Slot();
        Element.Items.Add((slot, size, relative));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Element = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Element));

    /// <summary>Cells fill the columns left to right, a new row starting when a row is full.</summary>
    public IContainer Cell()
    {
        var slot = new Slot();
        Element.Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((width, false));
    public void RelativeColumn(float size) => table.Columns.Add((size, true));
}

public sealed class TextDescriptor
{
    internal readonly TextElement Element = new();

    public TextSpanDescriptor Span(string text) => Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(c => c.Page.ToString());
    public TextSpanDescriptor TotalPages() => Add(c => c.Total.ToString());

    private TextSpanDescriptor Add(Func<Ctx, string> source)
    {
        var span = new TextSpanDescriptor(source);
        Element.Spans.Add(span);
        return span;
    }
}

/// <summary>One run of text; what it leaves unset comes from the page's default text style.</summary>
public sealed class TextSpanDescriptor
{
    internal readonly Func<Ctx, string> Source;
    internal float? Size;
    internal string? Color;
    internal bool IsBold, IsItalic;
    /// <summary>Extra space after each character, in em of the span's size.</summary>
    internal float Spacing;

    internal TextSpanDescriptor(Func<Ctx, string> source) => Source = source;

    public TextSpanDescriptor FontSize(float value) { Size = value; return this; }
    public TextSpanDescriptor FontColor(string color) { Color = color; return this; }
    public TextSpanDescriptor Bold() { IsBold = true; return this; }
    public TextSpanDescriptor Italic() { IsItalic = true; return this; }
    public TextSpanDescriptor LetterSpacing(float value) { Spacing = value; return this; }
}

public static class FluentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Pages.Add(page);
    }

    public static TextStyle FontSize(this TextStyle style, float value) { style.Size = value; return style; }
    public static TextStyle FontColor(this TextStyle style, string color) { style.Color = color; return style; }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);
    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);
    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);
    public static IContainer PaddingRight(this IContainer container, float value) => Pad(container, 0, 0, value, 0);
    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

    /// <summary>
    /// BorderColor casts its container to the Border made here, so in this stub it only works
    /// straight after Border, BorderTop or BorderBottom and throws on any other container, whereas
    /// QuestPDF accepts it on any container.
    /// </summary>
    public static IContainer Border(this IContainer container, float width) => Set(container, new Border(width, width, width, width));
    public static IContainer BorderTop(this IContainer container, float width) => Set(container, new Border(0, width, 0, 0));
    public static IContainer BorderBottom(this IContainer container, float width) => Set(container, new Border(0, 0, 0, width));

    /// <summary>Colours the border that the container is.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((Border)container).Color = color;
        return container;
    }

    public static IContainer AlignRight(this IContainer container) => Set(container, new AlignRight());

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Set(container, column.Element);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Set(container, row.Element);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Set(container, table.Element);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        Set(container, descriptor.Element);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Set(container, descriptor.Element);
    }

    private static IContainer Pad(IContainer container, double left, double top, double right, double bottom) =>
        Set(container, new Padding(left, top, right, bottom));

    /// <summary>
    /// A second element set on the same container silently replaces the first in this stub, while
    /// QuestPDF throws when a single-child container is given more than one child.
    /// </summary>
    private static T Set<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }
}
