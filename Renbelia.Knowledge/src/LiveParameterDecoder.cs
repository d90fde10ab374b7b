using System.Collections.Generic;
using Renbelia.Protocols.J1939;

namespace Renbelia.Knowledge;

/// <summary>
/// Decodes common engine/vehicle broadcast PGNs into live <see cref="LiveParameter"/> readings for real-time
/// monitoring. Pure byte decoding — no I/O, no allocation beyond the result list. Values use standard J1939
/// scalings and the "not available/error" raw values are skipped; SPNs the active dictionary can't name are
/// still decoded (Name falls back to "SPN n").
/// </summary>
public sealed class LiveParameterDecoder
{
    /// <summary>
    /// Used to name every decoded SPN; if an SPN is not found, the decoder still emits the reading
    /// under a fallback name.
    /// </summary>
    private readonly SpnDictionary _spns;

    public LiveParameterDecoder(SpnDictionary? dictionary = null)
    {
        // A dictionary passed in replaces the default rather than adding to it. Passing null uses
        // the built-in default.
        _spns = dictionary ?? SpnDictionary.CreateDefault();
    }

    /// <summary>Decodes a broadcast message into zero or more live readings (empty for unknown/unsupported PGNs).</summary>
    public IReadOnlyList<LiveParameter> Decode(in J1939Message message)
    {
        var data = message.Data;
        long ts = message.TimestampMicros;
        // Capacity 4 covers the largest case below, ET1, which adds three readings.
        var list = new List<LiveParameter>(4);
        // Byte indexes are zero-based within the data array. Any PGN not listed here returns the
        // empty list.
        switch (message.Pgn)
        {
            case J1939Pgn.ElectronicEngineController1: // EEC1: actual torque, engine speed
                // Example: raw 200 gives 200 × 1 − 125 = 75 %. Raw 0xFE or 0xFF yields no reading.
                Add(list, 513, ByteOffset(data, 2, -125, 1), ts);   // Actual Engine %Torque
                // Reads bytes 3–4 little-endian. Example: 0x20, 0x4E gives 0x4E20 = 20000, and
                // 20000 × 0.125 = 2500 rpm.
                Add(list, 190, TwoByte(data, 3, 0.125), ts);         // Engine Speed (rpm)
                break;
            case J1939Pgn.ElectronicEngineController2: // EEC2: accelerator pedal, engine load
                Add(list, 91, ByteScaled(data, 1, 0.4), ts);
                Add(list, 92, ByteScaled(data, 2, 1), ts);
                break;
            case J1939Pgn.EngineTemperature1: // ET1: coolant / fuel temp, oil temp
                Add(list, 110, ByteOffset(data, 0, -40, 1), ts);
                Add(list, 174, ByteOffset(data, 1, -40, 1), ts);
                // Example: raw 0x2B20 = 11040 gives 11040 × 0.03125 − 273 = 72 °C.
                Add(list, 175, TwoByteOffset(data, 2, 0.03125, -273), ts);
                break;
            case J1939Pgn.EngineFluidLevelPressure1: // EFL/P1: oil pressure, oil level
                Add(list, 100, ByteScaled(data, 3, 4), ts);
                Add(list, 98, ByteScaled(data, 2, 0.4), ts);
                break;
            case J1939Pgn.InletExhaustConditions1: // IC1: boost (MAP), intake manifold temp
                Add(list, 102, ByteScaled(data, 1, 2), ts);
                Add(list, 105, ByteOffset(data, 2, -40, 1), ts);
                break;
            case J1939Pgn.FuelEconomy: // LFE: fuel rate
                Add(list, 183, TwoByte(data, 0, 0.05), ts);
                break;
            case J1939Pgn.CruiseControlVehicleSpeed: // CCVS: vehicle speed
                // Reads bytes 1–2 at 1/256 km/h per bit. Example: raw 0x5000 = 20480 gives 20480 /
                // 256 = 80 km/h.
                Add(list, 84, TwoByte(data, 1, 1d / 256d), ts);
                break;
            case J1939Pgn.Aftertreatment1IntermediateGas: // DPF differential pressure
                Add(list, 3251, TwoByte(data, 4, 0.1), ts);
                break;
            case J1939Pgn.Aftertreatment1IntakeGas2: // DPF intake temps
                Add(list, 3241, TwoByteOffset(data, 0, 0.03125, -273), ts);
                Add(list, 3242, TwoByteOffset(data, 2, 0.03125, -273), ts);
                break;
            case J1939Pgn.Aftertreatment1OutletGas2: // DPF outlet gas temperature
                Add(list, 3246, TwoByteOffset(data, 2, 0.03125, -273), ts);
                break;
            case J1939Pgn.Aftertreatment1Service1: // DPF soot + ash loads
                Add(list, 3719, ByteScaled(data, 0, 1), ts);
                Add(list, 3720, ByteScaled(data, 1, 1), ts);
                break;
            case J1939Pgn.Aftertreatment1DefTank1: // DEF tank level + temperature
                Add(list, 1761, ByteScaled(data, 0, 0.4), ts);
                Add(list, 3031, ByteOffset(data, 1, -40, 1), ts);
                break;
            case J1939Pgn.Aftertreatment1ScrExhaustTemp1: // SCR in/out gas temperatures
                Add(list, 4360, TwoByteOffset(data, 0, 0.03125, -273), ts);
                // The outlet value starts at byte 3, so byte 2 is skipped.
                Add(list, 4363, TwoByteOffset(data, 3, 0.03125, -273), ts);
                break;
            case J1939Pgn.Aftertreatment1ScrService1: // SCR conversion efficiency
                Add(list, 4364, ByteScaled(data, 4, 0.4), ts);
                break;
            case J1939Pgn.Aftertreatment1IntakeGas1: // NOx intake (SPN 3216)
                // Example: raw 5000 gives 5000 × 0.05 − 200 = 50 ppm. The offset lets the result
                // go negative.
                Add(list, 3216, TwoByteOffset(data, 0, 0.05, -200), ts);
                break;
            case J1939Pgn.Aftertreatment1OutletGas1: // NOx outlet (SPN 3226)
                Add(list, 3226, TwoByteOffset(data, 0, 0.05, -200), ts);
                break;
        }
        return list;
    }

