using System;

namespace Renbelia.Core
{
	/// <summary>
	/// Represents a physical or simulated vehicle network connection.
	/// Handles transferring messages to and from the adapter, receiving timestamps,
	/// and reporting echoed or back-received messages.
	/// Only one connection is permitted per IVehicleLink instance.
	/// </summary>
	public interface IVehicleLink : IDisposable
	{
		/// <summary>
		/// The name of the adapter connected to the vehicle bus.
		/// </summary>
		string AdapterName { get; }
		/// <summary>
		/// Enumerated value of the protocol to be used for datalink connection.
		/// </summary>
		VehicleProtocol Protocol { get; }
		/// <summary>
		/// Connects to the adapter and connects to a vehicle network using the specified protocol.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// If the adapter is not found, or the protocol connection fails.
		/// </exception>
		/// <param name="protocol">The protocol to connect with.</param>
		void Connect (VehicleProtocol protocol, LinkOptions options);
		/// <summary>
		/// Disconnects the protocol and the adapter.
		/// </summary>
		void Disconnect ();
		/// <summary>
		/// True when the vehicle protocol is connected.
		/// </summary>
		bool IsConnected { get; }
		/// <summary>
		/// The timestamp weight in microseconds per tick.
		/// If the timestamp weight is 1000 microseconds, then the timestamp counts in milliseconds.
		/// If 100, the timestamp counts in tenths of a millisecond, 10000ths of a second.
		/// 1 indicates the time stamp counts in microseconds.
		/// Few adapters support weighting other than 1.
		/// </summary>
		int TimeStampWeightMicros { get; }
		/// <summary>
		/// Sends bytes to the adapter to be transmitted over the vehicle bus.
		/// The  <paramref name="message"/> should contain a complete vehicle message, and not just one byte.
		/// </summary>
		/// <param name="message">The complete message to transmit.</param>
		/// <param name="blocking">Specify true to wait until adapter has sent the message before returning.</param>
		void Send (ReadOnlySpan<byte> message, bool blocking = false);
		/// <summary>
		/// Retrieves a message from the adapter if available.
		/// </summary>
		bool TryRead (out BusFrame frame);
		/// <summary>
		/// Sends an RP1210-defined command that is not a message transmit operation
		/// to the adapter. See RP1210 specifications.
		/// </summary>
		/// <param name="commandNumber">The RP1210 command, 1..127.</param>
		/// <param name="payload">The command payload; its interpretation depends on the command number.</param>
		void SendCommand (int commandNumber, ReadOnlySpan<byte> payload);
	}
}
