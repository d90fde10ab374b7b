using Renbelia.Protocols.J1939;

namespace Renbelia.Services;

/// <summary>
/// Clears the fault codes of every ECU: a request for DM11 (active codes) and one for DM3
/// (previously active codes), both to the global address. Each ECU answers with an
/// acknowledgement, which the session reports as it arrives.
/// </summary>
public sealed class ClearFaultCodesRoutine : ServiceRoutine
{
    public override string Name => "Clear fault codes";

    public override string Description =>
        "Erases active (DM11) and previously active (DM3) fault codes, with their freeze frames, in every ECU.";

    protected override SafetyInterlock BuildInterlock() => new SafetyInterlock()
        .Require("Vehicle stopped", c => c.VehicleSpeedKph, c => c.VehicleStopped, v => $"{v:F1} km/h")
        .Require("Park brake applied", c => c.ParkBrakeApplied, c => c.ParkBrakeApplied == true, b => b ? "applied" : "released");

    protected override string DescribeAction(VehicleConditions conditions) =>
        "Every ECU will be asked to erase its active and previously active fault codes, freeze frames and " +
        "readiness results. They cannot be read back afterwards; save a report first if you need them.";

    protected override ServiceResult ExecuteCore(IServiceContext context)
    {
        Transmit(context, Name, J1939Message.BuildRequest(J1939Pgn.Dm11, J1939Address.DiagnosticTool2),
                 "Request DM11 (PGN 65235): clear active fault codes, all ECUs");
        Transmit(context, Name, J1939Message.BuildRequest(J1939Pgn.Dm3, J1939Address.DiagnosticTool2),
                 "Request DM3 (PGN 65228): clear previously active fault codes, all ECUs");
        return new ServiceResult
        {
            Outcome = ServiceOutcome.Completed,
            Message = "Clear requests sent (DM11, DM3). Each ECU's acknowledgement appears in the status line.",
        };
    }
}
