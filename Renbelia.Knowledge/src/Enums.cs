namespace Renbelia.Knowledge;

/// <summary>The conventional vehicle system a subsystem or DTC belongs to.</summary>
public enum VehicleSystem
{
    /// <summary>Unknown or not applicable.</summary>
    Unknown = 0,
    /// <summary>Engine core (block, crankshaft, timing, compression).</summary>
    Engine,
    /// <summary>Fuel system (injection, pumps, fuel pressure).</summary>
    FuelSystem,
    /// <summary>Air intake and exhaust (turbocharger, intake manifold, exhaust manifold).</summary>
    AirIntakeExhaust,
    /// <summary>Emissions aftertreatment (DPF, DEF/SCR, NOx sensors).</summary>
    Aftertreatment,
    /// <summary>Cooling system (coolant, thermostat, radiator).</summary>
    Cooling,
    /// <summary>Lubrication (oil pressure, oil level).</summary>
    Lubrication,
    /// <summary>Electrical (alternator, batteries, charge).</summary>
    Electrical,
    /// <summary>Transmission and driveline.</summary>
    Transmission,
    /// <summary>Brake system (truck air brakes).</summary>
    Brakes,
    /// <summary>On-vehicle network and ECU-reported faults.</summary>
    VehicleNetwork,
    /// <summary>Body (trailer/implement on J1939, gauges, lighting... on other buses).</summary>
    Body,
    /// <summary>Cab (instrument cluster, doors, HVAC interface).</summary>
    Cab,
}

/// <summary>Where a piece of fault knowledge came from, to keep legal exposure visible in code and data.</summary>
public enum KnowledgeProvenance
{
    /// <summary>Derived from an SAE standard (licensed annex text, paraphrased here).</summary>
    SaeStandard = 0,
    /// <summary>From a licensed SAE J1939DA annex file.</summary>
    LicensedAnnex,
    /// <summary>From an OEM module such as HINO-J1939.XML (schema + original wording).</summary>
    OemModule,
    /// <summary>Community / field-observed, verify before relying on it.</summary>
    Community,
}
