namespace Renbelia.Protocols.J1587;

/// <summary>
/// The scheme an identifier belongs to, set by the flag bit on the wire.
/// </summary>
public enum J1587IdentifierKind
{
    ParameterId,
    SubsystemId,
}

/// <summary>
/// One diagnostic occurrence as carried by PID 194 (Active Diagnostic Codes), PID 195
/// and PID 196 - all three share this layout.
///
/// An <see cref="IsExpansionCode"/> identifier is an ECU's vendor-specific scheme,
/// not one of the standard PIDs/SIDs.
/// </summary>
public readonly record struct J1587DiagnosticCode
{
    /// <summary>The standard identifier value (0-255), or the identifier byte plus 256
    /// when <see cref="IsExpansionCode"/> is <c>true</c>.</summary>
    public required ushort Identifier { get; init; }

    /// <summary>
    /// Set from the subsystem-ID flag bit, clear meaning ParameterId. It is independent of
    /// IsExpansionCode, so an expansion code still carries a Kind.
    /// </summary>
    public required J1587IdentifierKind Kind { get; init; }

    /// <summary>Failure Mode Indicator, 0 through 15.</summary>
    public required byte Fmi { get; init; }

    /// <summary>True when the code's inactive flag bit is set.</summary>
    public required bool IsInactive { get; init; }

    /// <summary>True when the standard-code bit is clear: this is the "expansion code"
    /// scheme, where a bare identifier is ambiguous and a code is told apart by its
    /// (identifier, fmi) pair. When <c>false</c>, <see cref="Identifier"/> is the
    /// standard PID/SID's number directly.</summary>
    public required bool IsExpansionCode { get; init; }

    /// <summary>How many times this code has occurred, when the device reports it
    /// (one byte following the character byte).
    /// <c>null</c> when the device omits it.</summary>
    public required byte? OccurrenceCount { get; init; }

    /// <summary>The raw second byte of the code - kept for diagnostic display, so a
    /// device-specific layout we couldn't fully verify stays inspectable.</summary>
    public required byte RawCharacter { get; init; }

    /// <summary>
    /// Always the negation of IsInactive, so there is no second flag to keep in step.
    /// </summary>
    public bool IsActive => !IsInactive;

    /// <summary>
    /// Prints Identifier as stored, so an expansion code shows the +256 value: identifier byte 10
    /// with FMI 3 gives "PID 266 FMI 3". A reported count of 0 still prints " x0".
    /// </summary>
    public override string ToString() =>
        $"{(Kind == J1587IdentifierKind.SubsystemId ? "SID" : "PID")} {Identifier} FMI {Fmi}" +
        (OccurrenceCount is { } n ? $" x{n}" : "") +
        (IsInactive ? " (inactive)" : "");
}
