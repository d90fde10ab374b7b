using System;
using System.Collections.Generic;
using Renbelia.Core;

namespace Renbelia.Simulator;

/// <summary>
/// A scripted synthetic bus: configured ECUs emitting telemetry and diagnostic frames over a
/// duration as raw capture frames ([u32 micros][u8 0][frame]). Deterministic for a given
/// configuration: fixed tick schedule, triangle-wave values, and no randomness.
/// A synthesized bus scene: produced by the simulator so the whole pipeline can be
/// proven with known ground truth and no hardware on the bench.
/// </summary>
public interface ISyntheticBus
{
    /// <summary>The bus family this scenario lives on.
    /// Gives the link type, which is written into the trace header.
    /// </summary>
    VehicleProtocol Protocol { get; }

    /// <summary>One-line scenario summary (ECU count, fault count).
    /// Free text; SyntheticTrace stores it in the trace header after a "Simulator: " prefix.
    /// </summary>
    string Description { get; }

    /// <summary>The scripted frame stream in ascending micros order. A lazy sequence —
    /// frames are produced as the consumer enumerates it.
    /// The scene's frames, time-ordered (timestamps are simulated, deterministic).</summary>
    IEnumerable<BusFrame> Generate(TimeSpan duration);
}
