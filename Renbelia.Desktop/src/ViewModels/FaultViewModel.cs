/*
 * Presents one fault snapshot as display strings and flags, reading the wrapped snapshot on each
 * property access rather than caching values.
 */
namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// ViewModel wrapper for FaultSnapshot.
/// </summary>
public sealed class FaultViewModel
{
    private readonly Services.FaultSnapshot _fault;
    
    public FaultViewModel(Services.FaultSnapshot fault)
    {
        _fault = fault;
    }
    
    /// <summary>
    /// Joins SPN and FMI into one code; for example, SPN 100 and FMI 1 give "SPN 100 FMI 1".
    /// </summary>
    public string Code => $"SPN {_fault.Spn} FMI {_fault.Fmi}";
    /// <summary>
    /// A count of zero or less gives an empty label, and 3 gives "x3".
    /// </summary>
    public string OccurrenceLabel => _fault.OccurrenceCount > 0 ? $"x{_fault.OccurrenceCount}" : "";
    public string ComponentName => _fault.ComponentName;
    public string FailureMode => _fault.Description;
    public string SuggestedAction => _fault.SuggestedAction;
    public string OemCodes => _fault.OemCodes;
    public bool HasOemCodes => !string.IsNullOrEmpty(_fault.OemCodes);
    public Services.FaultSeverity Severity => _fault.Severity;
    public bool UsesLegacyConversion => _fault.UsesLegacyConversion;
    
    /// <summary>
    /// Any severity other than Warning or Critical falls back to "INFO".
    /// </summary>
    public string SeverityLabel => _fault.Severity switch
    {
        Services.FaultSeverity.Warning => "WARN",
        Services.FaultSeverity.Critical => "STOP",
        _ => "INFO"
    };
}
