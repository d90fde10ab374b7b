/*
 * Holds the data types shared by the updater and job sync: the verdict that CheckAsync returns,
 * plus the records for a finished job's vehicle, scans and faults.
 */
namespace Renbelia.Cloud;

public enum ProductAvailability
{
    NotInstalled,
    UpToDate,
    UpdateAvailable,
    Unknown // couldn't reach the feed
}

public enum SyncOutcome
{
    Uploaded,
    Deferred,
    Rejected
}

/// <summary>One finished job as the outbox stores it and /api/sync/job receives it.</summary>
public sealed record SyncJob(
    string ClientRef,
    string Type,
    string? ToolVersion,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string? Outcome,
    SyncVehicle? Vehicle,
    IReadOnlyList<SyncScan> Scans);

public sealed record SyncVehicle(string Vin, string? Make, string? Model, int? Year);

public sealed record SyncScan(
    DateTimeOffset CreatedAt,
    object? Data,
    object? Parameters,
    string? Health,
    IReadOnlyList<SyncFault> Faults);

public sealed record SyncFault(
    int Spn,
    int Fmi,
    int Occurrences,
    string Category,
    string Severity,
    int SourceAddress,
    string? EcuName,
    string? Component,
    string? FailureMode,
    string? OemCodes);
