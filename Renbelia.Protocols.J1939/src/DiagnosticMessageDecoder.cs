namespace Renbelia.Protocols.J1939;

/// <summary>A decoded diagnostic message.</summary>
public sealed record DiagnosticMessage
{
    /// <summary>The ECU that sent the report.</summary>
    public required byte SourceAddress { get; init; }

    /// <summary>Which of the six diagnostic message PGNs this is.</summary>
    public required uint MessagePgn { get; init; }

    /// <summary>The lamp-status block.</summary>
    public required LampStatus Lamps { get; init; }

    /// <summary>
    /// The trouble codes carried in the message. Empty on a 'no faults' message.
    /// </summary>
    public required IReadOnlyList<DiagnosticTroubleCode> Codes { get; init; }

    /// <summary>When the message arrived, in microseconds.</summary>
    public required long TimestampMicros { get; init; }

    /// <summary>Which kind of diagnostic listing the PGN carries.</summary>
    public DiagnosticCategory Category
        => MessagePgn switch
        {
            J1939Pgn.Dm2 => DiagnosticCategory.PreviouslyActive,
            J1939Pgn.Dm6 => DiagnosticCategory.Pending,
            J1939Pgn.Dm12 => DiagnosticCategory.EmissionsActive,
            J1939Pgn.Dm23 => DiagnosticCategory.EmissionsPreviouslyActive,
            J1939Pgn.Dm28 => DiagnosticCategory.Permanent,
            _ => DiagnosticCategory.Active,
        };

    /// <summary>
    /// PGN 65226 has no arm in Category and falls to Active, so it counts as active here.
    /// </summary>
    public bool IsActive
        => Category is DiagnosticCategory.Active or DiagnosticCategory.EmissionsActive;

    /// <summary>Whether the message carries any real trouble code.</summary>
    public bool HasFaults => Codes.Count > 0;
}

/// <summary>Decodes diagnostic messages into <see cref="DiagnosticMessage"/>.</summary>
public static class DiagnosticMessageDecoder
{
    /// <summary>Whether the PGN is one of the six diagnostic message PGNs.</summary>
    public static bool IsDiagnosticMessagePgn(uint pgn)
        => pgn is
            J1939Pgn.Dm28
            or J1939Pgn.Dm23
            or J1939Pgn.Dm1
            or J1939Pgn.Dm2
            or J1939Pgn.Dm6
            or J1939Pgn.Dm12;

    /// <summary>Parses a captured diagnostic message frame.</summary>
    public static bool TryDecode(in J1939Message message, out DiagnosticMessage decoded)
    {
        // On a false return this stays null, so callers must check the result before reading it.
        decoded = null!;

        if (!IsDiagnosticMessagePgn(message.Pgn))
            return false;
        // Byte 0 holds the lamps and byte 1 is skipped. A two-byte message decodes with no codes.
        if (message.Data.Length < 2)
            return false;

        ReadOnlySpan<byte> payload = message.Data;
        var lamps = LampStatus.Decode(payload[0]);

        var codes = new List<DiagnosticTroubleCode>();
        // The trouble codes run from byte 2 to the end, four bytes each.
        // Some messages pad the end with an unrelated trailing byte, so only walk while a full
        // four-byte code is left.
        for (int offset = 2; offset + DiagnosticTroubleCode.SizeInBytes <= payload.Length; offset += DiagnosticTroubleCode.SizeInBytes)
        {
            var code = DiagnosticTroubleCode.Decode(payload.Slice(offset, DiagnosticTroubleCode.SizeInBytes));

            // The "no faults" sentinel is not a real code - leave it out of the list.
            if (code.IsNoFaultPlaceholder)
                continue;

            codes.Add(code);
        }

        // Codes is empty when no four-byte code follows the lamps and also when every code was the
        // no-faults placeholder.
        decoded = new DiagnosticMessage
        {
            SourceAddress = message.SourceAddress,
            MessagePgn = message.Pgn,
            Lamps = lamps,
            Codes = codes,
            TimestampMicros = message.TimestampMicros,
        };

        return true;
    }

    /// <summary>
    /// A plain-English reading of a trouble code's Failure Mode Indicator, so an expert system can
    /// name the kind of fault rather than just the number.
    /// </summary>
    public static string DescribeFmi(byte fmi) => fmi switch
    {
        0 => "Data valid but above normal operating range (most severe)",
        1 => "Data valid but below normal operating range (most severe)",
        2 => "Data erratic, intermittent or incorrect",
        3 => "Voltage above normal or shorted high",
        4 => "Voltage below normal or shorted low",
        5 => "Current below normal or open circuit",
        6 => "Current above normal or grounded circuit",
        7 => "Mechanical system not responding properly",
        8 => "Abnormal frequency, pulse width or period",
        9 => "Abnormal update rate",
        10 => "Abnormal rate of change",
        11 => "Root cause not known",
        12 => "Bad intelligent device or component",
        13 => "Out of calibration",
        14 => "Special instructions",
        15 => "Data valid but above normal operating range (least severe)",
        16 => "Data valid but above normal operating range (moderately severe)",
        17 => "Data valid but below normal operating range (least severe)",
        18 => "Data valid but below normal operating range (moderately severe)",
        19 => "Received network data in error",
        20 => "Data drifted high",
        21 => "Data drifted low",
        31 => "Condition exists",
        _ => $"FMI {fmi} (reserved)",
    };

    /// <summary>
    /// An ordering of trouble codes by how a technician would triage them: a lamp that is on
    /// outranks a code whose lamp is off, and an out-of-range FMI outranks a voltage / current FMI,
    /// which outranks the rest. Lower numbers sort first.
    /// </summary>
    public static int SeverityRank(in DiagnosticMessage message, in DiagnosticTroubleCode code)
    {
        // The rank comes from the message's lamps, not the code. While any lamp is on, every code
        // in the message gets the same rank from 0 to 3. The FMI only separates codes when no lamp
        // is on. Red stop outranks protect, then amber, then the malfunction indicator.
        if (message.Lamps.RedStop == LampState.On)
            return 0;
        if (message.Lamps.Protect == LampState.On)
            return 1;
        if (message.Lamps.AmberWarning == LampState.On)
            return 2;
        if (message.Lamps.MalfunctionIndicator == LampState.On)
            return 3;

        // No lamp - rank by how hard the FMI reads.
        return code.Fmi switch
        {
            0
                or 1 => 4,

            3
                or 4
                or 5
                or 6 => 5,

            _ => 6,
        };
    }
}
