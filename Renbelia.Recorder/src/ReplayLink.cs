using System.Diagnostics;
using Renbelia.Core;

namespace Renbelia.Recorder;

/// <summary>
/// Plays a Bus Trace back as if it were a live <see cref="IVehicleLink"/>. A decoder, the config
/// reconciler, the dashboard: they can't tell a recorded session from a bench rig, which means every
/// forensic replay runs the current code against captured reality, and every regression test is a
/// real session rather than a synthesised one.
/// </summary>
public sealed class ReplayLink : IVehicleLink
{
    private readonly string _tracePath;
    private readonly double _speedMultiplier;
    private readonly bool _realTime;
    private BusTraceReader? _reader;
    private IEnumerator<BusFrame>? _frames;
    private Stopwatch? _clock;
    private BusFrame? _pending;
    private bool _disposed;

    public string AdapterName { get; private set; } = "Replay";
    public VehicleProtocol Protocol { get; private set; }
    public int TimeStampWeightMicros { get; private set; } = 1;
    public bool IsConnected => _frames is not null;
    public bool EndOfTrace { get; private set; }
    public long FramesReplayed { get; private set; }
    private long _firstFrameMicros = -1;

    /// <param name="realTime">Pace frames by their captured timestamps (in trace time). False = burst as fast as read.</param>
    /// <param name="speedMultiplier">2.0 replays twice as fast as real time. Ignored when <paramref name="realTime"/> is false.</param>
    public ReplayLink(string tracePath, bool realTime = true, double speedMultiplier = 1.0)
    {
        _tracePath = tracePath;
        _realTime = realTime;
        // Zero or negative multipliers fall back to 1.0, so the pacing divisor below is never zero
        // or negative.
        _speedMultiplier = speedMultiplier <= 0 ? 1.0 : speedMultiplier;
    }

    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _reader = new BusTraceReader(_tracePath);
        _frames = _reader.ReadFrames().GetEnumerator();
        Protocol = _reader.Header.Protocol;
        TimeStampWeightMicros = _reader.Header.TimeStampWeight;
        AdapterName = $"Replay: {Path.GetFileName(_tracePath)} ({_reader.Header.AdapterName})";
        // The replay clock starts at Connect. The first frame is therefore due immediately,
        // however late it is read.
        _clock = Stopwatch.StartNew();
        EndOfTrace = false;
        FramesReplayed = 0;
        // Reset so that a reconnect rebases pacing on the first frame it reads.
        _firstFrameMicros = -1;
    }

    public void Disconnect()
    {
        _frames?.Dispose();
        _frames = null;
        _reader?.Dispose();
        _reader = null;
        _clock = null;
        _pending = null;
    }

    public bool TryRead(out BusFrame? frame)
    {
        frame = null;
        if (_frames is null || EndOfTrace)
        {
            return false;
        }

        // One frame of lookahead to decide whether the next one is due yet.
        if (_pending is null)
        {
            // Once the trace is exhausted, EndOfTrace stays set until the next Connect.
            if (!_frames.MoveNext())
            {
                EndOfTrace = true;
                return false;
            }

            _pending = _frames.Current;
        }

        if (_realTime)
        {
            // Captured times are measured from the first frame, so an absolute adapter clock value
            // does not delay the start.
            _firstFrameMicros = _firstFrameMicros < 0 ? _pending.AdapterMicros : _firstFrameMicros;
            // For example, a frame captured 10000 microseconds after the first, at a speed of 2.0,
            // is due 5000 microseconds after Connect.
            var dueAtMicros = (_pending.AdapterMicros - _firstFrameMicros) / _speedMultiplier;
            if (_clock!.Elapsed.TotalMilliseconds * 1000.0 < dueAtMicros)
            {
                // The frame is not yet due, so it stays in _pending and is offered again on the
                // next call.
                return false;
            }
        }

        frame = _pending;
        _pending = null;
        FramesReplayed++;
        return true;
    }

    /// <summary>
    /// A recorded trace cannot react to input, so sends are accepted and dropped.
    /// </summary>
    public void Send(ReadOnlySpan<byte> message, bool blocking = false) { }
    public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload) { }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Disconnect();
    }
}
