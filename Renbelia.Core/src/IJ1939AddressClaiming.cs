namespace Renbelia.Core
{
	/// <summary>
	/// Optional capability for vehicle bus protocols that support J1939 address claiming.
	/// This is intentionally separate from IVehicleLink because not every physical bus or
	/// vehicle protocol supports address claiming.
	/// </summary>
	public interface IJ1939AddressClaiming
	{
		/// <summary>
		/// Claims a J1939 source address asynchronously. 
		/// Returns when claiming is completed, and throws if the address cannot be claimed.
		/// </summary>
		void ClaimAddress (byte sourceAddress, ulong name, bool blockUntilComplete = true);

		/// <summary>
		/// Releases a J1939 source address.
		/// </summary>
		void ReleaseAddress (byte sourceAddress);
	}
}
