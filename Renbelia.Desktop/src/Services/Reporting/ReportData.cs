namespace Renbelia.Desktop.Services.Reporting;

/// <summary>One controller line for the report's scan summary.</summary>
public sealed record ReportEcu(string Address, string Name, string Identity, int FaultCount, string Lamps);

/// <summary>A fault line — native DTC or J1939 DM1 — flattened for printing.</summary>
public sealed record ReportFault(
    string Ecu,
    string Code,
    string Component,
    string FailureMode,
    string Occurrence,
    string OemCodes,
    string Severity,
    string SuggestedAction);

/// <summary>
/// One live reading as display strings; Value already carries its unit, so the report prints it as
/// given.
/// </summary>
public sealed record ReportParameter(string Name, string Value, string System);

/// <summary>
/// Everything one diagnostic-report export needs, in plain display strings.
/// Severity is a string here ("Critical" / "Warning" / "Info").
/// </summary>
public sealed record ReportData
{
    /// <summary>
    /// Required members must be set by any initializer, so a report cannot be built with a missing
    /// section; empty lists are allowed.
    /// </summary>
    public required DateTimeOffset GeneratedAt { get; init; }
    public required string SourceName { get; init; }
    /// <summary>Adapter VIN, or null when the adapter/vehicle didn't report one.</summary>
    public string? Vin { get; init; }
    public required IReadOnlyList<ReportEcu> Controllers { get; init; }
    public required IReadOnlyList<ReportFault> ActiveFaults { get; init; }
    public required IReadOnlyList<ReportFault> StoredFaults { get; init; }
    /// <summary>Snapshot of live readings at export time.</summary>
    public required IReadOnlyList<ReportParameter> LiveParameters { get; init; }

    /// <summary>
    /// The counts are derived from the lists rather than stored, so they can never disagree with
    /// the rows printed.
    /// </summary>
    public int ControllerCount => Controllers.Count;

    public int ActiveCount => ActiveFaults.Count;

    public int StoredCount => StoredFaults.Count;
}
