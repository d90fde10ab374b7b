using Xunit;
using Renbelia.Desktop.Services;
using Renbelia.Desktop.ViewModels;

namespace Renbelia.Tests.Desktop;

public sealed class MainViewModelTests
{
    [Fact]
    public void Start_offers_the_demo_vehicle_and_picks_it_when_no_adapter_is_usable()
    {
        var shell = new MainViewModel();
        try
        {
            var demo = Assert.Single(shell.Sources, s => s.Kind == VehicleSourceKind.Demo);
            Assert.Equal("Demo vehicle (simulated)", demo.Name);
            Assert.True(demo.IsUsable);
            // No RP1210 or J2534 adapter here, so the demo is the one selected for Connect.
            Assert.Same(demo, shell.SelectedSource);
            Assert.Equal(9, shell.Navigation.Count);
            Assert.Same(shell.ScanPage, shell.CurrentPage);
            // The compiled seed always loads; the note is handed to the Reports page with the OEM module notes.
            Assert.Matches(@"^\d+ well-known SPNs \(compiled seed\)\.", shell.ReportsPage.OemNotes);
        }
        finally
        {
            shell.Shutdown();
        }
    }
}
