namespace Renbelia.Protocols.J1587;

/// <summary>
/// Decoding for the diagnostic code lists (PIDs 194-196). Each occurrence is an
/// identifier byte plus one character byte packing the FMI, an occurrence-count
/// flag, an inactive flag, a standard-code flag and the identifier-kind flag,
/// optionally followed by an occurrence-count byte - see
/// <see cref="J1587DiagnosticCode"/>.
/// </summary>
public static class J1587Diagnostics
{
    /// <summary>PID 194, Active Diagnostic Codes.</summary>
    public const byte DiagnosticPid = 194;

    // Byte 2 (character) bit layout:
    private const byte OccurrenceCountIncludedFlag = 0b1000_0000; // bit 7
    private const byte InactiveFlag = 0b0100_0000;                // bit 6
    private const byte StandardCodeFlag = 0b0010_0000;            // bit 5: 0 = expansion code, 1 = standard PID/SID bit
    private const byte SubsystemIdFlag = 0b0001_0000;             // bit 4
    private const byte FmiMask = 0b0000_1111;                     // bits 0-3

    /// <summary>No standard clear-codes message is supported.</summary>
    public const bool HasStandardClearCodesMessage = false;

    /// <summary>The fixed data length of a PID, or <c>null</c> when it is
    /// variable-length, a page extension or outside the fixed-length ranges.</summary>
    public static int? DataLength(ushort pid) => pid switch
    {
        >= 0 and <= 127 => 1,
        >= 128 and <= 191 => 2,
        >= 192 and <= 253 => null, // variable
        254 or 255 => null,
        >= 256 and <= 383 => 1,
        >= 384 and <= 447 => 2,
        _ => null, // variable or reserved
    };

    /// <summary>True for PIDs whose wire form is a length byte followed by that many
    /// data bytes rather than a fixed size (PIDs 192-254 and 448-509).</summary>
    public static bool IsVariableLength(ushort pid) =>
        pid is (>= 192 and <= 254) or (>= 448 and <= 509);

    /// <summary>PID 255 - the page extension, which addresses further PIDs on the
    /// next page rather than carrying its own data.</summary>
    public static bool IsPageExtension(byte pid) => pid == 255;

    /// <summary>Decodes the diagnostic occurrences from a PID 194/195/196
    /// component's data field (a count byte followed by the code bytes). A count
    /// pointing past the end is clamped to the bytes present. Returns <c>false</c>
    /// only when the payload is empty; a zero count reports <c>true</c> with no
    /// codes.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out IReadOnlyList<J1587DiagnosticCode> codes)
    {
        // Assigned before any return, so callers never receive null, even when the result is
        // false.
        codes = [];
        if (payload.Length < 1) return false;

        // The count byte counts the code bytes that follow, not codes. Payload [4, 0x64, 0x23,
        // 0x6E, 0x83, 0x05] decodes only bytes 1-4, so the 0x05 after them is never read.
        int count = payload[0];
        if (count == 0) return true;

        // Clamp a count that overruns the payload: count 6 with 3 bytes present slices 3 bytes.
        int available = Math.Min(count, payload.Length - 1);
        ReadOnlySpan<byte> codeBytes = payload.Slice(1, available);

        List<J1587DiagnosticCode> decoded = [];
        int offset = 0;
        // A code needs both its identifier and character byte. A lone trailing byte is dropped
        // without error.
        while (offset + 1 < codeBytes.Length)
        {
            byte identifierLow = codeBytes[offset];
            byte character = codeBytes[offset + 1];
            offset += 2;

            bool isStandard = (character & StandardCodeFlag) != 0;

            byte? occurrenceCount = null;
            // When the count flag is set but the slice ends, the count is left null rather than
            // failing the decode.
            if ((character & OccurrenceCountIncludedFlag) != 0 && offset < codeBytes.Length)
            {
                occurrenceCount = codeBytes[offset];
                offset++;
            }

            decoded.Add(new J1587DiagnosticCode
            {
                Identifier = (ushort)(isStandard ? identifierLow : identifierLow + 256),
                Kind = (character & SubsystemIdFlag) == 0 ? J1587IdentifierKind.ParameterId : J1587IdentifierKind.SubsystemId,
                Fmi = (byte)(character & FmiMask),
                IsInactive = (character & InactiveFlag) != 0,
                IsExpansionCode = !isStandard,
                OccurrenceCount = occurrenceCount,
                RawCharacter = character,
            });
        }

        codes = decoded;
        return true;
    }

    /// <summary>Human-readable FMI text.</summary>
    public static string DescribeFmi(byte fmi) => fmi switch
    {
        0 => "Data valid but above normal operating range",
        1 => "Data valid but below normal operating range",
        2 => "Data erratic, intermittent or incorrect",
        3 => "Voltage above normal or shorted high",
        4 => "Voltage below normal or shorted low",
        5 => "Current below normal or open circuit",
        6 => "Current above normal or grounded circuit",
        7 => "Mechanical system not responding properly",
        8 => "Abnormal frequency, pulse width or period",
        9 => "Abnormal update rate",
        10 => "Abnormal rate of change",
        11 => "Failure mode not identifiable",
        12 => "Bad intelligent device or component",
        13 => "Out of calibration",
        14 => "Special instructions",
        15 => "Reserved",
        _ => $"FMI {fmi} (invalid - J1587 FMI is 4 bits, 0-15)",
    };
}
