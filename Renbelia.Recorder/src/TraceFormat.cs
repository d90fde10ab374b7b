using System.IO;
using System.Text;
using Renbelia.Core;

namespace Renbelia.Recorder;

/// <summary>
/// Bus Trace (.abt): the append-friendly, easy-to-debug capture format. Binary, not JSON —
/// 100k+ frames/second would choke a text format.
///
/// Layout: a header with a magic and format version, then repeated
/// [adapter timestamp: u32][length: u16][raw frame bytes]. The file is streamable as it's being
/// written: a crash mid-session leaves a valid trace covering everything up to the last flushed frame.
/// </summary>
public static class BusTraceFormat
{
    /// <summary>
    /// Written first in every trace; a reader checks it before trusting anything after it.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "ACHBT"u8;
    public const int FormatVersion = 1;
    public const string FileExtension = ".abt";
}

/// <summary>Streaming writer: call <see cref="Write"/> per frame; <see cref="Flush"/> before a read-back.</summary>
public sealed class BusTraceWriter : IDisposable
{
    private readonly BinaryWriter _writer;
    private bool _disposed;

    public string Path { get; }
    public long FrameCount { get; private set; }
    public long ByteCount { get; private set; }

    public BusTraceWriter(string path, VehicleProtocol protocol, int timeStampWeight, string adapterName)
    {
        Path = path;
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileShare.Read lets another process open the trace while it is still being recorded.
        var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read,
            bufferSize: 1 << 16, FileOptions.SequentialScan);
        _writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false);

        // Header order is magic, version, protocol, timestamp weight, session start in Unix
        // milliseconds, then the length-prefixed UTF-8 adapter name. A reader must consume the
        // fields in exactly this order.
        _writer.Write(BusTraceFormat.Magic);
        _writer.Write(BusTraceFormat.FormatVersion);
        _writer.Write((int)protocol);
        _writer.Write(timeStampWeight);
        _writer.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _writer.Write(adapterName);
    }

    public void Write(BusFrame frame)
    {
        // The record length field is a u16, so a longer frame would wrap. For example, a
        // 70000-byte frame would be stored as 4464.
        if (frame.Raw.Length > ushort.MaxValue)
        {
            throw new InvalidDataException($"Frame of {frame.Raw.Length} bytes exceeds the trace record limit.");
        }

        // Record layout is the adapter tick count, then the u16 length, then the raw bytes.
        // ReadFrames reads them back in the same order.
        _writer.Write(frame.AdapterTicks);
        _writer.Write((ushort)frame.Raw.Length);
        _writer.Write(frame.Raw);
        FrameCount++;
        ByteCount += frame.Raw.Length;
    }

    /// <summary>
    /// Without this, frames can still be sitting in the 64 KiB file buffer and invisible to a
    /// reader.
    /// </summary>
    public void Flush() => _writer.Flush();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before flushing so that a throwing flush is not retried on a second Dispose; the
        // writer and file are closed even then.
        _disposed = true;
        try
        {
            _writer.Flush();
        }
        finally
        {
            _writer.Dispose();
        }
    }
}

/// <summary>The trace header every consumer checks before trusting the rest of the file.</summary>
public sealed record BusTraceHeader
{
    public required int FormatVersion { get; init; }
    public required VehicleProtocol Protocol { get; init; }
    public required int TimeStampWeight { get; init; }
    public required DateTimeOffset SessionStart { get; init; }
    public required string AdapterName { get; init; }
}

/// <summary>
/// Reads a Bus Trace. Frame byte arrays are the raw wire payload, so everything that works
/// against a live link or in-memory corpus runs on a trace unchanged.
/// </summary>
public sealed class BusTraceReader : IDisposable
{
    private readonly BinaryReader _reader;
    private bool _disposed;

    public BusTraceHeader Header { get; }

    public BusTraceReader(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 1 << 16, FileOptions.SequentialScan);
        _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        try
        {
            if (!_reader.ReadBytes(BusTraceFormat.Magic.Length).AsSpan().SequenceEqual(BusTraceFormat.Magic))
            {
                throw new InvalidDataException($"{path} is not a bus trace.");
            }

            Header = new BusTraceHeader
            {
                FormatVersion = _reader.ReadInt32(),
                Protocol = (VehicleProtocol)_reader.ReadInt32(),
                TimeStampWeight = _reader.ReadInt32(),
                SessionStart = DateTimeOffset.FromUnixTimeMilliseconds(_reader.ReadInt64()),
                AdapterName = _reader.ReadString(),
            };
        }
        catch
        {
            _reader.Dispose();
            throw;
        }
    }

    public IEnumerable<BusFrame> ReadFrames()
    {
        while (true)
        {
            uint ticks;
            ushort length;
            try
            {
                // A clean end of file between records ends the sequence here.
                ticks = _reader.ReadUInt32();
                length = _reader.ReadUInt16();
            }
            catch (EndOfStreamException)
            {
                yield break;
            }

            var raw = _reader.ReadBytes(length);
            // A record cut short by a crash mid-write is dropped. Every earlier frame is still
            // returned.
            if (raw.Length != length)
            {
                yield break;
            }

            // The echo flag comes from the byte at offset 4 of the payload, so frames of four
            // bytes or fewer are never treated as echoes.
            var isEcho = raw.Length > 4 && raw[4] == 1;

            yield return new BusFrame
            {
                Captured = Header.SessionStart,
                AdapterTicks = ticks,
                AdapterMicros = ticks * Header.TimeStampWeight,
                Protocol = Header.Protocol,
                IsEcho = isEcho,
                Raw = raw,
            };
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _reader.Dispose();
    }
}
