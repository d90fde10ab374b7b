using System.Buffers.Binary;

namespace Renbelia.Transport.Rp1210;

/// <summary>
/// Simple length-prefixed protocol between Renbelia (64-bit) and renbelia-broker.exe (32-bit),
/// which hosts RP1210 drivers whose DLLs are 32-bit.
///
/// Frame layout: [length:int32 BE][type:byte][payload:length].
/// Responses and unsolicited frame notifications share the same stream.
/// </summary>
public static class BrokerProtocol
{
    // Commands (client -> broker)
    public const byte List = 1;
    public const byte Connect = 2;          // payload: apiName\ndeviceId\nprotocol\nbaudKbps
    public const byte ClaimAddress = 3;     // payload: sa byte + 8-byte NAME
    public const byte Send = 4;             // payload: message
    public const byte Disconnect = 5;

    // Responses / notifications (broker -> client)
    public const byte Ok = 0x81;
    public const byte Error = 0x82;         // payload: error text
    public const byte Frame = 0x83;         // payload: raw RP1210 frame
    public const byte AdapterList = 0x84;

    /// <summary>
    /// A 5-byte header precedes the payload. A Send with 3 payload bytes writes 00 00 00 03 04 and
    /// then the 3 bytes. Flushing makes each message visible to the peer immediately.
    /// </summary>
    public static void Write(System.IO.Stream stream, byte type, ReadOnlySpan<byte> payload = default)
    {
        Span<byte> header = stackalloc byte[5];
        BinaryPrimitives.WriteInt32BigEndian(header[..4], payload.Length);
        header[4] = type;
        stream.Write(header);
        if (!payload.IsEmpty) stream.Write(payload);
        stream.Flush();
    }

    public static void WriteText(System.IO.Stream stream, byte type, string text)
        => Write(stream, type, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Returns false on end of stream, a short read, or a length outside 0..16 MiB. After false the
    /// stream is out of sync and must not be read again.
    /// </summary>
    public static bool TryRead(System.IO.Stream stream, out byte type, out byte[] payload)
    {
        type = 0;
        payload = [];
        Span<byte> header = stackalloc byte[5];
        if (!ReadExact(stream, header)) return false;
        var length = BinaryPrimitives.ReadInt32BigEndian(header[..4]);
        type = header[4];
        // The cap stops a corrupt header from causing a huge allocation.
        if (length < 0 || length > 16 * 1024 * 1024) return false;

        payload = new byte[length];
        return length == 0 || ReadExact(stream, payload);
    }

    private static bool ReadExact(System.IO.Stream stream, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer[read..]);
            // Read returns 0 only at end of stream, so a partial message counts as failure.
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