    private void Add(List<LiveParameter> list, uint spn, double? value, long t)
    {
        // A reading that is missing, out of range or marked not-available is dropped rather than
        // added as null. The list can therefore hold fewer entries than the case adds.
        if (value is null) return;
        var def = _spns.Find(spn);
        list.Add(new LiveParameter
        {
            Spn = spn,
            Name = def?.Name ?? $"SPN {spn}",
            System = def?.System ?? VehicleSystem.Unknown,
            Value = value.Value,
            Units = def?.Units,
            TimestampMicros = t,
        });
    }

    /// <summary>
    /// An index past the end of the data gives null, so a short frame drops that reading instead of
    /// throwing. Raw 0xFE and 0xFF are the error and not-available markers.
    /// </summary>
    private static double? ByteScaled(byte[] d, int i, double scale)
        => i >= d.Length || d[i] >= 0xFE ? null : d[i] * scale;
    /// <summary>
    /// The scale is applied before the offset: d × scale + offset.
    /// </summary>
    private static double? ByteOffset(byte[] d, int i, int offset, double scale)
        => i >= d.Length || d[i] >= 0xFE ? null : d[i] * scale + offset;
    private static double? TwoByte(byte[] d, int i, double scale)
    {
        // Both bytes must lie inside the array. Otherwise the reading is skipped.
        if (i + 1 >= d.Length) return null;
        // Little-endian: the lower index holds the low byte.
        int raw = d[i] | (d[i + 1] << 8);
        // Any raw value from 0xFE00 up is treated as error or not available.
        return raw >= 0xFE00 ? null : raw * scale;
    }
    private static double? TwoByteOffset(byte[] d, int i, double scale, int offset)
    {
        if (i + 1 >= d.Length) return null;
        int raw = d[i] | (d[i + 1] << 8);
        // As in TwoByte, the scale is applied before the offset.
        return raw >= 0xFE00 ? null : raw * scale + offset;
    }
}
