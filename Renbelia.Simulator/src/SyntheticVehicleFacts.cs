using Renbelia.Protocols.J1587;

namespace Renbelia.Simulator;

/// <summary>
/// The known-fault manifest shared by every synthesized scene. J1939 faults are
/// SPN / FMI / occurrence-count triples per source address; J1587 faults carry
/// their raw identifier and kind per MID.
/// </summary>
public static class SyntheticVehicleFacts
{
    // ---------------- J1939 ----------------

    /// <summary>Source addresses of the generated J1939 vehicle, one per J1939 module.</summary>
    public static readonly byte[] ExpectedJ1939Addresses = [0x00, 0x03, 0x0B, 0x3D];

    /// <summary>Engine (0x00) active faults, DM1 order: SPN 3251 FMI 2 OC 5, SPN 157 FMI 3 OC 12.</summary>
    public static readonly (uint Spn, byte Fmi, byte OccurrenceCount)[] EngineActiveFaults =
        [(3251, 2, 5), (157, 3, 12)];

    /// <summary>Brake (0x0B) active faults: SPN 789 FMI 7 OC 2.</summary>
    public static readonly (uint Spn, byte Fmi, byte OccurrenceCount)[] BrakeActiveFaults =
        [(789, 7, 2)];

    /// <summary>
    /// Stored, permanent and pending faults are not included; this counts only the active faults
    /// from engine and brake.
    /// </summary>
    public static int TotalJ1939ActiveFaults => EngineActiveFaults.Length + BrakeActiveFaults.Length;

    /// <summary>Engine DM2: two stored (previously-active) faults.</summary>
    public static readonly (uint Spn, byte Fmi, byte OccurrenceCount)[] EngineStoredFaults =
        [(110, 0, 3), (100, 1, 1)];

    /// <summary>Engine DM12: one stored permanent fault.</summary>
    public static readonly (uint Spn, byte Fmi, byte OccurrenceCount)[] EnginePermanentFaults =
        [(3251, 2, 5)];

    /// <summary>Engine DM6: one pending fault, SPN 3226 FMI 18.</summary>
    public static readonly (uint Spn, byte Fmi, byte OccurrenceCount)[] EnginePendingFaults =
        [(3226, 18, 1)];

    /// <summary>Source addresses that report no faults.</summary>
    public static readonly byte[] J1939AddressesWithoutFaults = [0x03, 0x3D];

    /// <summary>Engine DM lamp status byte.</summary>
    public const byte EngineLampByte = 0b_00_01_01_00;

    /// <summary>Brake DM lamp status byte.</summary>
    public const byte BrakeLampByte = 0b_00_00_01_00;

    /// <summary>Manufacturer code (11-bit) of the synthetic identity (682 = 0x2AA).</summary>
    public const ushort SyntheticManufacturerCode = 682;

    /// <summary>
    /// One microsecond per timestamp unit, matching the microsecond periods the emitters use.
    /// </summary>
    public const int TimeStampWeightMicros = 1;

    /// <summary>J1939 source address of the synthetic engine ECM.</summary>
    public const byte J1939EngineAddress = 0x00;

    /// <summary>J1939 source address of the synthetic transmission controller.</summary>
    public const byte J1939TransmissionAddress = 0x03;

    /// <summary>J1939 source address of the synthetic brake controller.</summary>
    public const byte J1939BrakeAddress = 0x0B;

    /// <summary>J1939 source address of the synthetic aftertreatment controller.</summary>
    public const byte J1939AftertreatmentAddress = 0x3D;

    // ---------------- J1587 ----------------

    /// <summary>MID of the synthetic J1587 engine controller.</summary>
    public const byte J1587EngineMid = 128;

    /// <summary>MID of the synthetic J1587 transmission controller.</summary>
    public const byte J1587TransmissionMid = 130;

    /// <summary>MID of the synthetic J1587 brake controller.</summary>
    public const byte J1587BrakeMid = 136;

    /// <summary>MIDs present on the J1587 link (engine, transmission, brake).</summary>
    public static readonly byte[] ExpectedJ1587Mids = [0x80, 0x82, 0x88];

    /// <summary>J1587 engine (MID 128) faults: SID 1 FMI 3 OC 5 active, PID 100 FMI 1 OC 1 inactive.</summary>
    public static readonly (ushort Raw, J1587IdentifierKind Kind, bool IsInactive, byte OccurrenceCount, byte Fmi)[] J1587EngineFaults =
        [(1, J1587IdentifierKind.SubsystemId, false, 5, 3), (100, J1587IdentifierKind.ParameterId, true, 1, 1)];

    /// <summary>J1587 brake (MID 136) faults: SID 7 FMI 2 OC 4 active.</summary>
    public static readonly (ushort Raw, J1587IdentifierKind Kind, bool IsInactive, byte OccurrenceCount, byte Fmi)[] J1587BrakeFaults =
        [(7, J1587IdentifierKind.SubsystemId, false, 4, 2)];

    /// <summary>
    /// Both engine faults are counted, the inactive one included, because each one appears in the
    /// PID 194 payload.
    /// </summary>
    public static int TotalJ1587Faults => J1587EngineFaults.Length + J1587BrakeFaults.Length;

    /// <summary>MIDs that emit an empty fault list.</summary>
    public static readonly byte[] J1587MidsWithoutFaults = [0x82];

    /// <summary>The PID 194 fault list of each MID in <see cref="ExpectedJ1587Mids"/>.</summary>
    public static readonly IReadOnlyDictionary<byte, (ushort Raw, J1587IdentifierKind Kind, bool IsInactive, byte OccurrenceCount, byte Fmi)[]> J1587ActiveFaults =
        new Dictionary<byte, (ushort, J1587IdentifierKind, bool, byte, byte)[]>
        {
            [J1587EngineMid] = J1587EngineFaults,
            [J1587TransmissionMid] = [],
            [J1587BrakeMid] = J1587BrakeFaults,
        };

    /// <summary>Transmission (MID 130) stored faults, sent inactive: PID 191 FMI 2 OC 1.</summary>
    public static readonly (ushort Raw, J1587IdentifierKind Kind, bool IsInactive, byte OccurrenceCount, byte Fmi)[] J1587Mid130Stored =
        [(191, J1587IdentifierKind.ParameterId, true, 1, 2)];
}
