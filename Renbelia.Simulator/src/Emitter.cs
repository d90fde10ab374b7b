using System;

namespace Renbelia.Simulator;

/// <remarks>
/// <para>A periodic frame source: <see cref="PeriodMicros"/> is the cadence, and
/// <see cref="Build"/> is called once per emission with the frame's micros and the
/// emission's tick (zero-based), so waveform phase is a pure function of tick count —
/// never of wall time or randomness.
/// <see cref="FirstDueMicros"/> staggers ECUs sharing a cadence; frames due at the same
/// instant are emitted in emitter order.</para>
/// </remarks>
/// <param name="PeriodMicros">
/// Emission cadence in microseconds (the simulated frame clock, same unit as the
/// capture's per-frame micros).
/// </param>
/// <param name="FirstDueMicros">
/// The first emission's micros — the stagger offset (see the type remarks).
/// </param>
/// <param name="Build">
/// Frame factory, called in merged-stream order: arguments are the frame's micros and
/// the emission's tick. Returns the raw bytes this scenario emits for that instant.
/// </param>
internal sealed record Emitter(long PeriodMicros, long FirstDueMicros, Func<uint, long, byte[]> Build);
