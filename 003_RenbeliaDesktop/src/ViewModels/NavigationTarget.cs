namespace Renbelia.Desktop.ViewModels;

/// <summary>The pages of the navigation rail, in rail order.</summary>
public enum NavigationTarget
{
    VehicleScan,
    VehicleInfo,
    FaultCodes,
    LiveData,
    Aftertreatment,
    Service,
    Calibration,
    Reports,
    Account,
}
