using System;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// One diagnostic trouble code (DTC) in the format defined in SAE J1939‑73: a four‑byte record
/// that names what is wrong and how often it has occurred.
/// </summary>
/// <remarks>
/// <para>
/// Wire layout (little‑endian):
/// </para>
/// <code>
/// byte 0: SPN bits 7..0
/// byte 1: SPN bits 15..8
/// byte 2: FMI in bits 4..0, SPN bits 18..16 in bits 7..5
/// byte 3: occurrence count in bits 6..0, SPN conversion method in bit 7
/// </code>
/// <para>
/// <b>The <c>CM</c> bit and the legacy SPNs.</b> Bit 7 of byte 3 says how the SPN
/// bytes were written. <see cref="Spn"/> always holds the layout above; the two older
/// arrangements of the same bytes are decoded as well, into
/// <see cref="LegacyVersion1Spn"/> and <see cref="LegacyVersion2Spn"/>, so a caller can
/// pick the reading that fits the record.
/// </para>
/// <para>
/// <b>No‑fault sentinels.</b> A record of SPN 0, FMI 0, count 0, or an all‑FF payload,
/// says "no faults". Such records come back from
/// <see cref="DiagnosticTroubleCode.Decode"/>; use <see cref="DiagnosticTroubleCode.IsNoFaultPlaceholder"/>
/// and filter them out before presenting a fault list.
/// </para>
/// </remarks>
public readonly record struct DiagnosticTroubleCode
{
    /// <summary>Four bytes per DTC.</summary>
    public const int SizeInBytes = 4;

    /// <summary>
    /// What is wrong: the 19‑bit Suspect Parameter Number, read from bytes 0–1 and bits
    /// 7..5 of byte 2.
    /// </summary>
    public required uint Spn { get; init; }

    /// <summary>
    /// How it is wrong — the Failure Mode Identifier, 5 bits, values 0–31, from bits 4..0
    /// of byte 2 (see the FMI list in SAE J1939‑73).
    /// </summary>
    public required byte Fmi { get; init; }

    /// <summary>
    /// How many times the fault has occurred — the seven low bits of byte 3.
    /// </summary>
    public required byte OccurrenceCount { get; init; }

    /// <summary>
    /// The SPN conversion method bit, bit 7 of byte 3. When set, the record was written
    /// with one of the older SPN layouts carried in <see cref="LegacyVersion1Spn"/> or
    /// <see cref="LegacyVersion2Spn"/>.
    /// </summary>
    public required bool ConversionMethodBit { get; init; }

    /// <summary>
    /// SPN under the Version 1 layout: SPN[18:11] in byte 0, SPN[10:3] in byte 1 and
    /// SPN[2:0] in bits 7‑5 of byte 2.
    /// </summary>
    public required uint LegacyVersion1Spn { get; init; }

    /// <summary>
    /// SPN under the Version 2 layout: SPN[10:3] in byte 0, SPN[18:11] in byte 1 and
    /// SPN[2:0] in bits 7‑5 of byte 2.
    /// </summary>
    public required uint LegacyVersion2Spn { get; init; }

    /// <summary>The four bytes exactly as they appeared on the wire, little‑endian.</summary>
    public required uint RawValue { get; init; }

    /// <summary>
    /// Whether this DTC takes the legacy decode (the conversion method bit is set).
    /// Equivalent to reading <see cref="ConversionMethodBit"/>, with a name that says
    /// what changes.
    /// </summary>
    public bool UsesLegacyConversion => ConversionMethodBit;

    /// <summary>
    /// Whether this record carries no real information: the raw all‑FF word, or SPN 0
    /// and FMI 0 with a zero count. Drop such records before showing the fault list.
    /// </summary>
    public bool IsNoFaultPlaceholder => RawValue == 0xFFFF_FFFFu || (Spn == 0 && Fmi == 0 && OccurrenceCount == 0);

    /// <summary>
    /// Decodes one four‑byte DTC field.
    /// </summary>
    /// <param name="bytes">At least <c>DiagnosticTroubleCode.SizeInBytes</c> bytes, little‑endian as received, starting at the DTC's first byte.</param>
    /// <returns>The decoded code with all SPN interpretations filled in.</returns>
    /// <exception cref="System.ArgumentException">The span is shorter than the four‑byte field.</exception>
    public static DiagnosticTroubleCode Decode(ReadOnlySpan<byte> bytes)
    {
        // Only the first four bytes are read, so a longer span is accepted and any bytes after the
        // field are ignored.
        if (bytes.Length < DiagnosticTroubleCode.SizeInBytes)
        {
            throw new ArgumentException($"A DTC field is {DiagnosticTroubleCode.SizeInBytes} bytes.", nameof(bytes));
        }

        // The bytes are copied out once so the SPN readings and RawValue all build from the same
        // four values.
        byte spnLow = bytes[0];
        byte spnMid = bytes[1];
        byte spnHigh = bytes[2];
        byte occurrenceAndMethod = bytes[3];

        // The three SPN interpretations:
        // 1  Current layout: 19‑bit SPN from bytes 0–1 and the top three bits of byte 2.
        // 2  Version‑1 legacy: bytes 0 and 1 hold the high and middle SPN bits.
        // 3  Version‑2 legacy: bytes 1 and 0 hold the high and middle SPN bits.
        uint spn19 = (uint)spnLow | ((uint)spnMid << 8) | (uint)((spnHigh >> 5) << 16);
        // Version 1 reading: byte 0 supplies SPN bits 18..11 and byte 1 bits 10..3. For bytes
        // 0x01, 0x02 and 0xE0 this gives (1<<11)|(2<<3)|7 = 2071, while Spn gives 0x70201.
        uint legacyV1 = ((uint)spnLow << 11) | ((uint)spnMid << 3) | (uint)(spnHigh >> 5);
        // Version 2 swaps the roles of bytes 0 and 1. The same bytes 0x01, 0x02 and 0xE0 give
        // (2<<11)|(1<<3)|7 = 4111.
        uint legacyV2 = ((uint)spnMid << 11) | ((uint)spnLow << 3) | (uint)(spnHigh >> 5);

        // All three SPN readings are filled in whatever the conversion method bit says, so the
        // caller chooses which one to use.
        return new DiagnosticTroubleCode
        {
            Spn = spn19,
            Fmi = (byte)(spnHigh & 0x1F),
            OccurrenceCount = (byte)(occurrenceAndMethod & 0x7F),
            ConversionMethodBit = (occurrenceAndMethod & 0x80) != 0,
            LegacyVersion1Spn = legacyV1,
            LegacyVersion2Spn = legacyV2,
            RawValue = (uint)spnLow | ((uint)spnMid << 8) | ((uint)spnHigh << 16) | ((uint)occurrenceAndMethod << 24),
        };
    }

    /// <summary>
    /// The code as a short human‑readable string, for example
    /// <c>SPN 190 FMI 8</c> or <c>SPN 513 FMI 4 x3</c>. A zero occurrence count is omitted.
    /// </summary>
    public override string ToString()
    {
        // A count of 0 adds no suffix, so "SPN 190 FMI 8" can mean either zero occurrences or a
        // count that was not reported.
        string suffix = this.OccurrenceCount > 0 ? $" x{this.OccurrenceCount}" : "";
        return $"SPN {this.Spn} FMI {this.Fmi}{suffix}";
    }
}
