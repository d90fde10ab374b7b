namespace Renbelia.Knowledge;

/// <summary>
/// Turns the J1939 <i>Failure Mode Indicator</i> into something a mechanic can act on: what
/// this failure mode <i>means</i> decoupled from the SPN it applies to, a failure category,
/// and a suggested next step.
/// </summary>
public static class FmiGuidance
{
    /// <summary>A coarse bucket of what kind of fault an FMI describes.</summary>
    public enum Category
    {
        /// <summary>The signal is outside its expected range (high/low or above/below normal).</summary>
        SignalRange,
        /// <summary>An electrical fault: open, shorted, grounded, or bad supply current.</summary>
        Electrical,
        /// <summary>A mechanical/actuator failure — the component is present but not responding correctly.</summary>
        Mechanical,
        /// <summary>A signal-quality fault: erratic, intermittent, or drifting rate-of-change.</summary>
        Signal,
        /// <summary>The component needs calibration or configuration before its signal is trustworthy.</summary>
        Calibration,
        /// <summary>A fault inside the reporting controller itself rather than with the observed component.</summary>
        Internal,
        /// <summary>A data-link/communication fault rather than a sensed value.</summary>
        Network,
        /// <summary>A manufacturer-specific or otherwise uncategorized fault.</summary>
        Other,
    }

    /// <summary>The failure category for an FMI.</summary>
    public static Category CategoryOf(byte fmi) => fmi switch
    {
        0 or 1 or 15 or 16 or 17 or 18 or 20 or 21 => Category.SignalRange,
        3 or 4 or 5 or 6 => Category.Electrical,
        7 => Category.Mechanical,
        2 or 8 or 10 => Category.Signal,
        13 => Category.Calibration,
        12 => Category.Internal,
        9 or 19 => Category.Network,
        _ => Category.Other,
    };

    /// <summary>
    /// A concrete, plain-English recommended next step for this FMI — independent of which
    /// SPN it was reported against. Wording is deliberately framed as guidance, not a verdict:
    /// the sensor is not always the cause and many of these conditions can also come from
    /// wiring or the reporting controller itself.
    /// </summary>
    public static string SuggestedAction(byte fmi) => fmi switch
    {
        0 => "Reading is above the normal range. Confirm whether the actual condition is genuinely high before suspecting the sensor.",
        1 => "Reading is below the normal range. Confirm whether the actual condition is genuinely low before suspecting the sensor.",
        2 => "Signal is intermittent or erratic. Check the sensor connector and harness for corrosion, a loose or spread pin, or chafing.",
        3 => "Voltage high / shorted high. Inspect the signal circuit for a short to a voltage source or an open on the ground/return side.",
        4 => "Voltage low / shorted low. Inspect the signal circuit for a short to ground or a failed sensor pulling the line low.",
        5 => "Current low / open circuit. Check for a disconnected connector, broken wire, or open in the component.",
        6 => "Current high / grounded circuit. Check for a short to ground or a component with abnormally low resistance.",
        7 => "Mechanical system not responding. The component may be stuck, seized, or obstructed; verify actuation before replacing the driver.",
        8 => "Abnormal signal frequency, pulse width, or period. Check the sensor, its trigger/tone wheel, and the wiring.",
        9 => "Abnormal update rate. Usually a data-link or source-module issue rather than the sensor itself.",
        10 => "Abnormal rate of change. Check for an intermittent connection or a rapidly failing sensor.",
        11 => "Root cause not identifiable by the controller. Read the freeze frame and correlate with other active faults.",
        12 => "The controller reports an internal device fault. Inspect power and grounds to the module before condemning it.",
        13 => "Out of calibration. Perform the required calibration/relearn procedure for this component.",
        14 => "Manufacturer-specific condition. Consult the OEM service information for this SPN.",
        15 or 16 => "Reading above normal (least/moderate severity). Trend the value; often an early warning rather than a hard failure.",
        17 or 18 => "Reading below normal (least/moderate severity). Trend the value; often an early warning rather than a hard failure.",
        19 => "Network data received in error. Investigate the transmitting module and the data link, not this controller.",
        20 => "Value drifted high. Suspect a slowly failing or contaminated sensor.",
        21 => "Value drifted low. Suspect a slowly failing or contaminated sensor.",
        31 => "The condition exists. Refer to the SPN definition and freeze frame for what condition is being reported.",
        _ => "Refer to the OEM service information for this failure mode.",
    };
}
