/*
 * Scripts a J1939 scene as a list of emitters, each pairing a period and a start offset with a
 * lambda that builds one frame through FrameBuilder. Generate fills that list and passes it to
 * Run, which lazily merges all emitters by due time into one stream. Waveform values come from
 * Triangle applied to each emitter's own tick count, so the output is identical for the same
 * configuration and duration. Run is internal and is also reused by the J1708 bus, and the order
 * of the Add calls decides which frame comes first when due times tie.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Renbelia.Core;
using Renbelia.Protocols.J1587;

namespace Renbelia.Simulator;

/// <summary>
/// Synthetic J1939 vehicle with four source addresses: engine (0), address 3 (vehicle speed and
/// transmission traffic), brakes (11) and aftertreatment (61). Emits address claims, active,
/// stored, permanent and pending fault lists, identification strings and periodic sensor PGNs
/// whose values follow deterministic triangle waves. Fault sets come from SyntheticVehicleFacts.
/// </summary>
public sealed class SyntheticJ1939Bus : ISyntheticBus
{
    public VehicleProtocol Protocol => VehicleProtocol.J1939;

    public string Description => $"Synthetic J1939 vehicle: 4 ECUs, {SyntheticVehicleFacts.TotalJ1939ActiveFaults} active faults";

    /// <summary>
    /// Generate is not itself an iterator: it builds the emitter list when it is called and returns
    /// Run's lazy sequence.
    /// </summary>
    public IEnumerable<BusFrame> Generate(TimeSpan duration)
    {
        List<Emitter> emitters = new();

        // Address claim (PGN 60928) from every expected source address.
        foreach (byte source in SyntheticVehicleFacts.ExpectedJ1939Addresses)
        {
            // Each claim repeats every 5 s from micros 0. These frames come out ahead of the
            // engine-speed frame that is also due at 0, because they are added earlier.
            emitters.Add(new Emitter(
                5_000_000,
                0,
                (micros, _) => FrameBuilder.J1939(micros, 60928, 6, source, 255, NameFor(source))));
        }

        // DM1 active faults: engine, brakes, and empty lists from the fault-free addresses.
        emitters.Add(new Emitter(1_000_000, 100_000, (micros, _) => FrameBuilder.J1939(micros, 65226,  6, SyntheticVehicleFacts.J1939EngineAddress,  255, FrameBuilder.DiagnosticPayload(SyntheticVehicleFacts.EngineLampByte, SyntheticVehicleFacts.EngineActiveFaults))));
        // The engine DM1 at 100 ms and the brake DM1 at 150 ms both repeat every second.
        emitters.Add(new Emitter(1_000_000, 150_000, (micros, _) => FrameBuilder.J1939(micros, 65226,  6, SyntheticVehicleFacts.J1939BrakeAddress, 255, FrameBuilder.DiagnosticPayload(SyntheticVehicleFacts.BrakeLampByte, SyntheticVehicleFacts.BrakeActiveFaults))));
        foreach (byte source in SyntheticVehicleFacts.J1939AddressesWithoutFaults)
        {
            // All fault-free addresses share the 200 ms offset, so their frames tie every second
            // and come out in enumeration order. Each one carries the eight-byte empty diagnostic
            // body.
            emitters.Add(new Emitter(1_000_000, 200_000, (micros, _) => FrameBuilder.J1939(micros, 65226, 6, source, 255, FrameBuilder.DiagnosticPayload(0x00, System.Array.Empty<(uint, byte, byte)>()))));
        }

        // Engine speed (PGN 61444) and engine temperatures, intake conditions and fuel rate.
        emitters.Add(new Emitter(20_000, 0, (micros, tick) =>
        {
            // The engine-speed emitter ticks every 20 ms, so the wave peaks at 1.2 s and repeats
            // every 2.4 s. Tick 0 gives a raw value of 7200 and tick 60 gives 11200, both within
            // ushort range.
            ushort engineSpeed = (ushort)((900 + Triangle(tick, 60, 500)) * 8); // 900..1400 rpm at 0.125 rpm/bit
            // The speed is written little-endian into bytes 3 and 4.
            byte[] data = { 0xF0, 0xFF, 0xFF, (byte)(engineSpeed & 0xFF), (byte)(engineSpeed >> 8), 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 61444, 3, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));
        emitters.Add(new Emitter(1_000_000, 50_000, (micros, tick) =>
        {
            // At one tick per second, a full coolant cycle takes 60 s.
            byte coolant = (byte)(120 + Triangle(tick, 30, 8));  // 80..88 °C with a 40 °C offset
            byte fuel = (byte)(125 - 25);                       // 60 °C
            // 363 / 0.03125 is exactly 11616, because the divisor is a power of two.
            ushort oil = (ushort)((90 + 273) / 0.03125);     // 90 °C
            byte[] data = { coolant, fuel, (byte)(oil & 0xFF), (byte)(oil >> 8), 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65262, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));
        emitters.Add(new Emitter(500_000, 60_000, (micros, tick) =>
        {
            // The sum 380..420 divided by 4 with truncation gives a raw byte of 95..105.
            byte oilPressure = (byte)((380 + Triangle(tick, 20, 40)) / 4);
            byte[] data = { 0xFF, 0xFF, 0xE1, oilPressure, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65263, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));
        emitters.Add(new Emitter(500_000, 70_000, (micros, tick) =>
        {
            byte boost = (byte)((140 + Triangle(tick, 25, 60)) / 2); // raw 70..100
            byte manifoldTemperature = (byte)(85 + Triangle(tick, 40, 6)); // raw 85..91
            byte[] data = { 0xFF, boost, manifoldTemperature, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65270, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));
        emitters.Add(new Emitter(1_000_000, 80_000, (micros, tick) =>
        {
            // The cast truncates the double result, giving a raw value of about 440..640.
            ushort fuelRate = (ushort)((22 + Triangle(tick, 30, 10)) / 0.05); // 22..32 L/h at 0.05 L/h per bit
            byte[] data = { (byte)(fuelRate & 0xFF), (byte)(fuelRate >> 8), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65266, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));

        // Vehicle speed (PGN 65265) and transmission status (PGN 61445) from address 3.
        emitters.Add(new Emitter(100_000, 5_000, (micros, _) =>
        {
            byte[] data = { 0x04, 0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65265, 6, SyntheticVehicleFacts.J1939TransmissionAddress, 255, data);
        }));
        emitters.Add(new Emitter(100_000, 6_000, (micros, _) =>
        {
            byte[] data = { 0x7D, 0xFF, 0xFF, 0x7D, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 61445, 6, SyntheticVehicleFacts.J1939TransmissionAddress, 255, data);
        }));

        // Engine stored faults (PGN 65227).
        emitters.Add(new Emitter(1_000_000, 250_000, (micros, _) => FrameBuilder.J1939(micros, 65227, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, FrameBuilder.DiagnosticPayload(0x00, SyntheticVehicleFacts.EngineStoredFaults))));
        // Engine permanent faults (PGN 64896).
        emitters.Add(new Emitter(1_000_000, 260_000, (micros, _) => FrameBuilder.J1939(micros, 64896, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, FrameBuilder.DiagnosticPayload(SyntheticVehicleFacts.EngineLampByte, SyntheticVehicleFacts.EnginePermanentFaults))));
        // Engine pending faults (PGN 65231).
        emitters.Add(new Emitter(1_000_000, 270_000, (micros, _) => FrameBuilder.J1939(micros, 65231, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, FrameBuilder.DiagnosticPayload(0x00, SyntheticVehicleFacts.EnginePendingFaults))));

        // Engine identification: component (65259), software (65242), VIN (65260) and
        // proprietary configuration data (54016).
        emitters.Add(new Emitter(5_000_000, 300_000, (micros, _) => FrameBuilder.J1939(micros, 65259, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, Ascii("CUMMINS*X15*79012345*UNIT-01*"))));
        // The payload is a 0x01 prefix byte followed by the ASCII text.
        emitters.Add(new Emitter(5_000_000, 320_000, (micros, _) => FrameBuilder.J1939(micros, 65242, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, new byte[] { 0x01 }.Concat(Ascii("CM2350 A138 43121977*")).ToArray())));
        emitters.Add(new Emitter(5_000_000, 340_000, (micros, _) => FrameBuilder.J1939(micros, 65260, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, Ascii("1XKAD49X0MJ000000*"))));
        emitters.Add(new Emitter(5_000_000, 360_000, (micros, _) =>
        {
            byte[] data = new byte[20];
            // The first four bytes hold the value little-endian and the ASCII text follows at
            // offset 4, leaving the last six bytes zero.
            data[0] = 0x78; data[1] = 0x56; data[2] = 0x34; data[3] = 0x12; // 305419896
            Ascii("DPF2350B01").CopyTo(data, 4);
            return FrameBuilder.J1939(micros, 54016, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, data);
        }));

        // Fixed engine frames on PGNs 65230 and 65229.
        emitters.Add(new Emitter(2_000_000, 380_000, (micros, _) => FrameBuilder.J1939(micros, 65230, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, new byte[] { 0x02, 0x02, 0x13, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })));
        // This body is nine bytes, so the whole frame is 20 bytes long.
        emitters.Add(new Emitter(2_000_000, 400_000, (micros, _) => FrameBuilder.J1939(micros, 65229, 6, SyntheticVehicleFacts.J1939EngineAddress, 255, new byte[] { 0x04, 0xB3, 0x0C, 0x02, 0x05, 0xE0, 0x15, 0x64, 0x37 })));
        // Aftertreatment (source 61): DPF control, regeneration timing, and gas and fluid measurements.
        byte aftertreatmentSource = SyntheticVehicleFacts.J1939AftertreatmentAddress;
        emitters.Add(new Emitter(1_000_000, 410_000, (micros, _) => FrameBuilder.J1939(micros, 64892, 6, aftertreatmentSource, 255, new byte[] { 0x00, 0x20, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })));
        emitters.Add(new Emitter(500_000, 420_000, (micros, tick) =>
        {
            // The raw value runs 40..60 and is written little-endian into bytes 4 and 5.
            ushort differentialPressure = (ushort)(40 + Triangle(tick, 20, 20));
            byte[] data = { 0xFF, 0xFF, 0xFF, 0xFF, (byte)(differentialPressure & 0xFF), (byte)(differentialPressure >> 8), 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 64946, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(1_000_000, 430_000, (micros, tick) =>
        {
            // Byte 0 cycles through 35..45 over 80 s.
            byte[] data = { (byte)(35 + Triangle(tick, 40, 10)), 0x0C, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 64891, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(500_000, 440_000, (micros, _) =>
        {
            ushort dpfIntakeTemperature = 18_976;
            byte[] data = { 0xFF, 0xFF, (byte)(dpfIntakeTemperature & 0xFF), (byte)(dpfIntakeTemperature >> 8), 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 64948, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(1_000_000, 450_000, (micros, tick) =>
        {
            // Subtracting the wave makes this value fall while the others rise: 68..63 divided by
            // 0.4 gives about 170 down to 157 raw.
            byte[] data = { (byte)((68 - Triangle(tick, 60, 5)) / 0.4), 70, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 65110, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(2_000_000, 460_000, (micros, tick) =>
        {
            // Each tick here is 2 s; only byte 4 varies, at about 235 down to 227 raw.
            byte[] data = { 0xFF, 0xFF, 0xFF, 0xFF, (byte)((94 - Triangle(tick, 30, 3)) / 0.4), 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 64878, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(200_000, 470_000, (micros, tick) =>
        {
            // The wave and the 200 are added before scaling, so the raw value is about
            // 10400..12000.
            ushort nox = (ushort)((320 + Triangle(tick, 50, 80) + 200) / 0.05);
            byte[] data = { (byte)(nox & 0xFF), (byte)(nox >> 8), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 61454, 6, aftertreatmentSource, 255, data);
        }));
        emitters.Add(new Emitter(200_000, 475_000, (micros, tick) =>
        {
            // Uses the same encoding with a 25..35 base, giving about 4500..4700 raw. The 470 ms
            // and 475 ms offsets keep this frame and the one above at distinct times.
            ushort nox = (ushort)((25 + Triangle(tick, 50, 10) + 200) / 0.05);
            byte[] data = { (byte)(nox & 0xFF), (byte)(nox >> 8), 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return FrameBuilder.J1939(micros, 61455, 6, aftertreatmentSource, 255, data);
        }));

        return Run(emitters, duration, VehicleProtocol.J1939);
    }

    private static byte[] Ascii(string text) => System.Text.Encoding.ASCII.GetBytes(text);

    private static byte[] NameFor(byte address)
    {
        // Any address other than 0, 3, 11 or 61 gets 255.
        byte industryGroup = address switch { 0 => 0, 3 => 3, 11 => 9, 61 => 61, _ => 255 };
        ulong name = 0;
        // The identity number fills the low 21 bits and the manufacturer code starts at bit 21.
        // Address 11, for example, gives identity 0x100B. The whole value is written
        // little-endian, so its low byte comes first.
        name |= (uint)(0x1000 + address) & 0x1FFFFF; // Identity number
        name |= (ulong)SyntheticVehicleFacts.SyntheticManufacturerCode << 21; // Manufacturer code
        name |= (ulong)industryGroup << 40;
        name |= 0x1UL << 60;
        name |= 0x8UL << 60;                         // Arbitrary address capable
        byte[] data = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(data, name);
        return data;
    }

    /// <summary>Triangle wave over ticks: rises from 0 to <paramref name="amplitude"/> in <paramref name="period"/> ticks, then falls back.</summary>
    internal static int Triangle(long tick, long period, int amplitude)
    {
        // The phase counts within one rise-and-fall cycle of 2 × period ticks, and period must be
        // positive. For example, Triangle(90, 60, 500) falls in the second half: (120 − 90) × 500
        // / 60 = 250, using integer division.
        long phase = tick % (period * 2);
        return (int)(phase < period
            ? phase * amplitude / period
            : ((period * 2) - phase) * amplitude / period);
    }

    /// <summary>Merges the emitters into one stream ordered by due time (ties go to the earlier emitter) until the duration is exceeded.</summary>
    internal static IEnumerable<BusFrame> Run(List<Emitter> emitters, TimeSpan duration, VehicleProtocol protocol)
    {
        // The duration is truncated to whole milliseconds before conversion, so any
        // sub-millisecond fraction is dropped.
        long limitMicros = (long)duration.TotalMilliseconds * 1000;
        // due holds each emitter's next time and ticks holds its emission count. Both start fresh
        // on every enumeration because the iterator body reruns each time.
        long[] due = emitters.Select(emitter => emitter.FirstDueMicros).ToArray();
        long[] ticks = new long[emitters.Count];
        while (true)
        {
            // A linear scan finds the smallest due time, and the strict less-than keeps the lowest
            // index on ties. The list needs at least one emitter, because due[0] is read first.
            int next = 0;
            for (int index = 1; index < due.Length; index++)
            {
                if (due[index] < due[next])
                {
                    next = index;
                }
            }
            long micros = due[next];
            // A frame due exactly at the limit is still emitted. The first later one ends the
            // stream, since it is the smallest pending time.
            if (micros > limitMicros)
            {
                yield break;
            }
            // The micros are narrowed to 32 bits, the width of the capture's per-frame field.
            byte[] raw = emitters[next].Build((uint)micros, ticks[next]);
            yield return FrameBuilder.Wrap(raw, (uint)micros, protocol);
            // The tick is incremented only after Build, so each emitter's first frame sees tick 0.
            ticks[next]++;
            // Each next time is the last due time plus the period, so an emitter's frames land
            // exactly on its offset plus whole periods.
            due[next] = micros + emitters[next].PeriodMicros;
        }
    }
}
