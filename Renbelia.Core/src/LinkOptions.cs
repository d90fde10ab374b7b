namespace Renbelia.Core
{
	/// <summary>Protocol-appropriate settings. RP1210 funnels these through a separate string parameter; engines are not required to handle both equally well.</summary>
	public sealed record LinkOptions
	{
		/// <summary>
		/// Null leaves the baud unspecified, which is how J1939_Auto differs from the fixed-rate
		/// presets.
		/// </summary>
		public int? BaudKbps { get; init; }
		public int? DataPhaseBaudKbps { get; init; }
		public int? Channel { get; init; }
		public int TxBufferSize { get; init; } = 8192;
		public int RxBufferSize { get; init; } = 65536;
		public bool AppPacketizesIncoming { get; init; } = false;
		public bool EchoTransmitted { get; init; } = true;

		// Convenience presets for common protocols
		public static LinkOptions J1939_250k => new LinkOptions { BaudKbps = 250 };
		/// <summary>
		/// Each preset getter builds a new record, so a caller's with-expression never changes what
		/// other callers receive.
		/// </summary>
		public static LinkOptions J1939_500k => new LinkOptions { BaudKbps = 500 };
		public static LinkOptions J1939_Auto => new LinkOptions(); // No baud specified
		public static LinkOptions J1708Default => new LinkOptions { BaudKbps = 9 }; // Typically 9.6k ish
	}
}
