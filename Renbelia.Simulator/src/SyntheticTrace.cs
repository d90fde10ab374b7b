using Renbelia.Core;
using Renbelia.Recorder;

namespace Renbelia.Simulator;

/// <summary>Writes any synthetic scene to a trace file.</summary>
public static class SyntheticTrace
{
    /// <summary>Write a scene's frames to <paramref name="path"/>; returns (frame count, bytes written).</summary>
    public static (long Frames, long Bytes) Write(string path, ISyntheticBus bus, TimeSpan duration)
    {
        // The disposing using block closes the file even if Generate throws partway through.
        using var writer = new BusTraceWriter(path, bus.Protocol, 1, $"Simulator: {bus.Description}");
        foreach (var frame in bus.Generate(duration))
            writer.Write(frame);
        // Flushing here makes the counts below reflect everything that was written before the
        // method returns.
        writer.Flush();
        return (writer.FrameCount, writer.ByteCount);
    }
}
