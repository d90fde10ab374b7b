using System.Collections.Generic;

namespace Renbelia.Knowledge;

/// <summary>A fault reading decoded to an OEM-specific code, with its plain-language meaning.</summary>
/// <param name="OemCode">e.g. "P21AE" or "DTC-021AE".</param>
/// <param name="Spn">The standard SPN.</param>
/// <param name="Fmi">The J1939-73 Failure Mode Identifier.</param>
/// <param name="Description">Plain-language meaning, e.g. "Multiple DPF regenerations without MIL".</param>
/// <param name="Make">OEM display name.</param>
public sealed record OemFaultCode
{
    public required string OemCode { get; init; }
    public required uint Spn { get; init; }
    public required byte Fmi { get; init; }
    public string? Description { get; init; }
    public required string Make { get; init; }
    /// <summary>
    /// Description is left out. Example output: "Make P21AE (SPN 3719 FMI 0)".
    /// </summary>
    public override string ToString() => $"{Make} {OemCode} (SPN {Spn} FMI {Fmi})";
}
