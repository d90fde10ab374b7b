using Renbelia.Protocols.J1939;

namespace Renbelia.Desktop.Services;

/// <summary>An ECU seen on the bus — identification, status, and everything read from it.</summary>
public sealed class EcuSnapshot
{
    public required byte SourceAddress { get; init; }
    public required string Name { get; set; }
    public string? Identity { get; set; }
    public LampStatus? Lamps { get; set; }
    public long MessageCount { get; set; }
    public J1939Name? NameValue { get; set; }
    public string? Component { get; set; }
    public string? Software { get; set; }
    public string? Readiness { get; set; }
    public List<FaultSnapshot> Faults { get; } = [];
    public List<FaultSnapshot> StoredFaults { get; } = [];
    public List<FaultSnapshot> PermanentFaults { get; } = [];
    public List<FaultSnapshot> PendingFaults { get; } = [];
    public List<string> Calibrations { get; } = [];

    /// <summary>
    /// Freeze frame captured with each stored fault, keyed by (spn, fmi) so a stored fault
    /// with no frame simply has no entry.
    /// </summary>
    public Dictionary<(uint Spn, byte Fmi), byte[]> FreezeFrames { get; } = [];

    /// <summary>
    /// The fault and calibration lists are new lists, so changes to them after cloning don't reach
    /// the copy, but the FaultSnapshot items are shared between the two.
    /// </summary>
    public EcuSnapshot Clone()
    {
        // FreezeFrames is not copied: a clone always starts with no freeze frames.
        EcuSnapshot copy = new()
        {
            SourceAddress = SourceAddress,
            Name = Name,
            Identity = Identity,
            Lamps = Lamps,
            MessageCount = MessageCount,
            NameValue = NameValue,
            Component = Component,
            Software = Software,
            Readiness = Readiness,
        };
        copy.Faults.AddRange(Faults);
        copy.StoredFaults.AddRange(StoredFaults);
        copy.PermanentFaults.AddRange(PermanentFaults);
        copy.PendingFaults.AddRange(PendingFaults);
        copy.Calibrations.AddRange(Calibrations);
        return copy;
    }
}

/// <summary>A live parameter reading in display units.</summary>
public sealed record LiveParameterSnapshot
{
    public required uint Spn { get; init; }
    public required string Name { get; init; }
    public required string System { get; init; }
    public required double Value { get; init; }
    /// <summary>
    /// Null when the reading has no units; the live log then uses the bare name as its column
    /// header.
    /// </summary>
    public string? Units { get; init; }
}

/// <summary>A fault, in the terms the fault screen uses, with any OEM translation applied.</summary>
public sealed class FaultSnapshot
{
    public required uint Spn { get; init; }
    public required byte Fmi { get; init; }
    public required byte OccurrenceCount { get; init; }
    public required string Description { get; init; }
    public required FaultSeverity Severity { get; init; }

    /// <summary>True when the sender used the older conversion method for this fault.</summary>
    public bool UsesLegacyConversion { get; init; }
    public required string ComponentName { get; init; }
    public required string SystemName { get; init; }
    public required string SuggestedAction { get; init; }
    /// <summary>
    /// Null when no OEM translation was applied to this fault.
    /// </summary>
    public string? OemCodes { get; init; }

    /// <summary>
    /// Conditions the ECU recorded at the moment this fault was logged (stored DTCs only).
    /// </summary>
    public string? FreezeFrame { get; init; }
}
