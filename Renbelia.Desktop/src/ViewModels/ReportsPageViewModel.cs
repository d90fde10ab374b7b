/*
 * Turns report generation into a command that calls a shell-supplied delegate, shows its message,
 * and remembers the path of the last successful report so a second command can open it with the
 * operating system's associated viewer.
 */
using System;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Renbelia.Desktop.ViewModels {
    /// <summary>
    /// Result of generating a PDF diagnostic report.
    /// </summary>
    public sealed record ReportOutcome(bool Success, string Message, string Path);

    /// <summary>
    /// Generates a PDF diagnostic report and opens the last one made.
    /// </summary>
    public sealed partial class ReportsPageViewModel : PageViewModel {
        public override NavigationTarget Target => NavigationTarget.Reports;

        [ObservableProperty] private bool isConnected;
        [ObservableProperty] private string? statusMessage;
        [ObservableProperty] private string? lastReportPath;
        [ObservableProperty] private string? oemNotes = "No OEM modules loaded.";

        public string Info =>
            "A diagnostic report captures the current scan - controllers, active and stored " +
            "faults, and a live snapshot - as a PDF. It is also queued for upload to your " +
            "Renmevia account, and appears in the panel once this machine finds a " +
            "connection. Session traces are written automatically to %USERPROFILE%\\Renbelia\\traces.";

        public Func<ReportOutcome>? Generator { get; set; }

        [RelayCommand]
        private void GenerateReport() {
            if (Generator == null) return;
            var (ok, message, path) = Generator();
            StatusMessage = message;
            // A failed run leaves the earlier path in place, so Open still shows the previous
            // report.
            if (ok) LastReportPath = path;
        }

        [RelayCommand]
        private void OpenReport() {
            // Does nothing when no report was made yet or the file has since been removed.
            if (string.IsNullOrWhiteSpace(LastReportPath) || !File.Exists(LastReportPath)) return;
            // UseShellExecute lets the shell pick the program registered for the file type.
            Process.Start(new ProcessStartInfo(LastReportPath) { UseShellExecute = true });
        }
    }
}
