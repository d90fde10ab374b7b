using Renbelia.Core;

namespace Renbelia.Simulator;

/// <summary>
/// A synthesized bus scene: produced by the simulator so the whole pipeline can be
/// proven with known ground truth and no hardware on the bench.
/// </summary>
public interface ISyntheticBus
{
    /// <summary>
    /// Gives the link type, which is written into the trace header.
    /// </summary>
    VehicleProtocol Protocol { get; }

    /// <summary>
    /// Free text; SyntheticTrace stores it in the trace header after a "Simulator: " prefix.
    /// </summary>
    string Description { get; }

    /// <summary>The scene's frames, time-ordered (timestamps are simulated, deterministic).</summary>
    IEnumerable<BusFrame> Generate(TimeSpan duration);
}
