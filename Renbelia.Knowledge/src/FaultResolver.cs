using System.Collections.Generic;
using Renbelia.Protocols.J1939;

namespace Renbelia.Knowledge;

/// <summary>
/// Turns the controller's numeric output — a bare <c>(SPN, FMI)</c> pair — into a
/// <see cref="ResolvedFault"/>: what the component actually is, what the observation means,
/// the units, the failure category and plain-English description, and — when a manufacturer
/// has built one for this ECU — the OEM's own code for the same fault.
/// </summary>
/// <remarks>
/// The resolver is deliberately defensive: an SPN it has never seen still resolves to a
/// readable <see cref="ResolvedFault.FailureMode"/> and <see cref="ResolvedFault.SuggestedAction"/>
/// (driven by the FMI alone), just with a placeholder <see cref="ResolvedFault.ComponentName"/>
/// and <c>SpnKnown = false</c>, so a consumer can tell a well-characterized fault from a guess.
/// </remarks>
public sealed class FaultResolver
{
    private readonly SpnDictionary _spns;
    private readonly OemFaultRegistry _oem;

    /// <param name="spns">The minimal SPN database; defaults to <see cref="SpnDictionary.CreateDefault"/>.</param>
    /// <param name="oem">The OEM translation registry; defaults to an empty one (no OEM codes resolved).</param>
    public FaultResolver(SpnDictionary? spns = null, OemFaultRegistry? oem = null)
    {
        // A null argument means no SPN database was supplied, so the default set is built rather
        // than leaving the resolver without lookups.
        _spns = spns ?? SpnDictionary.CreateDefault();
        // The empty registry makes every OEM lookup return no codes, so a resolver built without
        // one still resolves SPN and FMI.
        _oem = oem ?? new OemFaultRegistry();
    }

    /// <summary>Resolves an SPN/FMI pair.</summary>
    /// <param name="spn">The Suspect Parameter Number.</param>
    /// <param name="fmi">The Failure Mode Indicator.</param>
    /// <param name="occurrenceCount">Optional occurrence counter, when the source reports one.</param>
    /// <param name="ecuName">
    /// The responding controller's NAME, when known — used to pick which OEM's code table
    /// applies. <c>null</c> when the sender is unknown.
    /// </param>
    /// <returns>The translated, resolved fault.</returns>
    public ResolvedFault Resolve(uint spn, byte fmi, byte occurrenceCount = 0, J1939Name? ecuName = null)
    {
        // A null definition is not an error: each field below falls back so an unknown SPN still
        // yields a complete fault.
        SpnDefinition? def = _spns.Find(spn);
        // OEM codes are looked up even when the SPN is unknown, because a profile can map an SPN
        // the dictionary lacks.
        IReadOnlyList<OemFaultCode> oemCodes = _oem.Translate(spn, fmi, ecuName);
        // Failure mode, action and category come from the FMI alone, so they are filled in whether
        // or not the SPN was found.
        return new ResolvedFault
        {
            Spn = spn,
            Fmi = fmi,
            OccurrenceCount = occurrenceCount,
            ComponentName = def?.Name ?? $"Unknown parameter (SPN {spn})",
            System = def?.System ?? VehicleSystem.Unknown,
            Units = def?.Units,
            FailureMode = DiagnosticMessageDecoder.DescribeFmi(fmi),
            SuggestedAction = FmiGuidance.SuggestedAction(fmi),
            FailureCategory = FmiGuidance.CategoryOf(fmi),
            OemCodes = oemCodes,
            Provenance = def?.Provenance ?? KnowledgeProvenance.SaeStandard,
            SpnKnown = def is not null,
        };
    }

    /// <summary>Resolves a decoded J1939 <see cref="DiagnosticTroubleCode"/>.</summary>
    /// <inheritdoc cref="Resolve(uint,byte,byte,J1939Name?)"/>
    public ResolvedFault Resolve(in DiagnosticTroubleCode code, J1939Name? ecuName = null)
        => Resolve(code.Spn, code.Fmi, code.OccurrenceCount, ecuName);
}
