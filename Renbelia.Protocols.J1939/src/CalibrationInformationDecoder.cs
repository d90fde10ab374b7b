using System.Text;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// DM19 Calibration Information - engine calibration records.
/// Each record is an Engine Calibration Verification Number (CVN, little-endian) followed by a
/// 16-byte ECU part-number string, padded with 0x00, 0xFF, or spaces.
/// </summary>
public readonly record struct CalibrationRecord
{
    /// <summary>Calibration Verification Number (CVN).</summary>
    public required uint Cvn { get; init; }

    /// <summary>The ECU part-number string, with padding removed.</summary>
    public required string CalId { get; init; }

    /// <summary>The raw 16 ID bytes as received.</summary>
    public required byte[] RawCalId { get; init; }

    /// <summary>The CVN rendered in hex, as a technician reads it.</summary>
    public string CvnHex => $"0x{Cvn:X8}";

    public override string ToString() => $"CAL ID '{CalId}'  CVN {CvnHex}";
}

public static class CalibrationInformationDecoder
{
    private const int CvnSize = 4;
    private const int CalIdSize = 16;

    /// <summary>Bytes one calibration record occupies.</summary>
    public const int RecordSize = CvnSize + CalIdSize;   // 20

    /// <summary>Decodes a DM19 payload - one or more CVN + CAL ID records.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out IReadOnlyList<CalibrationRecord> records)
    {
        records = Array.Empty<CalibrationRecord>();
        // A payload shorter than one record fails. Bytes after the last whole 20-byte record are
        // ignored, so a 45-byte payload yields two records.
        if (payload.Length < RecordSize)
            return false;

        var decoded = new List<CalibrationRecord>();
        for (int off = 0; off + RecordSize <= payload.Length; off += RecordSize)
        {
            ReadOnlySpan<byte> record = payload.Slice(off, RecordSize);
            // The CVN is little-endian: bytes 78 56 34 12 give 0x12345678. The cast to uint keeps
            // the top bit when the fourth byte is 0x80 or more.
            uint cvn = (uint)(record[0] | (record[1] << 8) | (record[2] << 16) | (record[3] << 24));
            ReadOnlySpan<byte> idBytes = record.Slice(CvnSize, CalIdSize);

            // A span cannot be stored on the record, so the ID bytes are copied into their own
            // array.
            byte[] raw = new byte[CalIdSize];
            idBytes.CopyTo(raw);

            decoded.Add(new CalibrationRecord
            {
                Cvn = cvn,
                CalId = DecodeCalId(idBytes),
                RawCalId = raw,
            });
        }

        records = decoded;
        return true;
    }

    /// <summary>
    /// Trim trailing padding (0x00, 0xFF, space) from a CAL ID; keep printable ASCII, replace other bytes.
    /// </summary>
    private static string DecodeCalId(ReadOnlySpan<byte> bytes)
    {
        int end = bytes.Length;
        // Only trailing padding is trimmed. Padding inside the ID stays, and an all-padding ID
        // gives an empty string.
        while (end > 0 && (bytes[end - 1] == 0x00 || bytes[end - 1] == 0xFF || bytes[end - 1] == (byte)' '))
            end--;

        var sb = new StringBuilder(end);
        for (int i = 0; i < end; i++)
        {
            byte b = bytes[i];
            // Any byte outside printable ASCII becomes '.', so the result has one character per
            // untrimmed byte.
            sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
        }

        return sb.ToString();
    }
}
