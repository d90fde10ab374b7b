/*
 * Keeps a running list of controllers across scan sweeps, keyed by source address, plus a one-line
 * summary. Apply merges each sweep into that list and then recounts; Clear empties it and restores
 * the connect prompt.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

public sealed partial class VehicleScanPageViewModel : PageViewModel
{
    [ObservableProperty]
    public partial string Summary { get; set; } = "Connect to a vehicle to begin";

    public ObservableCollection<EcuViewModel> Ecus { get; } = [];

    public override NavigationTarget Target => NavigationTarget.VehicleScan;

    /// <summary>
    /// Merges a scan sweep into the controller list: known controllers are updated, new ones
    /// are added, and the summary line is refreshed.
    /// </summary>
    public void Apply(IReadOnlyList<EcuSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            // Linear lookup by source address, so a controller seen again is updated rather than
            // duplicated. Controllers missing from a sweep stay listed.
            var existing = Ecus.FirstOrDefault(e => e.SourceAddress == snapshot.SourceAddress);
            if (existing is null)
            {
                // New rows start with only the address and name, then are filled by the same
                // ApplySnapshot call as existing rows.
                existing = new EcuViewModel(snapshot.SourceAddress, snapshot.Name);
                Ecus.Add(existing);
            }

            existing.ApplySnapshot(snapshot);
        }

        // Totals faults over every listed controller, including those absent from this sweep.
        var faultCount = Ecus.Sum(e => e.FaultCount);
        // Three controllers with 2, 0 and 1 faults read "3 controllers · 3 active fault(s)".
        Summary = Ecus.Count == 0
            ? "Scanning…"
            : $"{Ecus.Count} controllers · {faultCount} active fault(s)";
    }

    public void Clear()
    {
        Ecus.Clear();
        Summary = "Connect to a vehicle to begin";
    }
}
