/*
 * Renders a `ReportData` snapshot into a PDF file with QuestPDF. `Generate` defines one A4 page
 * template whose header, content and footer slots are filled by private helpers. QuestPDF repeats
 * the header and footer on every page and flows the content onto as many pages as it needs. The
 * content stacks three summary cards, a controller table, a card for each fault and a parameter
 * table, each shown only when it has something to show. All helpers share the colour constants and
 * the `HeaderRow`/`Cell` styling, so every table looks the same.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Renbelia.Desktop.Services.Reporting;

/// <summary>
/// Renders <see cref="ReportData"/> to a PDF with QuestPDF. Colour is reserved for severity and the cyan brand
/// accent; the rest is ink.
/// </summary>
public static class PdfReportGenerator
{
    private const string Ink = "#12151A";
    private const string Muted = "#5A6675";
    private const string Line = "#E2E6EB";
    private const string Cyan = "#0F8E80";
    private const string Critical = "#C62828";
    private const string Warning = "#B7791F";

    public static void Generate(ReportData data, string path)
    {
        // Creates the output folder before writing, so a path into a new folder works;
        // `CreateDirectory` does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                // Every `Text` on the page starts at 9 pt in the ink colour unless a helper
                // overrides size or colour.
                page.DefaultTextStyle(t => t.FontSize(9).FontColor(Ink));

                // Header and footer slots are repeated on each page, so they can only show
                // report-wide data, never per-section content.
                page.Header().Element(c => Header(c, data));
                page.Content().Element(c => Content(c, data));
                // `Footer` takes no report data, so it is passed as a method group.
                page.Footer().Element(Footer);
            });
        }).GeneratePdf(path);
    }

    private static void Header(IContainer container, ReportData data)
    {
        container.BorderBottom(1).BorderColor(Line).PaddingBottom(10).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("RENBELIA").FontSize(18).Bold().FontColor(Ink).LetterSpacing(0.15f);
                col.Item().Text("Heavy-Duty Diagnostic Report").FontSize(10).FontColor(Cyan);
            });
            row.ConstantItem(220).AlignRight().Column(col =>
            {
                // "f" gives the long date with a short time, converted to the local time zone of
                // the machine that renders the report.
                col.Item().Text(data.GeneratedAt.LocalDateTime.ToString("f")).FontColor(Muted);
                col.Item().Text($"Source: {data.SourceName}").FontColor(Muted);
                // The VIN line is left out entirely when the VIN is null, empty or whitespace,
                // rather than printing an empty label.
                if (!string.IsNullOrWhiteSpace(data.Vin)) col.Item().Text($"VIN: {data.Vin}").FontColor(Muted);
            });
        });
    }

    private static void Content(IContainer container, ReportData data)
    {
        container.PaddingVertical(12).Column(col =>
        {
            // Vertical gap of 14 pt between each stacked section.
            col.Spacing(14);

            col.Item().Row(row =>
            {
                row.Spacing(10);
                Stat(row, "CONTROLLERS", data.ControllerCount.ToString(), Ink);
                // The active count turns to the critical colour only when it is above zero; the
                // stored count stays muted at any value.
                Stat(row, "ACTIVE FAULTS", data.ActiveCount.ToString(), data.ActiveCount > 0 ? Critical : Ink);
                Stat(row, "STORED FAULTS", data.StoredCount.ToString(), Muted);
            });

            col.Item().Element(c => ControllerTable(c, data.Controllers));

            if (data.ActiveFaults.Count > 0)
                col.Item().Element(c => FaultTable(c, "Active Trouble Codes", data.ActiveFaults, active: true));

            if (data.StoredFaults.Count > 0)
                col.Item().Element(c => FaultTable(c, "Stored (Previously Active) Trouble Codes", data.StoredFaults, active: false));

            // When both fault lists are empty this sentence takes the place of both fault
            // sections.
            if (data.ActiveFaults.Count == 0 && data.StoredFaults.Count == 0)
                col.Item().Text("No active or stored diagnostic trouble codes were reported.").FontColor(Muted);

            if (data.LiveParameters.Count > 0)
                col.Item().Element(c => ParameterTable(c, data.LiveParameters));
        });
    }

    /// <summary>
    /// Each card is a `RelativeItem`, so the three calls from `Content` split the row width
    /// equally.
    /// </summary>
    private static void Stat(RowDescriptor row, string label, string value, string color) =>
        row.RelativeItem().Border(1).BorderColor(Line).Padding(10).Column(col =>
        {
            col.Item().Text(label).FontSize(8).FontColor(Muted).LetterSpacing(0.1f);
            col.Item().Text(value).FontSize(18).Bold().FontColor(color);
        });

    private static void ControllerTable(IContainer container, IReadOnlyList<ReportEcu> ecus)
    {
        container.Column(col =>
        {
            col.Item().PaddingBottom(6).Text("Controllers Discovered").FontSize(11).Bold();
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    // Address and fault count get fixed widths; name and identity share the
                    // remaining width 3:3, that is equally.
                    c.ConstantColumn(60);
                    c.RelativeColumn(3);
                    c.RelativeColumn(3);
                    c.ConstantColumn(80);
                });
                // Table cells fill left to right, so the four header labels and the four cells per
                // controller must match the four columns, or every later row shifts.
                HeaderRow(table, "Address", "Controller", "Identity", "Faults");
                foreach (var ecu in ecus)
                {
                    Cell(table, ecu.Address);
                    Cell(table, ecu.Name);
                    // A controller with no identity shows a dash instead of an empty cell.
                    Cell(table, ecu.Identity ?? "-");
                    Cell(table, ecu.FaultCount.ToString());
                }
            });
        });
    }

    private static void FaultTable(IContainer container, string title, IReadOnlyList<ReportFault> faults, bool active)
    {
        container.Column(col =>
        {
            col.Item().PaddingBottom(6).Text(title).FontSize(11).Bold().FontColor(active ? Critical : Muted);

            foreach (var fault in faults)
            {
                // Each fault is drawn as a bordered card rather than a table row, so that the
                // multi-line description fits.
                col.Item().PaddingBottom(6).Border(1).BorderColor(Line).Padding(9).Column(inner =>
                {
                    inner.Item().Row(row =>
                    {
                        // Severity is matched by substring on the upper-cased text. For example,
                        // "Critical" contains CRIT and shows STOP in the critical colour,
                        // "Warning" shows WARN, and any other value shows INFO in the accent
                        // colour.
                        var sev = fault.Severity.ToUpperInvariant();
                        var sevColor = sev.Contains("CRIT") ? Critical : sev.Contains("WARN") ? Warning : Cyan;
                        row.ConstantItem(46).Text(sev.Contains("CRIT") ? "STOP" : sev.Contains("WARN") ? "WARN" : "INFO")
                            .FontSize(8).Bold().FontColor(sevColor);
                        row.RelativeItem().Text(fault.Component).Bold();
                        row.ConstantItem(120).AlignRight().Text(fault.Code).FontColor(Muted);
                    });
                    inner.Item().PaddingTop(2).Text(t =>
                    {
                        // The spans are separated by three spaces. Occurrence and OEM codes are
                        // skipped when they are null or empty, so no gap is left behind.
                        t.Span(fault.Ecu + "   ").FontSize(8).FontColor(Muted);
                        if (!string.IsNullOrEmpty(fault.Occurrence)) t.Span(fault.Occurrence + "   ").FontSize(8).FontColor(Muted);
                        if (!string.IsNullOrEmpty(fault.OemCodes)) t.Span(fault.OemCodes).FontSize(8).FontColor(Cyan);
                    });
                    inner.Item().PaddingTop(3).Text(fault.FailureMode).FontColor(Ink);
                    // Suggested actions are printed only on active-fault cards; stored faults
                    // never show them.
                    if (active && !string.IsNullOrWhiteSpace(fault.SuggestedAction))
                        inner.Item().Text(fault.SuggestedAction).FontSize(8).Italic().FontColor(Muted);
                });
            }
        });
    }

    private static void ParameterTable(IContainer container, IReadOnlyList<ReportParameter> parameters)
    {
        container.Column(col =>
        {
            col.Item().PaddingBottom(6).Text("Live Parameter Snapshot").FontSize(11).Bold();
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    // Only the value column has a fixed width; name and system split the rest 3:2.
                    c.RelativeColumn(3);
                    c.ConstantColumn(110);
                    c.RelativeColumn(2);
                });
                HeaderRow(table, "Parameter", "Value", "System");
                foreach (var p in parameters)
                {
                    Cell(table, p.Name);
                    Cell(table, p.Value);
                    Cell(table, p.System);
                }
            });
        });
    }

    /// <summary>
    /// One header cell is made per label, so each caller must pass exactly as many labels as its
    /// table has columns.
    /// </summary>
    private static void HeaderRow(TableDescriptor table, params string[] headers)
    {
        foreach (var header in headers)
            table.Cell().BorderBottom(1).BorderColor(Line).PaddingVertical(4).PaddingRight(6)
                .Text(header).FontSize(8).Bold().FontColor(Muted);
    }

    /// <summary>
    /// Same border and padding as `HeaderRow`, so body rows line up under the headers.
    /// </summary>
    private static void Cell(TableDescriptor table, string text) =>
        table.Cell().BorderBottom(1).BorderColor(Line).PaddingVertical(4).PaddingRight(6).Text(text);

    private static void Footer(IContainer container) =>
        container.BorderTop(1).BorderColor(Line).PaddingTop(6).Row(row =>
        {
            row.RelativeItem().Text("Generated by Renbelia 1.0. Not a substitute for OEM service information.").FontSize(8).FontColor(Muted);
            row.ConstantItem(90).AlignRight().Text(t =>
            {
                // QuestPDF fills in the page number and page total at render time, giving for
                // example "2 / 5".
                t.CurrentPageNumber().FontSize(8).FontColor(Muted);
                t.Span(" / ").FontSize(8).FontColor(Muted);
                t.TotalPages().FontSize(8).FontColor(Muted);
            });
        });
}
