/*
 * Renders a sample report padded with 120 live readings to PDF and reads each page's text back
 * with PdfPig. This checks that content flows onto further pages, each carrying the VIN header and
 * an "n / total" page number.
 */
using Renbelia.Desktop.Services.Reporting;
using UglyToad.PdfPig;
using Xunit;

namespace Renbelia.Tests.Reports;

public class PdfReportGeneratorTests
{
    /// <summary>Writes the report into a folder that doesn't exist yet and reads back each page's text.</summary>
    private static List<string> Render(ReportData data)
    {
        // The folder does not exist yet, so Generate must create it. The GUID in N format keeps
        // each call's folder separate.
        var folder = Path.Combine(Path.GetTempPath(), "renbelia-report-" + Guid.NewGuid().ToString("N"));
        try
        {
            PdfReportGenerator.Generate(data, Path.Combine(folder, "report.pdf"));
            using var pdf = PdfDocument.Open(Path.Combine(folder, "report.pdf"));
            return pdf.GetPages().Select(p => p.Text).ToList();
        }
        finally
        {
            // If Generate fails before the folder exists, there is nothing to delete.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void LongReportFlowsOntoFurtherPagesEachWithHeaderAndPageNumber()
    {
        var sample = SampleReport.Build();
        var readings = Enumerable.Range(1, 120).Select(i => new ReportParameter($"Reading {i}", $"{i} kPa", "Engine")).ToList();

        // The with-expression copies the sample and replaces only its live parameters.
        var pages = Render(sample with { LiveParameters = readings });

        Assert.True(pages.Count > 2);
        for (var i = 0; i < pages.Count; i++)
        {
            Assert.Contains("VIN: 1XKAD49X0MJ000000", pages[i]);
            Assert.Contains($"{i + 1} / {pages.Count}", pages[i]);
        }
        Assert.Contains("SPN 3251 FMI 2", string.Concat(pages));
        // The last reading lands on the last page, so rows run onto later pages in order.
        Assert.Contains("Reading 120", pages[^1]);
    }
}
