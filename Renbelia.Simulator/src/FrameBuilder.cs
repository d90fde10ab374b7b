/*
 * Builds raw capture frames as byte arrays and wraps them as BusFrame values, keeping no state
 * between calls. J1939 and J1708 write the shared micros-and-zero prefix followed by a protocol
 * body. DiagnosticPayload and Pid194Payload produce the bodies that the simulated buses pass in as
 * data. Wrap then stamps a finished array with the same micros used in its prefix.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Renbelia.Core;
using Renbelia.Protocols.J1587;

namespace Renbelia.Simulator;

/// <summary>
/// Raw capture frame construction: [u32 micros, big-endian][u8 0][body];
/// J1939 body = [PGN u24 little-endian][priority][SA][DA][payload], J1708 body = [MID][payload].
/// </summary>
internal static class FrameBuilder
{
    internal static byte[] J1939(uint micros, uint pgn, byte priority, byte source, byte destination, ReadOnlySpan<byte> data)
    {
        // Eleven header bytes come first, so the payload starts at offset 11.
        byte[] raw = new byte[11 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(raw.AsSpan(0, 4), micros);
        raw[4] = 0;
        // Only the low 24 bits of the PGN are kept; for example, 65226 (0xFECA) is written as
        // 0xCA, 0xFE, 0x00.
        raw[5] = (byte)(pgn & 0xFF);
        raw[6] = (byte)((pgn >> 8) & 0xFF);
        raw[7] = (byte)((pgn >> 16) & 0xFF);
        raw[8] = priority;
        raw[9] = source;
        raw[10] = destination;
        data.CopyTo(raw.AsSpan(11));
        return raw;
    }

    internal static byte[] J1708(uint micros, byte mid, ReadOnlySpan<byte> data)
    {
        // Six header bytes: micros, the zero byte and the MID, with the payload starting at offset
        // 6.
        byte[] raw = new byte[6 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(raw.AsSpan(0, 4), micros);
        raw[4] = 0;
        raw[5] = mid;
        data.CopyTo(raw.AsSpan(6));
        return raw;
    }

    internal static BusFrame Wrap(byte[] raw, uint micros, VehicleProtocol protocol)
        => new BusFrame
        {
            Captured = DateTimeOffset.UnixEpoch.AddTicks((long)micros * 10),
            AdapterTicks = micros,
            AdapterMicros = micros,
            Protocol = protocol,
            IsEcho = false,
            Raw = raw,
        };

    /// <summary>One J1939 DTC entry: SPN LSB, SPN bits 15..8, (SPN bits 18..16 << 5) | FMI, OC masked to 7 bits.</summary>
    internal static void WriteDtc(Span<byte> target, uint spn, byte fmi, byte occurrences)
    {
        target[0] = (byte)(spn & 0xFF);
        target[1] = (byte)((spn >> 8) & 0xFF);
        // SPN bits 18..16 go into the top three bits; for example, SPN 0x12345 with FMI 3 gives
        // 0x45, 0x23, 0x23.
        target[2] = (byte)((((spn >> 16) & 0x07) << 5) | (fmi & 0x1F));
        target[3] = (byte)(occurrences & 0x7F);
    }

    internal static byte[] DiagnosticPayload(byte lampByte, IReadOnlyList<(uint Spn, byte Fmi, byte Oc)> faults)
    {
        if (faults.Count == 0)
        {
            // With no faults the body is still eight bytes long, and its single DTC slot is all
            // zeros.
            return new byte[] { lampByte, 0xFF, 0, 0, 0, 0, 0xFF, 0xFF };
        }
        // The body is at least eight bytes, otherwise two lamp bytes plus four bytes per fault;
        // one fault gives 8 bytes with two trailing 0xFF, and three faults give 14.
        int length = Math.Max(8, 2 + (faults.Count * 4));
        byte[] data = new byte[length];
        data[0] = lampByte;
        data[1] = 0xFF;
        for (int fill = 2; fill < length; fill++)
        {
            data[fill] = 0xFF;
        }
        for (int index = 0; index < faults.Count; index++)
        {
            (uint spn, byte fmi, byte oc) = faults[index];
            WriteDtc(data.AsSpan(2 + (index * 4), 4), spn, fmi, oc);
        }
        return data;
    }

    /// <summary>J1587 PID 194 payload: per fault the identifier's low byte, a control byte (0x80, bit 6 when inactive, bit 5 when the identifier is below 256, bit 4 for the second identifier kind, FMI in the low nibble) and the OC.</summary>
    internal static byte[] Pid194Payload(IReadOnlyList<(ushort Identifier, J1587IdentifierKind Kind, bool IsInactive, byte Occurrences, byte FailureMode)> faults)
    {
        List<byte> entries = new(faults.Count * 3);
        foreach ((ushort identifier, J1587IdentifierKind kind, bool inactive, byte oc, byte fmi) in faults)
        {
            // An identifier above 255 is written as identifier minus 256 with bit 5 clear; for
            // example, 300, active, FMI 3, first kind gives 44 and then 0x83.
            bool useSecondByte = identifier > 255;
            byte control = 0x80;
            if (!useSecondByte)
            {
                control |= 0x20;
            }
            if (inactive)
            {
                control |= 0x40;
            }
            if (kind == J1587IdentifierKind.SubsystemId)
            {
                control |= 0x10;
            }
            control |= (byte)(fmi & 0x0F);
            entries.Add((byte)(useSecondByte ? identifier - 256 : identifier));
            entries.Add(control);
            entries.Add(oc);
        }
        return Frame(J1587Diagnostics.DiagnosticPid, entries);
    }

    /// <summary>
    /// Prefixes the data with the PID and a one-byte count of the data bytes.
    /// </summary>
    private static byte[] Frame(byte pid, List<byte> data)
        => new byte[] { pid, (byte)data.Count }.Concat(data).ToArray();
}
