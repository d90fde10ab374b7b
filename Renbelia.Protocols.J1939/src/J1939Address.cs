namespace Renbelia.Protocols.J1939;

/// <summary>
/// Source‑address (SA) values. Every CAN frame carries a one‑byte SA so receivers can tell
/// transmitters apart; the well‑known values below have standard meanings.
/// </summary>
/// <remarks>
/// Addresses 0‑127 are the "preferred" addresses reserved for powertrain and chassis
/// controllers — engine, transmission, brakes. 248‑255 are special: off‑board diagnostic
/// tools, data loggers, the null address and the broadcast destination.
/// </remarks>
public static class J1939Address
{
    /// <summary>Preferred address of engine #1.</summary>
    public const byte Engine1 = 0x00;

    /// <summary>Preferred address of engine #2.</summary>
    public const byte Engine2 = 0x01;

    /// <summary>Preferred address of transmission #1.</summary>
    public const byte Transmission1 = 0x03;

    /// <summary>Preferred address of the brake system (ABS).</summary>
    public const byte Brakes = 0x0B;

    /// <summary>Preferred address of the engine/service retarder.</summary>
    public const byte Retarder = 0x0F;

    /// <summary>Preferred address of the cruise control.</summary>
    public const byte Cruise = 0x11;

    /// <summary>Preferred address of the instrument cluster — the unit that drives the dashboard lamps.</summary>
    public const byte InstrumentCluster = 0x17;

    /// <summary>Preferred address of climate control.</summary>
    public const byte ClimateControl = 0x19;

    /// <summary>Preferred address of the body controller.</summary>
    public const byte BodyController = 0x21;

    /// <summary>Preferred address of the aftertreatment system.</summary>
    public const byte Aftertreatment = 0x3D;

    /// <summary>Preferred address of the cab controller.</summary>
    public const byte CabController = 0x31;

    /// <summary>Conventional address of the first off‑board diagnostic tool.</summary>
    public const byte DiagnosticTool1 = 0xF9;

    /// <summary>Conventional address of a second off‑board diagnostic tool.</summary>
    public const byte DiagnosticTool2 = 0xFA;

    /// <summary>Conventional address of an off‑board data logger.</summary>
    public const byte OffBoardDataLogger = 0xFB;

    /// <summary>The "I will not claim an address" value. Never used as a destination.</summary>
    public const byte Null = 0xFE;

    /// <summary>
    /// The broadcast destination. A frame addressed to 255 is delivered to every device
    /// on the link.
    /// </summary>
    public const byte Global = 0xFF;

    /// <summary>
    /// Renders a source address as text, using the standard names for the well‑known
    /// values and <c>SA n</c> for everything else.
    /// </summary>
    /// <param name="address">The address as it appeared on the wire.</param>
    /// <returns>For example <c>Engine #1</c> for SA 0 and <c>SA 42</c> for an anonymous one.</returns>
    public static string Describe(byte address)
        => address switch
        {
            Engine1 => "Engine #1",
            Engine2 => "Engine #2",
            Transmission1 => "Transmission #1",
            Brakes => "Brakes (ABS)",
            Retarder => "Retarder",
            Cruise => "Cruise Control",
            InstrumentCluster => "Instrument Cluster",
            ClimateControl => "Climate Control",
            BodyController => "Body Controller",
            CabController => "Cab Controller",
            Aftertreatment => "Aftertreatment",
            DiagnosticTool1 => "Off-board Diagnostic Tool #1",
            DiagnosticTool2 => "Off-board Diagnostic Tool #2",
            OffBoardDataLogger => "Off-board Data Logger",
            Null => "Null Address",
            Global => "Global (broadcast)",
            _ => $"SA {address}",
        };
}
