// Stands in for the QuestPDF package (not served by any registry here): the infrastructure types that
// PdfReportGenerator names. The layout engine behind them (Layout.cs) draws through PDFsharp.
namespace QuestPDF.Infrastructure;

/// <summary>A slot that one element is placed into; the fluent extensions in QuestPDF.Fluent fill it.</summary>
public interface IContainer;

/// <summary>The document being described; pages are added with the Page extension.</summary>
public interface IDocumentContainer;

/// <summary>A text style: what a span leaves unset falls back to it.</summary>
public sealed class TextStyle
{
    internal float? Size;
    internal string? Color;
}
