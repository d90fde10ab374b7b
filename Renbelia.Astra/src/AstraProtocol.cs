namespace Renbelia.Astra;

/// <summary>
/// The Astra peering protocol, version 1.
///
/// Every message is a frame: a 4-byte big-endian payload length, a 1-byte type, then the payload.
///
/// Conversation:
///   1. Consumer → peer: HELLO.
///   2. Peer → consumer: WELCOME, or ERROR + close.
///   3. Any time, either way: LIST / OPEN / CLAIM / SEND / FRAME / CLOSE / PING.
///
/// Raw adapter frames travel verbatim as FRAME messages with a 4-byte big-endian adapter timestamp prefix.
///
/// Peer → consumer frames are asynchronous and interleave with request/response traffic.
/// </summary>
public static class AstraProtocol
{
    /// <summary>The published port: 47800.</summary>
    public const int DefaultPort = 47800;

    /// <summary>Protocol version. A mismatch is refused at HELLO.</summary>
    public const int Version = 1;

    // Messages, consumer → peer.
    /// <summary>HELLO</summary>
    public const byte Hello = 1;
    /// <summary>LIST</summary>
    public const byte ListAdapters = 2;
    /// <summary>OPEN</summary>
    public const byte Open = 3;
    /// <summary>SEND</summary>
    public const byte Send = 4;
    /// <summary>CLAIM</summary>
    public const byte ClaimAddress = 5;
    /// <summary>CLOSE</summary>
    public const byte Close = 6;
    /// <summary>PING</summary>
    public const byte Ping = 7;

    // Messages, peer → consumer.
    /// <summary>WELCOME</summary>
    public const byte Welcome = 0x81;
    /// <summary>OK</summary>
    public const byte Ok = 0x82;
    /// <summary>ERROR</summary>
    public const byte Error = 0x83;
    /// <summary>FRAME</summary>
    public const byte Frame = 0x84;
    /// <summary>ADAPTERS</summary>
    public const byte AdapterList = 0x85;
    /// <summary>PONG</summary>
    public const byte Pong = 0x87;

    /// <summary>Upper bound on a single message payload.</summary>
    public const int MaxPayload = 4 * 1024 * 1024;

    /// <summary>Write one message.</summary>
    public static void Write(Stream stream, byte type, ReadOnlySpan<byte> payload = default)
    {
        Span<byte> header = stackalloc byte[5];
        // The length counts only the payload, not the 5-byte header. For example, a 3-byte payload
        // is sent as 00 00 00 03, then the type, then the 3 bytes.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header[..4], payload.Length);
        header[4] = type;
        stream.Write(header);
        if (!payload.IsEmpty)
            stream.Write(payload);
        // Flushing after every message means a frame is never left sitting in a buffer while the
        // other side waits on it.
        stream.Flush();
    }

    /// <summary>Write a UTF-8 text message.</summary>
    public static void WriteText(Stream stream, byte type, string text) =>
        Write(stream, type, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>Read one message. Returns false at end of stream or when the length is out of range.</summary>
    public static bool TryRead(Stream stream, out byte type, out byte[] payload)
    {
        type = 0;
        payload = Array.Empty<byte>();
        Span<byte> header = stackalloc byte[5];
        if (!ReadExact(stream, header))
            return false;
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header[..4]);
        type = header[4];
        // A negative length can only come from a prefix with the high bit set. The cap of 4 MiB
        // stops a bad length from forcing a huge allocation. In both cases the type is still set,
        // but the stream is out of step and should be dropped.
        if (length < 0 || length > MaxPayload)
            return false;
        payload = new byte[length];
        // For a zero-length payload the result is an empty array and nothing more is read.
        return length == 0 || ReadExact(stream, payload);
    }

    static bool ReadExact(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked. A return of 0 means end of stream, so
            // a stream that closes partway through a frame reads as a failure rather than partial
            // data.
            var read = stream.Read(buffer[total..]);
            if (read == 0)
                return false;
            total += read;
        }
        return true;
    }

    /// <summary>Pack a raw adapter frame: 4-byte big-endian adapter timestamp + raw bytes.</summary>
    public static byte[] PackFrame(uint adapterMicros, ReadOnlySpan<byte> raw)
    {
        var payload = new byte[4 + raw.Length];
        // A uint timestamp in microseconds wraps after about 71.6 minutes (2^32 µs), so consumers
        // must allow for the wrap.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(0, 4), adapterMicros);
        raw.CopyTo(payload.AsSpan(4));
        return payload;
    }

    /// <summary>Unpack a FRAME payload into its adapter timestamp and raw bytes.</summary>
    public static bool TryUnpackFrame(ReadOnlySpan<byte> payload, out uint adapterMicros, out byte[] raw)
    {
        adapterMicros = 0;
        raw = Array.Empty<byte>();
        if (payload.Length < 4)
            return false;
        adapterMicros = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(payload[..4]);
        // The raw bytes are copied out, so the returned array does not alias the payload buffer.
        raw = payload[4..].ToArray();
        return true;
    }
}
