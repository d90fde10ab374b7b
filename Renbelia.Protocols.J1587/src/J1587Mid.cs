/*
 * Defines named constants for J1587 message IDs and turns a MID into display text. Describe
 * matches the named constants first, then labels 251-255 as reserved through IsReserved, and falls
 * back to "MID n" for anything else. J1587Message.ToString uses Describe to print each message's
 * sender. IsEngine is a separate check that covers only some of the named IDs.
 */
namespace Renbelia.Protocols.J1587;

/// <summary>
/// J1587 message identification (MIDs). Treat this as the known set, not a
/// complete one.
/// </summary>
public static class J1587Mid
{
    // Engines / propulsion
    public const byte Engine1 = 128;
    public const byte Turbocharger = 129;
    public const byte Transmission = 130;
    public const byte PowerTakeoff = 131;
    public const byte AxlePowerUnit = 132;
    public const byte AxleTrailer1 = 133;
    public const byte BrakesPowerUnit = 136;
    public const byte BrakesTrailer1 = 137;
    public const byte BrakesTrailer2 = 138;
    public const byte BrakesTrailer3 = 139;
    public const byte InstrumentCluster = 140;
    /// <summary>
    /// The values 246-250 sit just below the threshold used by IsReserved, so none of the named
    /// MIDs lands in the reserved range. Each of them reaches its own Describe arm.
    /// </summary>
    public const byte BrakesTrailer4 = 246;
    public const byte BrakesTrailer5 = 247;
    public const byte ForwardRoadImageProcessor = 248;
    public const byte BodyController = 249;
    public const byte SteeringColumnUnit = 250;

    // Tools
    public const byte OffBoardDiagnosticTool = 172;
    public const byte TripRecorder = 141;
    public const byte VehicleManagementSystem = 142;
    public const byte FuelSystem = 143;
    public const byte VehicleNavigation = 162;
    public const byte TirePressure = 178;
    public const byte CommunicationUnit = 181;

    /// <summary>MIDs 251-255 are reserved.</summary>
    public static bool IsReserved(byte mid) => mid >= 251;

    /// <summary>Returns the MID's allocated name, or <c>"Reserved (mid)"</c> for the
    /// reserved range, <c>"MID mid"</c> otherwise.</summary>
    public static string Describe(byte mid) => mid switch
    {
        Engine1 => "Engine #1",
        Turbocharger => "Turbocharger",
        Transmission => "Transmission",
        PowerTakeoff => "Power Takeoff",
        AxlePowerUnit => "Axle - Power Unit",
        AxleTrailer1 => "Axle - Trailer #1",
        BrakesPowerUnit => "Brakes - Power Unit (ABS)",
        BrakesTrailer1 => "Brakes - Trailer #1",
        BrakesTrailer2 => "Brakes - Trailer #2",
        BrakesTrailer3 => "Brakes - Trailer #3",
        InstrumentCluster => "Instrument Cluster",
        TripRecorder => "Trip Recorder",
        VehicleManagementSystem => "Vehicle Management System",
        FuelSystem => "Fuel System",
        VehicleNavigation => "Vehicle Navigation",
        OffBoardDiagnosticTool => "Off-board Diagnostic Tool",
        TirePressure => "Tire Pressure",
        CommunicationUnit => "Communication Unit",
        BrakesTrailer4 => "Brakes - Trailer #4",
        BrakesTrailer5 => "Brakes - Trailer #5",
        ForwardRoadImageProcessor => "Forward Road Image Processor",
        BodyController => "Body Controller",
        SteeringColumnUnit => "Steering Column Unit",
        _ when IsReserved(mid) => $"Reserved ({mid})",
        _ => $"MID {mid}",
    };

    /// <summary>
    /// Pattern "and" binds tighter than "or", so this reads as 128, or 175, or 183 through 186. For
    /// example, 184 matches the range and returns true, while 129 (Turbocharger) returns false.
    /// Values 175 and 183-186 have no named constant, so Describe prints them as "MID 175" and so
    /// on.
    /// </summary>
    public static bool IsEngine(byte mid) => mid is Engine1 or 175 or >= 183 and <= 186;
}
