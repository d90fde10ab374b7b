namespace Renbelia.Protocols.J1939;

/// <summary>Parameter group numbers used by this library.</summary>
public static class J1939Pgn
{
   // Network management
   public const uint Request = 0x00EA00;              // 59904 - asks for a PGN
   /// <summary>
   /// Point-to-point PGNs (PF below 240) are listed here with the destination byte zeroed, matching
   /// what J1939Message.Normalize returns.
   /// </summary>
   public const uint Acknowledgment = 0x00E800;       // 59392 - answers a named PGN with ACK/NACK/busy
   public const uint TpCm = 0x00EC00;                 // 60416 - connection management
   public const uint TpDt = 0x00EB00;                 // 60160 - data transfer
   /// <summary>
   /// A source of 254 in this PGN means cannot-claim, not a claim.
   /// </summary>
   public const uint AddressClaimed = 0x00EE00;       // 60928 - claim, or cannot-claim (SA 254/255)

   // Diagnostics
   public const uint ComponentIdentification = 0x00FEEB; // 65259 - make/model/serial
   public const uint SoftwareIdentification = 0x00FEDA;  // 65242
   public const uint VehicleIdentification = 0x00FEEC;   // 65260 - the VIN
   public const uint Dm1 = 0x00FECA;                  // 65226 - active faults, broadcast 1 Hz
   public const uint Dm2 = 0x00FECB;                  // 65227 - previously active faults
   public const uint Dm3 = 0x00FECC;                  // 65228 - clears previously-active faults
   public const uint Dm4 = 0x00FECD;                  // 65229 - freeze-frame conditions
   public const uint Dm5 = 0x00FECE;                  // 65230 - diagnostic readiness
   public const uint Dm6 = 0x00FECF;                  // 65231 - emission-related pending faults
   public const uint Dm11 = 0x00FED3;                 // 65235 - clears all faults
   public const uint Dm12 = 0x00FED4;                 // 65236 - emission MIL-on faults
   /// <summary>
   /// Dm19, Dm20 and Dm21 have PF below 240, so they are destination-specific and are compared
   /// after normalizing.
   /// </summary>
   public const uint Dm23 = 0x00FDB5;                 // 64949
   public const uint Dm28 = 0x00FD80;                 // 64896
   public const uint Dm19 = 0x00D300;                 // 54016 - calibration verification
   public const uint Dm20 = 0x00C200;                 // 49664 - monitor performance ratios
   public const uint Dm21 = 0x00C100;                 // 49408 - emission-related diagnostic readiness
   public const uint Dm24 = 0x00FDB6;                 // 64950 - SPN supported
   public const uint Dm25 = 0x00FDB7;                 // 64951 - expanded freeze-frame

   // Engine / fluids
   public const uint EngineTemperature1 = 0x00FEEE;   // 65262 - coolant/fuel/oil temperature
   public const uint EngineFluidLevelPressure1 = 0x00FEEF; // 65263 - oil/coolant pressure and levels
   public const uint ElectronicEngineController1 = 0x00F004; // 61444 - torque, RPM, load
   public const uint ElectronicEngineController2 = 0x00F003; // 61443 - accelerator pedal

   // Transmission
   public const uint ElectronicTransmissionController2 = 0x00F005; // 61445 - gear

   // Vehicle / cruise
   public const uint FuelEconomy = 0x00FEF2;          // 65266 - instantaneous fuel rate
   public const uint VehicleDistance = 0x00FEE0;      // 65248 - total/trip distance
   public const uint CruiseControlVehicleSpeed = 0x00FEF1; // 65265 - wheel and groundbased speed
   public const uint AmbientConditions = 0x00FEF5;    // 65269 - ambient and intake air
   public const uint InletExhaustConditions1 = 0x00FEF6;   // 65270 - intake/exhaust temps and pressures
   public const uint EngineHoursRevolutions = 0x00FEE5;    // 65253 - total engine hours

   // Aftertreatment (DPF / SCR / DEF tank)
   public const uint DpfControl1 = 0x00FD7C;               // 64892 - DPF regeneration control and status
   public const uint Aftertreatment1IntermediateGas = 0x00FDB2;   // 64946 - gas between DPF and SCR
   public const uint Aftertreatment1IntakeGas2 = 0x00FDB4;        // 64948 - gas entering the aftertreatment
   public const uint Aftertreatment1OutletGas2 = 0x00FDB3;        // 64947 - gas leaving the aftertreatment
   public const uint Aftertreatment1Service1 = 0x00FD7B;          // 64891 - DPF service/derate time remaining
   public const uint Aftertreatment1DefTank1 = 0x00FE56;          // 65110 - DEF tank level, temp, quality
   public const uint Aftertreatment1ScrExhaustTemp1 = 0x00FD3E;   // 64830 - SCR inlet/outlet temperatures
   public const uint Aftertreatment1ScrService1 = 0x00FD6E;       // 64878 - SCR service time remaining
   /// <summary>
   /// 0xF00E and 0xF00F have PF 240, the lowest PDU2 value, so Normalize keeps them unchanged.
   /// </summary>
   public const uint Aftertreatment1IntakeGas1 = 0x00F00E;        // 61454 - pre-DPF gas pressure/temp
   public const uint Aftertreatment1OutletGas1 = 0x00F00F;        // 61455 - post-SCR gas pressure/temp
}
