// Stands in for the QuestPDF package (not served by any registry here): page sizes in points, drawn through
// PDFsharp by the stand-in layout engine.
namespace QuestPDF.Helpers;

public sealed class PageSize(float width, float height)
{
    internal readonly float Width = width, Height = height;
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}
