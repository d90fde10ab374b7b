using System;
using System.Collections.Generic;
using System.Linq;
using Renbelia.Core;
using Renbelia.Protocols.J1587;

namespace Renbelia.Simulator;

/// <summary>
/// Synthetic J1708/J1587 vehicle: every MID broadcasts its active faults (PID 194) each second
/// and a short fixed frame every 30 s; MID 130 also broadcasts its stored faults as a PID 194
/// frame every 30 s. Fault sets come from SyntheticVehicleFacts.
/// </summary>
public sealed class SyntheticJ1708Bus : ISyntheticBus
{
    public VehicleProtocol Protocol => VehicleProtocol.J1708;

    public string Description => $"Synthetic J1708/J1587 vehicle: MIDs {string.Join("/", SyntheticVehicleFacts.ExpectedJ1587Mids)}, {SyntheticVehicleFacts.TotalJ1587Faults} active faults";

    public IEnumerable<BusFrame> Generate(TimeSpan duration)
    {
        List<Emitter> emitters = new();
        // Each MID adds two emitters in list order, so at equal due times its active-fault frame
        // precedes its 30 s frame.
        foreach (byte mid in SyntheticVehicleFacts.ExpectedJ1587Mids)
        {
            (ushort Identifier, J1587IdentifierKind Kind, bool, byte, byte)[] faults = SyntheticVehicleFacts.J1587ActiveFaults[mid];
            // One active-fault frame per second from time zero. The payload is rebuilt from the
            // captured fault array on every emission.
            emitters.Add(new Emitter(
                1_000_000,
                0,
                (micros, _) => FrameBuilder.J1708(micros, mid, FrameBuilder.Pid194Payload(faults))));
            // The 90 ms offset keeps this frame from sharing an instant with the 1 s frames, which
            // fall on whole seconds.
            emitters.Add(new Emitter(
                30_000_000,
                90_000,
                (micros, _) => FrameBuilder.J1708(micros, mid, new byte[] { 0x01, 0x01, 0xFF })));
        }
        // This is added after the loop, so at 30 s boundaries it follows every per-MID frame; the
        // 150 ms offset also separates it from them.
        emitters.Add(new Emitter(
            30_000_000,
            150_000,
            (micros, _) => FrameBuilder.J1708(micros, SyntheticVehicleFacts.J1587TransmissionMid, FrameBuilder.Pid194Payload(SyntheticVehicleFacts.J1587Mid130Stored))));
        // Uses the J1939 bus's merge loop, so ordering and duration rules are identical on both
        // buses.
        return SyntheticJ1939Bus.Run(emitters, duration, VehicleProtocol.J1708);
    }
}
