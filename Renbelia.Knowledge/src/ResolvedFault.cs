using System.Collections.Generic;
using Renbelia.Protocols.J1939;

namespace Renbelia.Knowledge;

/// <summary>
/// The fully resolved answer to "what is wrong with this vehicle" — the single,
/// complete, self-contained object a consumer is meant to work with. Everything a
/// UI or an automated mechanic needs is here; nothing is left as a raw number that
/// the caller has to look up before they can display it.
/// </summary>
public sealed record ResolvedFault
{
    /// <summary>
    /// The <i>Suspect Parameter Number</i> — the standardized J1939 code for the component or
    /// observation in fault. The controller does not report free-form text; it reports the pair
    /// <see cref="Spn"/>/<see cref="Fmi"/>, and the knowledge layer looks both up.
    /// </summary>
    public required uint Spn { get; init; }

    /// <summary>
    /// The <i>Failure Mode Indicator</i> — <i>how</i> the parameter failed (high, low, shorted to
    /// ground, intermittent, and so on). The SPN says <i>where</i>, the FMI says <i>what failed</i>.
    /// </summary>
    public required byte Fmi { get; init; }

    /// <summary>
    /// How many times the controller has seen this fault go active, where it tracks that.
    /// Zero means the source does not count occurrences.
    /// </summary>
    public byte OccurrenceCount { get; init; }

    /// <summary>
    /// The name of the component or observation this SPN names — e.g. SPN 110 is
    /// <c>"Engine Coolant Temperature"</c>; a placeholder when the SPN is unknown.
    /// </summary>
    public required string ComponentName { get; init; }

    /// <summary>The functional domain the SPN belongs to (engine, transmission, braking, …).</summary>
    public required VehicleSystem System { get; init; }

    /// <summary>The unit the SPN is reported in (°C, rpm, kPa, V …), or <c>null</c> when unitless/unknown.</summary>
    public string? Units { get; init; }

    /// <summary>
    /// A plain-English description of the <i>kind</i> of failure — what this FMI actually is,
    /// decoupled from the SPN. For an unknown SPN this is the only meaningful part of the fault.
    /// </summary>
    public required string FailureMode { get; init; }

    /// <summary>What to do about this fault, in one or two plain sentences.</summary>
    public required string SuggestedAction { get; init; }

    /// <summary>The broad category of failure this FMI belongs to (electrical, mechanical, …).</summary>
    public FmiGuidance.Category FailureCategory { get; init; }

    /// <summary>
    /// The OEM's own code(s) for this fault on the responding ECU. Empty when the ECU is
    /// unknown or no catalog covers this combination.
    /// </summary>
    public IReadOnlyList<OemFaultCode> OemCodes { get; init; } = [];

    /// <summary>Where the knowledge behind this resolution came from (SAE standard vs. OEM curation).</summary>
    public KnowledgeProvenance Provenance { get; init; }

    /// <summary>
    /// True when the SPN was found in the knowledge base. False for SPNs the catalog does not
    /// cover — in which case <see cref="ComponentName"/> is a placeholder and only the FMI is meaningful.
    /// </summary>
    public bool SpnKnown { get; init; }

    /// <summary>
    /// A single human-readable line summarizing the resolved fault — the component and how it failed.
    /// </summary>
    public string Headline => $"{ComponentName} — {FailureMode}";

    /// <summary>The compact numeric identifier, e.g. <c>SPN 110 FMI 0</c>.</summary>
    public string Code => $"SPN {Spn} FMI {Fmi}";

    /// <inheritdoc />
    public override string ToString() =>
        $"{Code}: {Headline}" +
        (OemCodes.Count > 0 ? $" [{string.Join(", ", OemCodes)}]" : "");
}
