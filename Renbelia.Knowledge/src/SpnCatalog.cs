/*
 * Supplies a fixed, read-only list of standard J1939 parameter definitions that code can use to
 * attach a name, vehicle system and unit to an SPN number. Build creates the list once and calls
 * the Def helper for each entry, so every definition carries SaeStandard provenance; WellKnown
 * then exposes that list. Entries are grouped under comment headings, but each entry's own
 * VehicleSystem argument decides its classification: SPN 1136 sits under the Engine heading yet is
 * tagged Electrical. Each SPN that LiveParameterDecoder turns into a reading, such as 190, 110,
 * 3216 or 4364, has an entry here whose unit matches that decoder's scaling.
 */
using System.Collections.Generic;

namespace Renbelia.Knowledge;

/// <summary>
/// A built-in starter knowledge pack: a curated set of well-known J1939 SPN definitions, so common
/// engine/aftertreatment/transmission parameter names resolve out of the box.
/// </summary>
public static class SpnCatalog
{
    /// <summary>
    /// Initialised once from Build, the first time the class is used, and every read returns that
    /// same list in the source order below. LiveParameterDecoder scales raw bytes into the units
    /// written here, so the two must stay in step. For example, a coolant byte of 130 for SPN 110
    /// decodes as 130 × 1 − 40 = 90, which reads correctly only because the unit below is °C.
    /// Changing a unit here without changing the decoder's scale or offset would mislabel live
    /// values.
    /// </summary>
    public static IReadOnlyList<SpnDefinition> WellKnown { get; } = Build();

    /// <summary>
    /// Shorthand constructor for one entry that fixes Provenance to SaeStandard, so every
    /// definition in this catalog reports that source. Units and Notes stay null unless they are
    /// passed. Discrete switches, status flags and identifiers such as SPN 70, 3700 or 1634 are
    /// created without units, and SpnDefinition.ToString then leaves out the parenthesised unit.
    /// The named argument notes: lets an entry carry a note while its units stay null.
    /// </summary>
    private static SpnDefinition Def(uint spn, string name, VehicleSystem system, string? units = null, string? notes = null)
        => new() { Spn = spn, Name = name, System = system, Units = units, Notes = notes, Provenance = KnowledgeProvenance.SaeStandard };

