using Renbelia.Core;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// A decoded SAE J1939 frame: the 29-bit identifier broken into its fields plus the
/// data bytes. Broadcast and point-to-point frames both come through here; what they mean
/// differs and is left to the protocol modules layered above.
/// </summary>
public readonly record struct J1939Message
{
   /// <summary>Parameter group number - <see cref="RawPgn"/> with the destination-specific byte removed.</summary>
   public required uint Pgn { get; init; }

   /// <summary>
   /// The PGN field exactly as it was sent. It differs from <see cref="Pgn"/> only for
   /// point-to-point PGNs, which keep their destination address in the low byte.
   /// </summary>
   public required uint RawPgn { get; init; }

   public required byte Priority { get; init; }

   public required byte SourceAddress { get; init; }

   /// <summary>255 is the global broadcast address.</summary>
   public required byte DestinationAddress { get; init; }

   public required byte[] Data { get; init; }

   /// <summary>The adapter's stamp for when the frame arrived, in microseconds.</summary>
   public required long TimestampMicros { get; init; }

   /// <summary>True for the device's own transmissions being reflected back, where it echoes.</summary>
   public required bool IsEcho { get; init; }

   public bool IsBroadcast => DestinationAddress == J1939Address.Global;

   /// <summary>
   /// Maps a raw PGN field to a PGN proper: PDU1 (PF byte below 240) is destination-specific,
   /// so the destination byte is dropped to give the PGN; PDU2 (PF byte of 240 or above) is
   /// already a proper 18-bit PGN.
   /// </summary>
   public static uint Normalize( uint pgn )
   {
      // The PF byte is bits 8 to 15 of the PGN field. For 0xEA21 it is 0xEA (234), below 240, so
      // the result is 0xEA00; 0xFECA has PF 0xFE and is kept as it is.
      byte pf = (byte)( ( pgn >> 8 ) & 0xFF );
      return pf >= 240
         ? pgn
         : pgn & 0x3FF00;
   }

   /// <summary>
   /// Decodes a J1939 frame using the given layout. Returns false for a frame that isn't
   /// J1939 or is too short to hold the fields being asked for.
   /// </summary>
   public static bool TryParse( BusFrame frame, J1939Layout layout, out J1939Message message )
   {
      message = default;

      // Unknown is let through as well, so frames of unlabelled protocol can still be decoded.
      if ( frame.Protocol is not ( VehicleProtocol.J1939 or VehicleProtocol.Unknown ) )
      {
         return false;
      }

      if ( frame.Raw.Length < layout.DataOffset )
      {
         return false;
      }

      ReadOnlySpan<byte> raw = frame.Raw;

      // Read little-endian the same way as in J1939LayoutDetector.ScoreLayout, so that both agree
      // on what the PGN field is.
      uint rawPgn = (uint)( raw[ layout.PgnOffset ]
                           | ( raw[ layout.PgnOffset + 1 ] << 8 )
                           | ( raw[ layout.PgnOffset + 2 ] << 16 ) );

      // Everything after the header is the data, so a frame exactly DataOffset long gives an empty
      // array rather than a failure.
      byte[] data = new byte[ raw.Length - layout.DataOffset ];
      raw[ layout.DataOffset.. ].CopyTo( data );

      message = new J1939Message
      {
         Pgn = Normalize( rawPgn ),
         RawPgn = rawPgn,
         Priority = raw[ layout.PriorityOffset ],
         SourceAddress = raw[ layout.SourceOffset ],
         DestinationAddress = raw[ layout.DestinationOffset ],
         Data = data,
         TimestampMicros = frame.AdapterMicros,
         IsEcho = layout.HasEchoByte && raw[ 4 ] != 0
      };

      return true;
   }

   /// <summary>Decodes a J1939 frame using the echo-byte layout.</summary>
   public static bool TryParse( BusFrame frame, out J1939Message message )
      => TryParse( frame, J1939Layout.WithEchoByte, out message );

   /// <summary>
   /// Lays a message out in the transmit shape: three PGN bytes, priority, source,
   /// destination, then the data.
   /// </summary>
   public static byte[] BuildForTransmit( uint pgn, byte priority, byte sourceAddress, byte destinationAddress, ReadOnlySpan<byte> data )
   {
      // Six header bytes come before the data; an empty data span gives a 6-byte frame.
      byte[] output = new byte[ 6 + data.Length ];
      output[ 0 ] = (byte)( pgn & 0xFF );
      output[ 1 ] = (byte)( ( pgn >> 8 ) & 0xFF );
      output[ 2 ] = (byte)( ( pgn >> 16 ) & 0xFF );
      output[ 3 ] = priority;
      output[ 4 ] = sourceAddress;
      output[ 5 ] = destinationAddress;
      data.CopyTo( output.AsSpan( 6 ) );
      return output;
   }

   /// <summary>
   /// A Request (PGN 59904): three body bytes holding the PGN being asked for.
   /// </summary>
   public static byte[] BuildRequest( uint requestedPgn, byte sourceAddress, byte destinationAddress = J1939Address.Global, byte priority = 6 )
   {
      Span<byte> body = stackalloc byte[ 3 ];
      body[ 0 ] = (byte)( requestedPgn & 0xFF );
      body[ 1 ] = (byte)( ( requestedPgn >> 8 ) & 0xFF );
      body[ 2 ] = (byte)( ( requestedPgn >> 16 ) & 0xFF );

      return BuildForTransmit( J1939Pgn.Request, priority, sourceAddress, destinationAddress, body );
   }

   public override string ToString()
      => $"PGN {Pgn,6} (0x{Pgn:X4})  SA {SourceAddress,3} -> {DestinationAddress,3}  " +
         $"prio {Priority}  [{Data.Length,3}] {Convert.ToHexString( Data )}";
}
