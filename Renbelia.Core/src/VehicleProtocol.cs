/*
 * Converts the protocol enumeration to and from the protocol names used with RP1210. The two
 * methods mirror each other, so every named value round-trips. Parsing trims the input and
 * upper-cases it, so "  canfd " yields CanFd.
 */
using System;

namespace Renbelia.Core
{
	public enum VehicleProtocol
	{
		J1939,
		J1708,
		Can,
		Iso15765,
		CanFd,
		Iso15765Fd,
		J1939Fd,
		Obd2,
		Ethernet,
		CatDataLink,
		Unknown
	}

	public static class VehicleProtocolExtensions
	{
		/// <summary>
		/// Unknown has no name and falls to the default arm, which throws
		/// ArgumentOutOfRangeException. So does any integer cast to the enum outside its declared
		/// values.
		/// </summary>
		public static string ToRp1210String (this VehicleProtocol protocol) => protocol switch
		{
			VehicleProtocol.J1939 => "J1939",
			VehicleProtocol.J1708 => "J1708",
			VehicleProtocol.Can => "CAN",
			VehicleProtocol.Iso15765 => "ISO15765",
			VehicleProtocol.CanFd => "CANFD",
			VehicleProtocol.Iso15765Fd => "ISO15765FD",
			VehicleProtocol.J1939Fd => "J1939FD",
			VehicleProtocol.Obd2 => "OBDII",
			VehicleProtocol.Ethernet => "ETH",
			VehicleProtocol.CatDataLink => "CDL",
			_ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, null)
		};

		/// <summary>
		/// A null value throws, because Trim is called on it directly.
		/// </summary>
		public static bool TryParseRp1210String (string value, out VehicleProtocol protocol)
		{
			switch (value.Trim().ToUpperInvariant())
			{
				case "J1939": protocol = VehicleProtocol.J1939; return true;
				case "J1708": protocol = VehicleProtocol.J1708; return true;
				case "CAN": protocol = VehicleProtocol.Can; return true;
				case "ISO15765": protocol = VehicleProtocol.Iso15765; return true;
				case "CANFD": protocol = VehicleProtocol.CanFd; return true;
				case "ISO15765FD": protocol = VehicleProtocol.Iso15765Fd; return true;
				case "J1939FD": protocol = VehicleProtocol.J1939Fd; return true;
				case "OBDII": protocol = VehicleProtocol.Obd2; return true;
				case "ETH": protocol = VehicleProtocol.Ethernet; return true;
				case "CDL": protocol = VehicleProtocol.CatDataLink; return true;
				// On failure the output is J1939, not Unknown, so callers must test the return
				// value rather than the output.
				default: protocol = VehicleProtocol.J1939; return false;
			}
		}
	}
}