    /// <summary>
    /// Returns a new array from a collection expression, with no de-duplication and no sorting. A
    /// new entry must therefore use an SPN that is not already listed, and its position matters
    /// only to callers that walk WellKnown in order. As written, each SPN appears once. For
    /// example, 3241 and 3242 are separate entries, both decoded from the DPF intake message at
    /// offsets 0 and 2. Units follow each SPN's scaling: temperatures are in °C, pressures in kPa
    /// except rail pressure 157 in MPa, fuel rates in L/h, and totals in L or h. Notes record what
    /// the name alone lacks, such as the ETC2 offset for SPN 523, where a raw 125 means neutral, or
    /// that SPN 3696 is an operator force switch rather than a status value.
    /// </summary>
    private static SpnDefinition[] Build() =>
    [
        // Engine
        Def(190,  "Engine Speed", VehicleSystem.Engine, "rpm"),
        Def(91,   "Accelerator Pedal Position 1", VehicleSystem.Engine, "%"),
        Def(92,   "Engine Percent Load At Current Speed", VehicleSystem.Engine, "%"),
        Def(512,  "Driver's Demand Engine Percent Torque", VehicleSystem.Engine, "%"),
        Def(513,  "Actual Engine Percent Torque", VehicleSystem.Engine, "%"),
        Def(247,  "Engine Total Hours of Operation", VehicleSystem.Engine, "h"),
        Def(108,  "Barometric Pressure", VehicleSystem.Engine, "kPa"),
        Def(1136, "Engine ECU Temperature", VehicleSystem.Electrical, "°C"),

        // Lubrication
        Def(100,  "Engine Oil Pressure", VehicleSystem.Lubrication, "kPa"),
        Def(98,   "Engine Oil Level", VehicleSystem.Lubrication, "%"),
        Def(175,  "Engine Oil Temperature 1", VehicleSystem.Lubrication, "°C"),

        // Cooling
        Def(110,  "Engine Coolant Temperature", VehicleSystem.Cooling, "°C"),
        Def(111,  "Engine Coolant Level", VehicleSystem.Cooling, "%"),
        Def(1134, "Engine Intake Manifold 1 Air Temperature (high resolution)", VehicleSystem.Cooling, "°C"),

        // Fuel system
        Def(94,   "Engine Fuel Delivery Pressure", VehicleSystem.FuelSystem, "kPa"),
        Def(96,   "Fuel Level 1", VehicleSystem.FuelSystem, "%"),
        Def(157,  "Engine Injector Metering Rail 1 Pressure", VehicleSystem.FuelSystem, "MPa"),
        Def(174,  "Engine Fuel Temperature 1", VehicleSystem.FuelSystem, "°C"),
        Def(183,  "Engine Fuel Rate", VehicleSystem.FuelSystem, "L/h"),
        Def(651,  "Engine Injector Cylinder 1", VehicleSystem.FuelSystem),
        Def(652,  "Engine Injector Cylinder 2", VehicleSystem.FuelSystem),
        Def(653,  "Engine Injector Cylinder 3", VehicleSystem.FuelSystem),
        Def(654,  "Engine Injector Cylinder 4", VehicleSystem.FuelSystem),
        Def(655,  "Engine Injector Cylinder 5", VehicleSystem.FuelSystem),
        Def(656,  "Engine Injector Cylinder 6", VehicleSystem.FuelSystem),

        // Intake/exhaust / turbo / EGR
        Def(102,  "Engine Intake Manifold 1 Pressure (Boost)", VehicleSystem.AirIntakeExhaust, "kPa"),
        Def(105,  "Engine Intake Manifold 1 Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(132,  "Engine Intake Air Mass Flow Rate", VehicleSystem.AirIntakeExhaust, "kg/h"),
        Def(1127, "Engine Turbocharger 1 Boost Pressure", VehicleSystem.AirIntakeExhaust, "kPa"),
        Def(1172, "Engine Turbocharger 1 Compressor Intake Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(1180, "Engine Turbocharger 1 Turbine Intake Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(411,  "Engine EGR 1 Differential Pressure", VehicleSystem.AirIntakeExhaust, "kPa"),
        Def(412,  "Engine EGR 1 Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(2791, "Engine EGR 1 Valve Position", VehicleSystem.AirIntakeExhaust, "%"),

        // Aftertreatment: DPF
        Def(3251, "Aftertreatment 1 Diesel Particulate Filter Differential Pressure", VehicleSystem.Aftertreatment, "kPa"),
        Def(3241, "Aftertreatment 1 Exhaust Gas Temperature 1 (DPF Intake)", VehicleSystem.Aftertreatment, "°C"),
        Def(3246, "Aftertreatment 1 Diesel Particulate Filter Outlet Gas Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(3719, "Aftertreatment 1 Diesel Particulate Filter Soot Load", VehicleSystem.Aftertreatment, "%"),
        Def(3720, "Aftertreatment 1 Diesel Particulate Filter Ash Load", VehicleSystem.Aftertreatment, "%"),

        // Aftertreatment: NOx / SCR / DEF
        Def(3216, "Aftertreatment 1 Intake NOx", VehicleSystem.Aftertreatment, "ppm"),
        Def(3226, "Aftertreatment 1 Outlet NOx", VehicleSystem.Aftertreatment, "ppm"),
        Def(1761, "Aftertreatment 1 Diesel Exhaust Fluid Tank Volume", VehicleSystem.Aftertreatment, "%", "DEF/AdBlue level"),
        Def(3031, "Aftertreatment 1 Diesel Exhaust Fluid Tank Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(3364, "Aftertreatment 1 Diesel Exhaust Fluid Quality", VehicleSystem.Aftertreatment, "%"),
        Def(4360, "Aftertreatment 1 SCR Catalyst Intake Gas Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(4363, "Aftertreatment 1 SCR Catalyst Outlet Gas Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(4364, "Aftertreatment 1 SCR Conversion Efficiency", VehicleSystem.Aftertreatment, "%"),
        Def(5246, "Aftertreatment SCR Operator Inducement Severity", VehicleSystem.Aftertreatment, notes: "DEF-related derate/inducement level"),

        // DPF service state
        Def(3701, "Aftertreatment 1 Diesel Particulate Filter Status",            VehicleSystem.Aftertreatment, notes: "DPF status (DPFC1)"),
        Def(3700, "Aftertreatment 1 DPF Active Regeneration Status",              VehicleSystem.Aftertreatment),
        Def(3699, "Aftertreatment 1 DPF Passive Regeneration Status",             VehicleSystem.Aftertreatment),
        Def(3695, "Aftertreatment 1 DPF Regeneration Inhibit Switch",             VehicleSystem.Aftertreatment, notes: "operator inhibit (Cab Message 1)"),
        Def(3696, "Aftertreatment 1 DPF Regeneration Force Switch",               VehicleSystem.Aftertreatment, notes: "operator force (Cab Message 1) - NOT a status SPN"),
        Def(3710, "Aftertreatment 1 DPF Active Regeneration Inhibited Due to Parking Brake Not Set",    VehicleSystem.Aftertreatment),
        Def(3708, "Aftertreatment 1 DPF Active Regeneration Inhibited Due to Out of Neutral",            VehicleSystem.Aftertreatment),
        Def(3716, "Aftertreatment 1 DPF Active Regeneration Inhibited Due to Engine Not Warmed Up",      VehicleSystem.Aftertreatment),

        // Transmission
        Def(523,  "Transmission Current Gear", VehicleSystem.Transmission, notes: "ETC2, +125 offset; 125 = neutral"),
        Def(524,  "Transmission Selected Gear", VehicleSystem.Transmission, notes: "ETC2, +125 offset"),

        // Electrical / chassis
        Def(168,  "Battery Potential / Electrical Potential", VehicleSystem.Electrical, "V"),
        Def(158,  "Keyswitch Battery Potential", VehicleSystem.Electrical, "V"),
        Def(84,   "Wheel-Based Vehicle Speed", VehicleSystem.Brakes, "km/h"),
        Def(70,   "Parking Brake Switch", VehicleSystem.Brakes, notes: "discrete: applied / released"),

        // Network info
        Def(639,  "J1939 Network #1 (Primary Vehicle Network)", VehicleSystem.VehicleNetwork),
        Def(1231, "J1939 Network #2", VehicleSystem.VehicleNetwork),

        // Additional common engine/aftertreatment/transmission analog SPNs
        Def(51,   "Engine Throttle Valve 1 Position", VehicleSystem.AirIntakeExhaust, "%"),
        Def(95,   "Engine Fuel Filter Differential Pressure", VehicleSystem.FuelSystem, "kPa"),
        Def(97,   "Water In Fuel Indicator", VehicleSystem.FuelSystem, notes: "discrete"),
        Def(99,   "Engine Oil Filter Differential Pressure", VehicleSystem.Lubrication, "kPa"),
        Def(106,  "Engine Air Inlet Pressure", VehicleSystem.AirIntakeExhaust, "kPa"),
        Def(107,  "Engine Air Filter 1 Differential Pressure", VehicleSystem.AirIntakeExhaust, "kPa"),
        Def(109,  "Engine Coolant Pressure", VehicleSystem.Cooling, "kPa"),
        Def(172,  "Engine Air Inlet Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(173,  "Engine Exhaust Gas Temperature", VehicleSystem.AirIntakeExhaust, "°C"),
        Def(2432, "Engine Demand - Percent Torque", VehicleSystem.Engine, "%"),
        Def(1109, "Engine Protection System Approaching Shutdown", VehicleSystem.Engine, notes: "warning"),
        Def(1110, "Engine Protection System Has Shutdown Engine", VehicleSystem.Engine, notes: "warning"),
        Def(235,  "Engine Total Idle Hours", VehicleSystem.Engine, "h"),
        Def(236,  "Engine Total Idle Fuel Used", VehicleSystem.Engine, "L"),
        Def(250,  "Engine Total Fuel Used", VehicleSystem.FuelSystem, "L"),
        Def(245,  "Total Vehicle Distance", VehicleSystem.Body, "km"),
        Def(114,  "Net Battery Current", VehicleSystem.Electrical, "A"),
        Def(115,  "Alternator Current", VehicleSystem.Electrical, "A"),
        Def(127,  "Transmission Oil Pressure", VehicleSystem.Transmission, "kPa"),
        Def(161,  "Transmission Input Shaft Speed", VehicleSystem.Transmission, "rpm"),
        Def(177,  "Transmission Oil Temperature", VehicleSystem.Transmission, "°C"),
        Def(598,  "Clutch Switch", VehicleSystem.Transmission, notes: "discrete"),
        Def(521,  "Brake Pedal Position", VehicleSystem.Brakes, "%"),
        Def(597,  "Brake Switch", VehicleSystem.Brakes, notes: "discrete"),
        Def(171,  "Ambient Air Temperature", VehicleSystem.Cab, "°C"),
        Def(3480, "Aftertreatment 1 Fuel Rate", VehicleSystem.Aftertreatment, "L/h"),
        Def(3242, "Aftertreatment 1 Diesel Particulate Filter Intake Gas Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(3250, "Aftertreatment 1 Diesel Particulate Filter Intermediate Gas Temperature", VehicleSystem.Aftertreatment, "°C"),
        Def(3609, "Aftertreatment 1 Diesel Particulate Filter Intake Pressure", VehicleSystem.Aftertreatment, "kPa"),
        Def(4794, "Aftertreatment 1 SCR Catalyst Reagent Consumption", VehicleSystem.Aftertreatment, "L"),
        Def(1634, "Calibration Verification Number", VehicleSystem.Engine, notes: "DM19 CVN"),
        Def(1635, "Calibration Identification", VehicleSystem.Engine, notes: "DM19 CAL ID"),
    ];
}
