using Renbelia.Core;
using Renbelia.Protocols.J1587;

namespace Renbelia.Simulator;

/// <summary>
/// A synthetic J1587 (SAE J1708 link) vehicle with three controllers. PID 194 fault
/// lists come from <see cref="SyntheticVehicleFacts"/>, and PID 190 is engine speed
/// at 0.25 rpm per bit.
/// </summary>
public sealed class SyntheticJ1587Bus : ISyntheticBus
{
    /// <summary>
    /// Trace files and scene consumers branch on this value, so it must match the frames Generate
    /// produces.
    /// </summary>
    public VehicleProtocol Protocol => VehicleProtocol.J1708;

    /// <summary>
    /// The fault count in the text is computed from the manifest, so editing the fault arrays keeps
    /// this description accurate.
    /// </summary>
    public string Description =>
        $"Synthetic J1587 vehicle (Caterpillar-style ATA link): 3 controllers, {SyntheticVehicleFacts.TotalJ1587Faults} faults";

    /// <summary>
    /// Each Emitter takes a period and a start offset in microseconds; the 1 s fault broadcasts are
    /// staggered by 100, 150 and 200 ms so they never share a timestamp.
    /// </summary>
    public IEnumerable<BusFrame> Generate(TimeSpan duration) => SyntheticJ1939Bus.Run(
    [
        // Engine controller (MID 128).
        new Emitter(1_000_000, 100_000,
            (t, _) => FrameBuilder.J1708(t, SyntheticVehicleFacts.J1587EngineMid,
                FrameBuilder.Pid194Payload(SyntheticVehicleFacts.J1587EngineFaults))),
        // Brake controller (MID 136).
        new Emitter(1_000_000, 150_000,
            (t, _) => FrameBuilder.J1708(t, SyntheticVehicleFacts.J1587BrakeMid,
                FrameBuilder.Pid194Payload(SyntheticVehicleFacts.J1587BrakeFaults))),
        // Transmission controller (MID 130): empty fault list.
        new Emitter(1_000_000, 200_000,
            (t, _) => FrameBuilder.J1708(t, SyntheticVehicleFacts.J1587TransmissionMid, [J1587Diagnostics.DiagnosticPid, 0b00000000])),
        // 10 Hz engine speed: PID 190, 0.25 rpm/bit.
        new Emitter(100_000, 0, (t, tick) =>
        {
            // Engine speed sweeps 900 plus the triangle value, scaled by 4 for 0.25 rpm per bit;
            // e.g. 1400 rpm becomes 5600.
            ushort raw = (ushort)((900 + SyntheticJ1939Bus.Triangle(tick, 40, 500)) * 4);
            // The two data bytes are written low byte first; 5600 (0x15E0) goes out as 0xE0 then
            // 0x15.
            return FrameBuilder.J1708(t, SyntheticVehicleFacts.J1587EngineMid, [190, (byte)(raw & 0xFF), (byte)(raw >> 8)]);
        }),
        // 10 Hz PID 84 from the engine controller.
        new Emitter(100_000, 10_000, (t, tick) =>
            FrameBuilder.J1708(t, SyntheticVehicleFacts.J1587EngineMid,
                [84, (byte)SyntheticJ1939Bus.Triangle(tick, 50, 120)])),
    ], duration, VehicleProtocol.J1708);
}
