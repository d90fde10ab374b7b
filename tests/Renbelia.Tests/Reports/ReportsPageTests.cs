/*
 * Runs the whole shell: report generation is refused while disconnected, then the demo source is
 * connected. The Avalonia dispatcher is pumped until the fault, live and info pages have data, and
 * then a PDF is generated. The test checks the status text, removes the copy placed in the upload
 * queue, and checks that the PDF holds the VIN, an ECU, a fault code and a parameter name taken
 * from the pages.
 */
using Avalonia.Threading;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using UglyToad.PdfPig;
using Xunit;

namespace Renbelia.Tests.Reports;

/// <summary>
/// Tests in the same named collection run one after another, never in parallel.
/// </summary>
[Collection("Demo shell")]
public class ReportsPageTests
{
    [Fact]
    public void GenerateIsRefusedOfflineThenWritesTheDemoScanToPdf()
    {
        var shell = new MainViewModel();
        string? path = null;
        try
        {
            shell.ReportsPage.GenerateReportCommand.Execute(null);
            Assert.Equal("Connect to a vehicle before generating a report.", shell.ReportsPage.StatusMessage);
            Assert.Null(shell.ReportsPage.LastReportPath);

            shell.SelectedSource = shell.Sources.First(s => s.Kind == VehicleSourceKind.Demo);
            shell.ConnectCommand.Execute(null);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Waits for at least one active fault, at least one parameter and a reported VIN, for
            // up to 20 seconds. On timeout the loop just ends, and the checks below fail instead.
            while ((shell.FaultsPage.Active.Count == 0 || shell.LivePage.Parameters.Count == 0
                    || shell.InfoPage.Vin == "Not reported") && DateTime.UtcNow < deadline)
            {
                // With no UI loop running, RunJobs runs the work queued for the UI thread, which
                // is where the pages get filled.
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(50);
            }

            shell.ReportsPage.GenerateReportCommand.Execute(null);
            path = shell.ReportsPage.LastReportPath;
            Assert.Equal($"Report saved to {path}, and queued for upload to your account.", shell.ReportsPage.StatusMessage);

            // The upload queue holds its own copy of the report, named in its manifest.
            var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbelia", "artifacts");
            // Exactly one manifest must name the report file; it and its .data file are then
            // deleted, so the queue does not carry over between runs.
            var manifest = Assert.Single(Directory.GetFiles(queue, "*.json"), f => File.ReadAllText(f).Contains(Path.GetFileName(path)!));
            File.Delete(Path.ChangeExtension(manifest, ".data"));
            File.Delete(manifest);

            using var pdf = PdfDocument.Open(path!);
            var text = string.Concat(pdf.GetPages().Select(p => p.Text));
            Assert.Contains($"VIN: {shell.InfoPage.Vin}", text);
            Assert.Contains(shell.ScanPage.Ecus[0].Name, text);
            Assert.Contains(shell.FaultsPage.Active[0].Code, text);
            Assert.Contains(shell.LivePage.Parameters.MinBy(p => p.Name.Length)!.Name, text);
        }
        finally
        {
            shell.Shutdown();
            // The PDF in the reports folder is deleted after the shell shuts down.
            if (path is not null) File.Delete(path);
        }
    }
}
