using System.Diagnostics;
using Avalonia.Threading;
using Renbelia.Cloud;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;
using Renbelia.Stubs.Cloud;
using Xunit;

namespace Renbelia.Tests.Desktop;

/// <summary>
/// The Account page and the shell's job capture, with HYPERDIAG_API at the running stand-in. Both
/// keep their state under LocalApplicationData (XDG_DATA_HOME here), so they share the cloud tests'
/// collection, which runs on its own.
/// </summary>
[Collection("Cloud")]
public sealed class AccountPageTests : IDisposable
{
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _api = Environment.GetEnvironmentVariable("HYPERDIAG_API");
    private readonly string _dir = Directory.CreateTempSubdirectory("renbelia-account-").FullName;
    private readonly CloudStandIn _server;

    public AccountPageTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "local")).FullName);
        _server = new CloudStandIn(0, Path.Combine(_dir, "server"));
        Environment.SetEnvironmentVariable("HYPERDIAG_API", _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("HYPERDIAG_API", _api);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task AnEnteredKeyIsRefusedWithTheServersMessageAndTheCardStaysNotActivated()
    {
        var page = new AccountPageViewModel();
        Assert.Equal("Not activated", page.StatusLine);

        Assert.False(page.Commands(null, null));                   // Enter with an empty box is not used
        page.LicenseKeyInput = "RNB-1234-5678";
        Assert.True(page.Commands(null, null));                    // Enter activates the key
        while (page.ActivateCommand.IsRunning) await Task.Delay(10);

        Assert.Equal("This stand-in does not issue licences.", page.Message);
        Assert.Equal("Not activated", page.StatusLine);
        Assert.False(page.IsActivated);
        Assert.False(page.IsBusy);
        Assert.Equal("RNB-1234-5678", page.LicenseKeyInput);      // kept for correction
        Assert.Equal(EntitlementStatus.NotActivated, LicenseState.Load("renbelia").Evaluate(DateTimeOffset.UtcNow));
        Assert.Equal(1, _server.RequestCount);
    }

    [Fact]
    public void ADisconnectAfterADemoScanQueuesTheJobAndTheStatusCountsIt()
    {
        var shell = new MainViewModel();
        try
        {
            shell.SelectedSource = shell.Sources.Single(s => s.Kind == VehicleSourceKind.Demo);
            shell.ConnectCommand.Execute(null);
            Assert.True(shell.IsConnected, shell.StatusText);

            // The session posts its updates to the UI thread; run them until controllers have answered.
            var clock = Stopwatch.StartNew();
            while (shell.ScanPage.Ecus.Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.NotEmpty(shell.ScanPage.Ecus);

            shell.DisconnectCommand.Execute(null);

            // No licence, so no token: the job waits in the outbox and nothing is sent.
            var job = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "local", "Renbelia", "pending"), "*.json"));
            Assert.Contains("\"Scans\"", File.ReadAllText(job));
            Assert.Equal("1 item(s) waiting for a connection", shell.SyncStatus);
            Assert.Equal(0, _server.RequestCount);
        }
        finally
        {
            shell.Shutdown();
        }
    }
}
