using Renbelia.Core;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// Decides, by watching the traffic, whether this adapter delivers J1939 frames with a
/// leading echo byte or without one. Until one layout is shown to be right, the echo-byte
/// layout is used.
/// <para>
/// The proof rests on the frames themselves rather than on any particular source address:
/// read with the right layout a J1939 frame is self-consistent - the priority holds only the
/// priority bits and the PGN field holds a valid PGN - and read with the wrong one those same
/// bytes do not line up.
/// </para>
/// </summary>
public sealed class J1939LayoutDetector
{
   const int FramesNeeded = 40;
   // A layout holding more than this multiple of the other layout's score wins; between
   // the two the detector keeps watching until the evidence is unambiguous.
   const double RequiredMargin = 1.5;

   int _withEchoScore;
   int _withoutEchoScore;
   int _framesSeen;

   public J1939Layout? Resolved { get; private set; }

   public int FramesSeen => _framesSeen;

   /// <summary>
   /// The layout to use right now: the decided layout once there is one, the echo-byte
   /// layout until then.
   /// </summary>
   public J1939Layout Current => Resolved ?? J1939Layout.WithEchoByte;

   /// <summary>
   /// Each frame long enough to read is scored against both layouts, and only after FramesNeeded
   /// frames is a decision attempted; once Resolved is set, further frames change nothing.
   /// </summary>
   public void Observe( BusFrame frame )
   {
      if (Resolved is not null)
      {
         return;
      }

      // Frames shorter than the echo-byte header plus four are not counted at all, so FramesSeen
      // only counts frames that could be scored under either layout.
      if ( frame.Raw.Length < J1939Layout.WithEchoByte.HeaderLength + 4 )
      {
         return;
      }

      _framesSeen++;

      if (ScoreLayout(frame, J1939Layout.WithEchoByte))
      {
         _withEchoScore++;
      }

      if (ScoreLayout(frame, J1939Layout.WithoutEchoByte))
      {
         _withoutEchoScore++;
      }

      // Both layouts can score the same frame, so the scores only diverge on frames one reading
      // rejects.
      if (_framesSeen < FramesNeeded)
      {
         return;
      }

      // With a margin of 1.5, 40 frames scoring 30 against 19 decides, since 30 > 28.5, while 30
      // against 20 keeps watching.
      if (_withEchoScore > _withoutEchoScore * RequiredMargin)
      {
         Resolved = J1939Layout.WithEchoByte;
      }
      else if (_withoutEchoScore > _withEchoScore * RequiredMargin)
      {
         Resolved = J1939Layout.WithoutEchoByte;
      }
      else if (_framesSeen > FramesNeeded * 10)
      {
         // Genuinely equivocal traffic - too little evidence to tell the layouts apart,
         // so the echo-byte layout is kept.
         Resolved = J1939Layout.WithEchoByte;
      }
   }

   /// <summary>
   /// True when the frame reads as a plausible J1939 frame under the given layout: a 0 or 1 echo
   /// byte where there is one, a PGN within 18 bits, and a priority of 7 or less.
   /// </summary>
   static bool ScoreLayout( BusFrame frame, J1939Layout layout )
   {
      ReadOnlySpan<byte> raw = frame.Raw;
      if (raw.Length < layout.DataOffset)
      {
         return false;
      }

      // An echo byte only ever takes the values 0 and 1.
      if ( layout.HasEchoByte && raw[ 4 ] > 1 )
      {
         return false;
      }

      // The PGN field is little-endian across three bytes; bytes 0x00, 0xEA, 0x00 give 0xEA00.
      uint pgn = (uint)( raw[ layout.PgnOffset ]
                        | ( raw[ layout.PgnOffset + 1 ] << 8 )
                        | ( raw[ layout.PgnOffset + 2 ] << 16 ) );
      if ( pgn > 0x3FFFF ) // 18 valid PGN bits
      {
         return false;
      }

      if ( raw[ layout.PriorityOffset ] > 7 ) // priority is 3 bits
      {
         return false;
      }

      return true;
   }

   public string Report()
      => Resolved is not null
         ? $"{Resolved} - decided from {_framesSeen} frames (echo {_withEchoScore} / no-echo {_withoutEchoScore})"
         : $"undecided after {_framesSeen} frames (echo {_withEchoScore} / no-echo {_withoutEchoScore})";
}
