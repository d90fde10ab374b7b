/*
 * Connects the shell to the demo vehicle or to a saved trace, then checks what the Live Data and
 * Aftertreatment pages show, along with CSV logging. No UI loop runs in these tests, so PumpUntil
 * runs the dispatcher's queued jobs on the test thread while the session produces data. Every test
 * shuts the shell down in finally so its session stops.
 */
using Avalonia.Threading;
using Xunit;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using Renbelia.Simulator;

namespace Renbelia.Tests.Desktop;

/// <summary>Live Data, Aftertreatment and saved traces, through ScanSession and the pages as
/// MainViewModel joins them. Session events reach the pages through the dispatcher, pumped here.</summary>
public sealed class LivePagesTests
{
    private static MainViewModel Connect(Func<VehicleSource, bool> pick)
    {
        // Each call builds a fresh shell. If connecting fails, StatusText becomes the assertion
        // message.
        var shell = new MainViewModel();
        shell.SelectedSource = shell.Sources.First(pick);
        shell.ConnectCommand.Execute(null);
        Assert.True(shell.IsConnected, shell.StatusText);
        return shell;
    }

    /// <summary>Pumps the dispatcher until <paramref name="done"/> holds or ten seconds pass.</summary>
    private static void PumpUntil(Func<bool> done)
    {
        // Timing out returns quietly; the assertions that follow report what is missing.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until && !done())
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void Demo_live_parameters_get_values_a_moving_range_and_the_header_gauges()
    {
        var shell = Connect(s => s.Kind == VehicleSourceKind.Demo);
        try
        {
            // The ?. makes the value null until SPN 190 appears, and null > 3 is false, so pumping
            // continues. More than three spark samples means several pushes have arrived.
            PumpUntil(() => shell.LivePage.Parameters.FirstOrDefault(p => p.Spn == 190)?.Spark.Count > 3);

            Assert.False(shell.LivePage.IsEmpty);
            var rpm = shell.LivePage.Parameters.Single(p => p.Spn == 190);
            Assert.Equal("Engine Speed", rpm.Name);
            Assert.EndsWith(" rpm", rpm.Value);
            // The demo engine sweeps 900..1400 rpm, so a few pushes give a range, not one reading.
            var range = rpm.MinMax.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The second and fourth whitespace-separated tokens of MinMax are parsed as numbers,
            // and the first must be lower, so a single repeated reading would fail.
            Assert.True(double.Parse(range[1]) < double.Parse(range[3]), rpm.MinMax);
            Assert.EndsWith(" rpm", shell.EngineSpeed);
        }
        finally
        {
            shell.Shutdown();
        }
    }

    [Fact]
    public void Rec_then_stop_writes_a_csv_holding_the_live_parameters()
    {
        var shell = Connect(s => s.Kind == VehicleSourceKind.Demo);
        string? file = null;
        try
        {
            PumpUntil(() => shell.LivePage.Parameters.Count > 0);
            // The first toggle starts the log. The second, made after more samples arrive, stops
            // it and writes the file.
            shell.LivePage.ToggleLoggingCommand.Execute(null);
            Assert.True(shell.LivePage.IsLogging);
            PumpUntil(() => shell.LivePage.Parameters.FirstOrDefault(p => p.Spn == 190)?.Spark.Count > 4);
            shell.LivePage.ToggleLoggingCommand.Execute(null);

            Assert.False(shell.LivePage.IsLogging);
            Assert.StartsWith("Saved ", shell.LivePage.LogStatus);
            // The path is whatever follows the first " to " in the status. Splitting into at most
            // two parts keeps a path that itself contains " to " whole.
            file = shell.LivePage.LogStatus!.Split(" to ", 2)[1];
            var lines = File.ReadAllLines(file);
            Assert.StartsWith("Time (s),", lines[0]);
            Assert.Contains("Engine Speed (rpm)", lines[0]);
            // A header plus at least two data rows.
            Assert.True(lines.Length > 2);
        }
        finally
        {
            shell.Shutdown();
            // file is still null if the test failed before the log was saved, and then nothing is
            // deleted.
            if (file is not null) File.Delete(file);
        }
    }

    [Fact]
    public void Aftertreatment_page_gets_its_parameters_and_the_regeneration_status()
    {
        var shell = Connect(s => s.Kind == VehicleSourceKind.Demo);
        try
        {
            // Waits for both SPN 3719 and a status starting with DPF, since they may arrive at
            // different times.
            PumpUntil(() => shell.AftertreatmentPage.Parameters.Any(p => p.Spn == 3719)
                            && shell.AftertreatmentPage.RegenStatus.StartsWith("DPF"));

            Assert.False(shell.AftertreatmentPage.IsEmpty);
            Assert.All(shell.AftertreatmentPage.Parameters, p => Assert.Equal("Aftertreatment", p.System));
            Assert.Contains(shell.AftertreatmentPage.Parameters, p => p.Name.EndsWith("Soot Load"));
            // The demo's DPF control frame says: regeneration needed (moderate), neither regeneration running.
            Assert.Equal("DPF regeneration needed - moderate; passive regen not active, active regen not active",
                shell.AftertreatmentPage.RegenStatus);
        }
        finally
        {
            shell.Shutdown();
        }
    }

    [Fact]
    public void A_saved_trace_under_the_traces_folder_is_offered_and_replays()
    {
        // The trace is written under the user profile where the shell offers saved traces; the
        // Guid in its name keeps it apart from any other file there.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Renbelia", "traces");
        Directory.CreateDirectory(folder);
        var name = $"livepages-test-{Guid.NewGuid():N}";
        var path = Path.Combine(folder, name + ".abt");
        SyntheticTrace.Write(path, new SyntheticJ1939Bus(), TimeSpan.FromSeconds(20));
        MainViewModel? shell = null;
        try
        {
            // The shell is built after the file exists, so its source list includes it. Matching
            // on TracePath picks this trace and no other.
            shell = Connect(s => s.Kind == VehicleSourceKind.Trace && s.TracePath == path);
            Assert.Equal($"Trace: {name}", shell.SelectedSource!.Name);
            PumpUntil(() => shell.ScanPage.Ecus.Count > 0 && shell.LivePage.Parameters.Count > 0);

            Assert.NotEmpty(shell.ScanPage.Ecus);
            Assert.Contains(shell.LivePage.Parameters, p => p.Spn == 190);
        }
        finally
        {
            // shell stays null if Connect threw. The trace file is removed either way.
            shell?.Shutdown();
            File.Delete(path);
        }
    }
}
