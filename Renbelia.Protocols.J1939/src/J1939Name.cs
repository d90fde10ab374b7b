namespace Renbelia.Protocols.J1939;

/// <summary>
/// A J1939 NAME: the 64-bit identity an ECU announces when it claims its source address.
/// Address arbitration is decided on this number - the lowest NAME keeps its address -
/// so the fields are read out exactly as the standard lays them: on the wire the NAME is
/// little-endian, which means the identity number, which sits at the bottom of the 64 bits,
/// arrives at the front.
/// </summary>
public readonly record struct J1939Name
{
   /// <summary>The NAME exactly as received, bytes reassembled little-endian.</summary>
   public required ulong Raw { get; init; }

   /// <summary>Identity number - the part the ECU's manufacturer assigns.</summary>
   public uint IdentityNumber => (uint)( Raw & 0x1F_FFFF );

   /// <summary>Manufacturer code, handed out by SAE on request.</summary>
   public ushort ManufacturerCode => (ushort)( ( Raw >> 21 ) & 0x7FF );

   public byte EcuInstance => (byte)( ( Raw >> 32 ) & 0x07 );

   /// <summary>Instance of the function, where more than one unit provides it.</summary>
   public byte FunctionInstance => (byte)( ( Raw >> 35 ) & 0x1F );

   /// <summary>What the unit is - engine, transmission, cab controller and so on.</summary>
   public byte Function => (byte)( ( Raw >> 40 ) & 0xFF );

   public byte VehicleSystem => (byte)( ( Raw >> 49 ) & 0x7F );

   public byte VehicleSystemInstance => (byte)( ( Raw >> 56 ) & 0x0F );

   public byte IndustryGroup => (byte)( ( Raw >> 60 ) & 0x07 );

   /// <summary>Able to claim any free address rather than being locked to the one requested.</summary>
   public bool ArbitraryAddressCapable => ( Raw & ( 1UL << 63 ) ) != 0;

   /// <summary>
   /// The first of the eight bytes becomes the lowest byte of Raw; any bytes past the eighth are
   /// ignored.
   /// </summary>
   public static J1939Name FromBytes( ReadOnlySpan<byte> eightBytes )
   {
      if ( eightBytes.Length < 8 )
      {
         throw new ArgumentException( "A J1939 NAME is 8 bytes.", nameof( eightBytes ) );
      }

      ulong value = 0;
      // Walking from byte 7 down to byte 0 while shifting left leaves byte 0 in bits 0 to 7.
      for ( int i = 7; i >= 0; i-- )
      {
         value = ( value << 8 ) | eightBytes[ i ];
      }

      return new J1939Name { Raw = value };
   }

   /// <summary>A name for an off-board diagnostic tool in the on-highway industry group,
   /// with arbitrary address capability set. ECU instance and function instance are zero.</summary>
   public static ulong BuildForDiagnosticTool( uint identityNumber, ushort manufacturerCode = 0 )
   {
      // The fields are masked to their widths (21 bits of identity, 11 of manufacturer) so that
      // oversized arguments cannot spill into neighbouring fields.
      ulong name = identityNumber & 0x1F_FFFF;
      name |= ( (ulong)( manufacturerCode & 0x7FF ) << 21 );
      // The zero shifts change nothing; they record which fields are left at zero on purpose.
      name |= 0UL << 32;                         // ECU instance
      name |= 0UL << 35;                         // function instance
      // With function 129, industry group 1 and the top bit set, an identity of 0 with
      // manufacturer 0 gives 0x9000_8100_0000_0000.
      name |= 129UL << 40;                       // function: off-board diagnostic tool
      name |= 0UL << 49;                         // vehicle system: none
      name |= 0UL << 56;                         // vehicle system instance
      name |= 1UL << 60;                         // industry group: on-highway
      name |= 1UL << 63;                         // arbitrary address capable
      return name;
   }

   public string DescribeFunction() => Function switch
   {
      0 => "Engine",
      1 => "Auxiliary Power Unit",
      3 => "Transmission",
      5 => "Shift Console",
      8 => "Axle",
      9 => "Brakes",
      10 => "Retarder",
      23 => "Instrument Cluster",
      25 => "Cab Controller",
      26 => "Body Controller",
      61 => "Aftertreatment",
      129 => "Off-board Diagnostic Tool",
      var other => $"Function {other}"
   };

   public override string ToString()
      => $"NAME 0x{Raw:X16} mfg={ManufacturerCode} id={IdentityNumber} {DescribeFunction()} " +
         $"ecuInst={EcuInstance} ig={IndustryGroup}" +
         (ArbitraryAddressCapable ? " AAC" : "");
}
