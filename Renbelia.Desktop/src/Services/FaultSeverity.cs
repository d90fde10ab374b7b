namespace Renbelia.Desktop.Services;

/// <summary>How serious a fault is, ordered from least to most serious (callers compare with &gt;).</summary>
public enum FaultSeverity
{
    Info,
    Warning,
    Critical,
}
