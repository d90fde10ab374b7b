using System.Buffers.Binary;
using Renbelia.Protocols.J1939;

namespace Renbelia.Services;

/// <summary>
/// A snapshot of the vehicle state a service-routine interlock cares about. Every field is
/// nullable: a signal we have never seen is not the same as a signal that reads zero, and an
/// interlock has to be able to tell those apart and refuse. That is the whole point of <see cref="SafetyInterlock"/>.
/// </summary>
public sealed record VehicleConditions
{
    /// <summary>km/h, from PGN 65265.</summary>
    public double? VehicleSpeedKph { get; init; }

    /// <summary>RPM, from PGN 61444 SPN 190.</summary>
    public double? EngineSpeedRpm { get; init; }

    /// <summary>Degrees C, from PGN 65262 SPN 110.</summary>
    public double? CoolantTempC { get; init; }

    /// <summary>True once PGN 65265 says the park brake is actually applied.</summary>
    public bool? ParkBrakeApplied { get; init; }

    /// <summary>True once PGN 61445 SPN 523 says neutral.</summary>
    public bool? TransmissionInNeutral { get; init; }

    /// <summary>True once a DM1 (PGN 65226) from any node shows the red stop lamp lit.
    /// Fed by the host through <see cref="VehicleConditionsTracker.ObserveLamps"/>.</summary>
    public bool? RedStopLampActive { get; init; }

    /// <summary>How stale the oldest sample behind this snapshot is.</summary>
    public TimeSpan Age { get; init; }

    /// <summary>True once engine speed is comfortably above zero. The host supplies the snapshot;
    /// this is just a saner question to ask of it than a raw RPM compare.</summary>
    public bool EngineRunning => EngineSpeedRpm is > 50.0;

    /// <summary>True once vehicle speed is inside rounding error of zero.</summary>
    public bool VehicleStopped => VehicleSpeedKph is <= 0.5;
}

/// <summary>
/// Watches the bus and keeps the latest of each interlock-relevant signal. Host owns one of these
/// and feeds it every assembled message from its receive loop; it is cheap and has no opinion
/// about which routine is running — an interlock asks for what it needs via its snapshot.
/// </summary>
public sealed class VehicleConditionsTracker
{
    /// <summary>
    /// One lock covers both Observe and ObserveLamps, so a DM1 update and a signal update never
    /// interleave.
    /// </summary>
    private readonly object _gate = new();

    private double? _vehicleSpeed, _engineSpeed, _coolantTemp;
    private bool? _parkBrake, _neutral, _redStop;
    /// <summary>
    /// long.MinValue marks a signal that has never been seen.
    /// </summary>
    private long _speedMicros = long.MinValue, _engineMicros = long.MinValue, _coolantMicros = long.MinValue,
                 _parkBrakeMicros = long.MinValue, _neutralMicros = long.MinValue, _redStopMicros = long.MinValue;
    private long _latestMicros;
    private readonly Dictionary<byte, (bool On, long Micros)> _redStopBySource = new();

