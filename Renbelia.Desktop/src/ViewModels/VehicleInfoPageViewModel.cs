using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// One controller row on the Vehicle page, with whatever identification the controller reported.
/// </summary>
public sealed class EcuInfoRowViewModel
{
    private readonly EcuSnapshot source;

    public EcuInfoRowViewModel(EcuSnapshot ecu) => source = ecu;

    public string Address => $"SA {source.SourceAddress}";

    public string Name => source.Name;

    public string? Component => source.Component;

    public string? Software => source.Software;

    /// <summary>Calibration identifiers, space-separated on one line.</summary>
    public string? Calibrations => source.Calibrations.Count > 0
        ? string.Join("   ", source.Calibrations)
        : null;

    public string? Readiness => source.Readiness;

    /// <summary>
    /// Whitespace-only values count as absent, so such rows hide that field.
    /// </summary>
    public bool HasComponent => !string.IsNullOrWhiteSpace(source.Component);

    public bool HasSoftware => !string.IsNullOrWhiteSpace(source.Software);

    public bool HasCalibrations => source.Calibrations.Count > 0;

    public bool HasReadiness => !string.IsNullOrWhiteSpace(source.Readiness);

    public bool HasAnyDetail => HasComponent || HasSoftware || HasCalibrations || HasReadiness;
}

/// <summary>
/// The Vehicle page: the VIN plus <see cref="Controllers"/>, the responding controllers and
/// their identification, ordered by source address.
/// </summary>
public sealed partial class VehicleInfoPageViewModel : PageViewModel
{
    [ObservableProperty]
    public partial string Vin { get; set; } = "Not reported";

    public ObservableCollection<EcuInfoRowViewModel> Controllers { get; } = [];

    [ObservableProperty]
    public partial bool IsEmpty { get; set; } = true;

    public override NavigationTarget Target => NavigationTarget.VehicleInfo;

    public void Apply(IReadOnlyList<EcuSnapshot> snapshots)
    {
        // Rebuilt from scratch each time, unlike the scan page, so controllers absent from this
        // sweep drop off.
        Controllers.Clear();
        // Ordered by source address, e.g. 0, 3, 11, regardless of response order.
        foreach (var snapshot in snapshots.OrderBy(e => e.SourceAddress))
        {
            Controllers.Add(new EcuInfoRowViewModel(snapshot));
        }

        IsEmpty = Controllers.Count == 0;
    }

    /// <summary>The page's VIN heading — "Not reported" when the vehicle withheld it.</summary>
    public void SetVin(string? vin)
    {
        // Blank or whitespace VINs read as withheld.
        Vin = string.IsNullOrWhiteSpace(vin) ? "Not reported" : vin!;
    }

    public void Clear()
    {
        Controllers.Clear();
        Vin = "Not reported";
        IsEmpty = true;
    }
}
