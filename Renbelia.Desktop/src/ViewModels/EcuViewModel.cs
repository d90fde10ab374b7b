/*
 * Holds one ECU's display state, keyed by its source address and refreshed wholesale by
 * ApplySnapshot. Each snapshot replaces the name, identity, message count and lamp text, rebuilds
 * the fault list and recomputes the worst severity.
 */
using System.Collections.ObjectModel;
using Renbelia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Renbelia.Desktop.ViewModels;

public partial class EcuViewModel : ViewModelBase
{
    public byte SourceAddress { get; }

    [ObservableProperty] private string name;
    [ObservableProperty] private string identity;
    [ObservableProperty] private long messageCount;
    [ObservableProperty] private string lampSummary = "";
    [ObservableProperty] private FaultSeverity worstSeverity;

    public ObservableCollection<FaultViewModel> Faults { get; } = new();

    public EcuViewModel(byte sourceAddress, string name)
    {
        SourceAddress = sourceAddress;
        Name = name;
    }

    public string AddressLabel => $"SA {SourceAddress}";
    public int FaultCount => Faults.Count;
    public string FaultCountLabel => Faults.Count == 0 ? "No faults" : $"{Faults.Count} fault(s)";

    public void ApplySnapshot(EcuSnapshot snapshot)
    {
        Name = snapshot.Name;
        Identity = snapshot.Identity;
        MessageCount = snapshot.MessageCount;
        // Lamp text stays empty unless the snapshot has lamp data with at least one lamp on.
        LampSummary = snapshot.Lamps is { AnyLampOn: true } lamps ? lamps.ToString() : "";

        Faults.Clear();
        var worst = FaultSeverity.Info;
        foreach (var fault in snapshot.Faults)
        {
            Faults.Add(new FaultViewModel(fault));
            // Compares the enum's underlying values, so a higher-valued severity counts as worse.
            if (fault.Severity > worst) worst = fault.Severity;
        }
        WorstSeverity = snapshot.Faults.Count == 0 ? FaultSeverity.Info : worst;
        // FaultCount and FaultCountLabel are computed from Faults, so their change notifications
        // are raised here after the rebuild.
        OnPropertyChanged(nameof(FaultCount));
        OnPropertyChanged(nameof(FaultCountLabel));
    }
}
