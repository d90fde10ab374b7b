using Renbelia.Protocols.J1939;

namespace Renbelia.Services;

/// <summary>
/// Asks the engine to start a parked (stationary) regeneration of the diesel particulate filter.
/// The engine then idles up and runs the exhaust hot until the filter is clean; its progress shows
/// in the aftertreatment status.
/// </summary>
public sealed class ForcedRegenerationRoutine : ServiceRoutine
{
    // CM1, Cab Message 1 (PGN 57344): byte 6 bits 3-4 are SPN 3696, DPF regeneration force switch (01 = on).
    private const uint CabMessage1 = 0x00E000;

    /// <summary>Below this the engine is not yet warm enough to hold regeneration temperatures.</summary>
    private const double MinimumCoolantC = 60.0;

    public override string Name => "Forced regeneration";

    public override string Description =>
        "Starts a parked DPF regeneration: the engine raises idle and burns the soot out of the filter.";

    protected override SafetyInterlock BuildInterlock() => new SafetyInterlock()
        .Require("Vehicle stopped", c => c.VehicleSpeedKph, c => c.VehicleStopped, v => $"{v:F1} km/h")
        .Require("Park brake applied", c => c.ParkBrakeApplied, c => c.ParkBrakeApplied == true, b => b ? "applied" : "released")
        .Require("Transmission in neutral", c => c.TransmissionInNeutral, c => c.TransmissionInNeutral == true, b => b ? "neutral" : "in gear")
        .Require("Engine running", c => c.EngineSpeedRpm, c => c.EngineRunning, r => $"{r:F0} rpm")
        .Require($"Coolant at least {MinimumCoolantC:F0} °C", c => c.CoolantTempC, c => c.CoolantTempC >= MinimumCoolantC, t => $"{t:F0} °C")
        .Require("Red stop lamp off", c => c.RedStopLampActive, c => c.RedStopLampActive == false, b => b ? "lit" : "off");

    protected override string DescribeAction(VehicleConditions conditions) =>
        $"The engine (now {conditions.EngineSpeedRpm:F0} rpm, coolant {conditions.CoolantTempC:F0} °C) will raise its idle " +
        "and heat the exhaust to burn the particulate filter clean, which can take 20 to 40 minutes. Keep people and " +
        "anything flammable clear of the exhaust outlet and do not drive off until it has finished.";

    protected override ServiceResult ExecuteCore(IServiceContext context)
    {
        // Every field of CM1 but the force switch reads "not available / take no action" (all ones).
        byte[] data = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xF7, 0xFF, 0xFF };
        Transmit(context, Name, J1939Message.BuildForTransmit(CabMessage1, 6, J1939Address.DiagnosticTool2, J1939Address.Engine1, data),
                 "CM1 (PGN 57344) to the engine: SPN 3696 regeneration force switch on");
        return new ServiceResult
        {
            Outcome = ServiceOutcome.Completed,
            Message = "Regeneration request sent to the engine. Follow its progress on the aftertreatment page.",
        };
    }
}
