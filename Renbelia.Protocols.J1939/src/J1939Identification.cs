using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// Who made a device, what it is, and which build it runs — decoded from the assembled
/// payloads of the J1939 identification messages.
/// </summary>
/// <remarks>
/// The payload is ASCII fields separated by <c>*</c> (0x2A). A trailing <c>*</c> is a
/// terminator, not an extra empty field. Non‑printable bytes are dropped rather than
/// rendered.
/// </remarks>
public static class J1939Identification
{
    // The field separator; bytes outside printable ASCII are dropped, not rendered.
    private const char Delimiter = '*';

    /// <summary>
    /// Reads a component identification payload into its four named fields.
    /// </summary>
    /// <param name="data">The reassembled multi‑packet payload of an identification message.</param>
    /// <returns>The make, model, serial number and unit number fields, in that order, with missing trailing fields empty.</returns>
    public static ComponentIdentification DecodeComponentId(ReadOnlySpan<byte> data)
    {
        // minFields 4 means that a payload with fewer fields, or with none at all, still fills all
        // four properties, using empty strings for the missing ones.
        string[] fields = SplitAscii(data, minFields: 4);
        return new ComponentIdentification
        {
            Make = fields[0],
            Model = fields[1],
            SerialNumber = fields[2],
            UnitNumber = fields[3],
        };
    }

    /// <summary>
    /// Reads a vehicle identification payload: the VIN is its first field.
    /// </summary>
    /// <param name="data">The reassembled multi‑packet payload.</param>
    /// <returns>The trimmed first field, or <see langword="null"/> when that field is empty or the block carried no printable text at all.</returns>
    /// <seealso cref="DecodeSoftwareId(ReadOnlySpan{byte})"/>
    public static string? DecodeVin(ReadOnlySpan<byte> data)
    {
        // minFields 1 guarantees that element 0 exists even for an empty span. A first field that
        // is only spaces is trimmed to empty and becomes null.
        string vin = SplitAscii(data, minFields: 1)[0];
        return string.IsNullOrWhiteSpace(vin) ? null : vin;
    }

    /// <summary>
    /// Reads a software identification payload: a software‑field count in byte 0,
    /// then the fields separated by <c>*</c>.
    /// </summary>
    /// <param name="data">The reassembled multi‑packet software identification payload.</param>
    /// <returns>The non‑empty software fields in the order they were reported; empty when the block carried nothing printable.</returns>
    /// <remarks>
    /// A field that runs several values together with no separator is kept exactly as
    /// received rather than cut at a guessed boundary.
    /// </remarks>
    /// <seealso cref="DecodeVin(ReadOnlySpan{byte})"/>
    public static IReadOnlyList<string> DecodeSoftwareId(ReadOnlySpan<byte> data)
    {
        // A span of 0 or 1 byte has at most the count byte, so there are no fields to return.
        if (data.Length <= 1)
        {
            return Array.Empty<string>();
        }

        // Byte 0 is the count; the fields start at byte 1. Empty fields are dropped.
        return SplitAscii(data.Slice(1), minFields: 0).Where(s => s.Length > 0).ToList();
    }

    // Keeps separators and printable ASCII, drops every other byte, then splits into
    // trimmed fields padded with empty ones up to minFields.
    private static string[] SplitAscii(ReadOnlySpan<byte> data, int minFields)
    {
        StringBuilder text = new StringBuilder(data.Length);
        foreach (byte b in data)
        {
            // 0x2A is already printable, so this branch only makes sure the separator is kept if
            // the printable range below is changed.
            if (b == Delimiter)
            {
                text.Append(Delimiter);
            }
            else if (b >= 0x20 && b < 0x7F)
            {
                text.Append((char)b);
            }
        }

        string[] fields = text.ToString().Split(Delimiter);

        // A trailing empty field is a terminator, not a field.
        int count = fields.Length;
        // Only one trailing empty field is removed. "A**" still keeps the empty field between the
        // two separators.
        if (count > 0 && fields[count - 1].Length == 0)
        {
            count--;
        }

        // A payload with no printable bytes splits into one empty field. Dropping it as the
        // terminator leaves count 0, so the result is only the minFields empty entries.
        string[] result = new string[Math.Max(minFields, count)];
        for (int i = 0; i < result.Length; i++)
        {
            // Fields are trimmed after splitting, so spaces around a separator never become part
            // of a value.
            result[i] = i < count ? fields[i].Trim() : string.Empty;
        }
        return result;
    }
}
