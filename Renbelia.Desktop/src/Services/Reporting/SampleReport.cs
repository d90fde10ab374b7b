/*
 * Builds one fixed ReportData describing a simulated session: four controllers, three active
 * faults, two stored faults and four live readings. Only GeneratedAt varies between calls, taking
 * the local clock time; every other field is a literal. The derived counts on ReportData follow
 * from these lists, so the sample gives ControllerCount 4, ActiveCount 3 and StoredCount 2.
 */
namespace Renbelia.Desktop.Services.Reporting;

/// <summary>A canned session for exercising the PDF toolchain without hardware.</summary>
public static class SampleReport
{
    /// <summary>
    /// Each call returns a new record with new lists. OemCodes is null in every fault here, so code
    /// that prints it receives null rather than text. The Severity strings stay within the three
    /// values ReportData documents, and the stored faults carry an empty SuggestedAction.
    /// </summary>
    public static ReportData Build() => new()
    {
        GeneratedAt = DateTimeOffset.Now,
        SourceName = "Demo vehicle (simulated)",
        Vin = "1XKAD49X0MJ000000",
        Controllers =
        [
            new("SA 0", "Engine #1", "Engine - mfg 682", 2, "RED STOP + AMBER"),
            new("SA 3", "Transmission #1", "Transmission - mfg 682", 0, ""),
            new("SA 11", "Brakes (ABS)", "Brakes - mfg 682", 1, "AMBER"),
            new("SA 61", "Aftertreatment", "Aftertreatment - mfg 682", 0, ""),
        ],
        ActiveFaults =
        [
            new("SA 0 · Engine #1", "SPN 3251 FMI 2",
                "Aftertreatment 1 Diesel Particulate Filter Differential Pressure",
                "Data erratic, intermittent or incorrect", "×5", null, "Critical",
                "Signal is intermittent or erratic. Check the sensor connector and harness."),
            new("SA 0 · Engine #1", "SPN 157 FMI 3", "Engine Injector Metering Rail 1 Pressure",
                "Voltage above normal or shorted high", "×12", null, "Critical",
                "Voltage high / shorted high. Inspect the signal circuit for a short to a voltage source."),
            new("SA 11 · Brakes (ABS)", "SPN 789 FMI 7", "Unknown parameter (SPN 789)",
                "Mechanical system not responding properly", "×2", null, "Warning",
                "Mechanical system not responding. The component may be stuck or obstructed."),
        ],
        StoredFaults =
        [
            new("SA 0 · Engine #1", "SPN 110 FMI 0", "Engine Coolant Temperature",
                "Data valid but above normal operating range", "×3", null, "Info", ""),
            new("SA 0 · Engine #1", "SPN 100 FMI 1", "Engine Oil Pressure",
                "Data valid but below normal operating range", "×1", null, "Info", ""),
        ],
        LiveParameters =
        [
            new("Engine Speed", "1150 rpm", "Engine"),
            new("Engine Coolant Temperature", "81 °C", "Cooling"),
            new("Engine Intake Manifold 1 Pressure (Boost)", "140 kPa", "AirIntakeExhaust"),
            new("Engine Oil Pressure", "380 kPa", "Lubrication"),
        ],
    };
}
