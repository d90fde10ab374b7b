using System.Runtime.InteropServices;

namespace Renbelia.Transport.J2534;

/// <summary>
/// J2534 PASS_THRU_MSG layout. Multi-byte values are passed through the DLL in native (little-endian on
/// Win32) order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PassThruMsg {
    public uint ProtocolID;
    public uint RxStatus;      // RxStatus flags
    public uint TxFlags;       // TxFlags (e.g. CAN_29BIT_ID)
    public uint Timestamp;     // microseconds
    public uint DataSize;      // number of valid bytes in Data
    public uint ExtraDataIndex;
    /// <summary>
    /// Must match the fixed Data size of the native struct for marshalling; DataSize tells how many
    /// bytes are valid.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
    public byte[] Data;

    /// <summary>
    /// Allocates Data up front because a null array would not marshal to the fixed-size buffer.
    /// </summary>
    public static PassThruMsg Create(uint protocolId) => new() {
        ProtocolID = protocolId,
        Data = new byte[4128]
    };
}