    public void Observe(in J1939Message message)
    {
        lock (_gate)
        {
            // Max keeps this from moving backwards when messages arrive out of order.
            _latestMicros = Math.Max(_latestMicros, message.TimestampMicros);

            switch (message.Pgn)
            {
                case J1939Pgn.ElectronicEngineController1 when message.Data.Length >= 5:
                {
                    var raw = BinaryPrimitives.ReadUInt16LittleEndian(message.Data.AsSpan(3, 2));
                    // Raw values from 0xFE00 up leave the last good reading in place instead of
                    // becoming a number. For example, 0x1900 (6400) × 0.125 gives 800 rpm.
                    if (raw is < 0xFE00)
                    {
                        _engineSpeed = raw * 0.125;
                        _engineMicros = message.TimestampMicros;
                    }
                    break;
                }
                case J1939Pgn.CruiseControlVehicleSpeed when message.Data.Length >= 3:
                {
                    // Park brake state in bits 3-4 of the first byte, wheel-based vehicle
                    // speed in the two bytes after it.
                    var brakeState = (message.Data[0] >> 2) & 0x3;
                    // State 3 leaves the previous reading unchanged; only state 1 counts as
                    // applied, so state 2 is stored as not applied.
                    if (brakeState is not 3)
                    {
                        _parkBrake = brakeState == 1;
                        _parkBrakeMicros = message.TimestampMicros;
                    }

                    var raw = BinaryPrimitives.ReadUInt16LittleEndian(message.Data.AsSpan(1, 2));
                    if (raw < 0xFE00)
                    {
                        // At 1/256 km/h per bit, raw 0x1400 (5120) gives 20 km/h.
                        _vehicleSpeed = raw / 256.0;
                        _speedMicros = message.TimestampMicros;
                    }
                    break;
                }
                // The 0xFE check is part of the case guard, so error or not-available bytes skip
                // the update. The byte is offset by −40 °C, so 130 gives 90 °C.
                case J1939Pgn.EngineTemperature1 when message.Data.Length >= 1 && message.Data[0] < 0xFE:
                {
                    _coolantTemp = message.Data[0] - 40.0;
                    _coolantMicros = message.TimestampMicros;
                    break;
                }
                case J1939Pgn.ElectronicTransmissionController2 when message.Data.Length >= 4:
                {
                    // Current gear, SPN 523, offset by -125 so 125 is neutral;
                    // 0xFE/0xFF are error/not available.
                    var raw = message.Data[3];
                    if (raw is not (0xFF or 0xFE))
                    {
                        // Any valid gear other than 125 counts as not neutral, whether forward or
                        // reverse.
                        _neutral = raw == 125;
                        _neutralMicros = message.TimestampMicros;
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The latest of every signal, with <see cref="VehicleConditions.Age"/> measured from the oldest
    /// sample seen to <paramref name="nowMicros"/> (or the newest message, if that is later).
    /// Signals never seen stay null and do not count towards the age; with none seen the age is
    /// <see cref="TimeSpan.MaxValue"/>.
    /// </summary>
    public VehicleConditions Snapshot(long nowMicros)
    {
        lock (_gate)
        {
            var now = Math.Max(nowMicros, _latestMicros);
            var oldest = long.MaxValue;
            foreach (var micros in new[] { _speedMicros, _engineMicros, _coolantMicros, _parkBrakeMicros, _neutralMicros, _redStopMicros })
            {
                if (micros != long.MinValue) oldest = Math.Min(oldest, micros);
            }

            return new VehicleConditions
            {
                VehicleSpeedKph = _vehicleSpeed,
                EngineSpeedRpm = _engineSpeed,
                CoolantTempC = _coolantTemp,
                ParkBrakeApplied = _parkBrake,
                TransmissionInNeutral = _neutral,
                RedStopLampActive = _redStop,
                Age = oldest == long.MaxValue ? TimeSpan.MaxValue : TimeSpan.FromMicroseconds(Math.Max(0, now - oldest)),
            };
        }
    }

    /// <summary>Feeds the red-stop-lamp condition from a DM1's lamp status, which
    /// <see cref="J1939Message"/> doesn't carry, so <see cref="Observe"/> never sees it.
    /// Each sending node is tracked on its own: a RED STOP reading moves that node True; any other
    /// reading moves it to False, unless it is a True that was set no earlier than that reading.
    /// The condition is True while any node is True.</summary>
    public void ObserveLamps(byte sourceAddress, LampStatus lamps, long timestampMicros)
    {
        lock (_gate)
        {
            var on = lamps.RedStop == LampState.On;
            // Only an off reading older than or equal to a stored on reading is ignored. A late,
            // stale off cannot clear a lit lamp, but an on reading always wins.
            if (on
                || !_redStopBySource.TryGetValue(sourceAddress, out var prior)
                || !prior.On
                || timestampMicros > prior.Micros)
            {
                _redStopBySource[sourceAddress] = (on, timestampMicros);
            }

            var any = false;
            var newest = long.MinValue;
            // If any node is lit, the timestamp is the newest among the lit nodes; otherwise it is
            // the newest among all nodes reading off.
            foreach (var (isOn, micros) in _redStopBySource.Values)
            {
                if (isOn && !any)
                {
                    any = true;
                    newest = micros;
                }
                else if (isOn == any && micros > newest)
                {
                    newest = micros;
                }
            }

            // The dictionary always holds the entry just written, so this is never left null after
            // a DM1.
            _redStop = any;
            _redStopMicros = newest;
        }
    }
}
