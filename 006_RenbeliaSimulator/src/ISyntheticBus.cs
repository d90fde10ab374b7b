using System;
using System.Collections.Generic;
using Renbelia.Core;

namespace Renbelia.Simulator;

/// <summary>
/// A scripted synthetic bus: configured ECUs emitting telemetry and diagnostic frames over a
/// duration as raw capture frames ([u32 micros][u8 0][frame]). Deterministic for a given
/// configuration: fixed tick schedule, triangle-wave values, and no randomness.
/// </summary>
public interface ISyntheticBus
{
    /// <summary>The bus family this scenario lives on.</summary>
    VehicleProtocol Protocol { get; }

    /// <summary>One-line scenario summary (ECU count, fault count).</summary>
    string Description { get; }

    /// <summary>The scripted frame stream in ascending micros order. A lazy sequence —
    /// frames are produced as the consumer enumerates it.</summary>
    IEnumerable<BusFrame> Generate(TimeSpan duration);
}
