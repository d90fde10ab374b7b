using System.Runtime.InteropServices;

namespace Renbelia.Transport.J2534;

// All types here follow SAE J2534-1 (PassThru API). J2534 is a C API, not COM: the host
// loads a vendor pass-through library, binds its exported functions, and exchanges
// fixed-layout C structures through stdcall entry points.

// ----------------------------------------------------------------------------
// Protocol identifiers (J2534-1 PROTOCOL_ID)
// ----------------------------------------------------------------------------

/// <summary>J2534 protocol identifiers for <c>PassThruConnect</c>.</summary>
public static class J2534Protocol
{
    /// <summary>
    /// Values are fixed by SAE J2534-1 and are passed unchanged to PassThruConnect; changing any
    /// breaks every driver.
    /// </summary>
    public const uint J1850VPW = 0x01;
    public const uint J1850PWM = 0x02;
    public const uint ISO9141 = 0x03;
    public const uint ISO14230 = 0x04;
    public const uint CAN = 0x05;
    public const uint ISO15765 = 0x06;

    // The J1939 / J1708 / pass-through family, added in J2534-1 04.04.
    public const uint CAN_PS = 0x8004;
    public const uint ISO15765_PS = 0x8005;
    public const uint J1939_PS = 0x800C;
    public const uint J1708_PS = 0x800D;
}

// ----------------------------------------------------------------------------
// Connect / tx / rx flags
// ----------------------------------------------------------------------------

public static class J2534Flags
{
    /// <summary>29-bit (extended) CAN identifier — required for J1939.</summary>
    public const uint CAN_29BIT_ID = 0x0000_0100;

    /// <summary>Accept both 11-bit and 29-bit identifiers on rx/tx.</summary>
    public const uint CAN_ID_BOTH = 0x0000_0800;

    /// <summary>Bus-monitoring only: no tx, no ack. Safe way to passively sniff an ECU.</summary>
    public const uint LISTEN_ONLY = 0x1000_0000;

    /// <summary>Let the device pad ISO 15765 frames (not needed for raw J1939).</summary>
    public const uint ISO15765_FRAME_PAD = 0x0000_0040;

    /// <summary>RxStatus: this frame is the echo of one this device transmitted.</summary>
    public const uint TX_MSG_TYPE = 0x0000_0001;

    /// <summary>RxStatus: this is the first frame of a multi-frame (segmented) message.</summary>
    public const uint START_OF_MESSAGE = 0x0000_0002;

    /// <summary>RxStatus: the ID is 29 bits wide.</summary>
    public const uint RX_29BIT_ID = 0x0000_0100;
}

// ----------------------------------------------------------------------------
// PassThru message structure
// ----------------------------------------------------------------------------

/// <summary>
/// Mirrors the J2534 <c>PASSTHRU_MSG</c> structure: six 32-bit header fields followed by
/// the fixed-size data buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct PassThruMsg
{
    /// <summary>The <c>J2534Protocol</c> the frame belongs to.</summary>
    public uint ProtocolID;

    /// <summary>Rx status flags on receive (see <see cref="J2534Flags"/>); must be 0 on transmit.</summary>
    public uint RxStatus;

    /// <summary>Tx flags on transmit (see <see cref="J2534Flags"/>); 0 on receive.</summary>
    public uint TxFlags;

    /// <summary>Device-assigned timestamp in microseconds (0 on transmit).</summary>
    public uint Timestamp;

    /// <summary>Bytes used by the frame: 4 (ID) + payload bytes.</summary>
    public uint DataSize;

    /// <summary>Reserved.</summary>
    public uint ExtraDataIndex;

    /// <summary>
    /// The CAN identifier followed by the payload, <b>most-significant byte first</b> per
    /// SAE J2534-1 — including the 4-byte identifier. A 29-bit J1939 frame is therefore
    /// written big-endian.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = J2534Error.MaxFramePayload)]
    public byte[] Data;

    /// <summary>An all-zero message ready to be filled for transmission.</summary>
    public static PassThruMsg Create(uint protocolId = J2534Protocol.CAN)
        => new()
        {
            ProtocolID = protocolId,
            Data = new byte[J2534Error.MaxFramePayload],
        };
}

// ----------------------------------------------------------------------------
// Error codes & limits
// ----------------------------------------------------------------------------

/// <summary>J2534 <c>ERR_*</c>. Every API function returns one of these.</summary>
public static class J2534Error
{
    /// <summary>
    /// Values follow SAE J2534-1; Name falls back to hex for anything not listed.
    /// </summary>
    public const int ERR_SUCCESS = 0x00;
    public const int ERR_NOT_SUPPORTED = 0x01;
    public const int ERR_INVALID_CHANNEL_ID = 0x02;
    public const int ERR_INVALID_PROTOCOL_ID = 0x03;
    public const int ERR_NULL_PARAMETER = 0x04;
    public const int ERR_INVALID_IOCTL_VALUE = 0x05;
    public const int ERR_INVALID_FLAGS = 0x06;
    public const int ERR_FAILED = 0x07;
    public const int ERR_DEVICE_NOT_CONNECTED = 0x08;
    public const int ERR_TIMEOUT = 0x09;
    public const int ERR_INVALID_MSG = 0x0A;
    public const int ERR_INVALID_TIME_INTERVAL = 0x0B;
    public const int ERR_EXCEEDED_LIMIT = 0x0C;
    public const int ERR_INVALID_MSG_ID = 0x0D;
    public const int ERR_DEVICE_IN_USE = 0x0E;
    public const int ERR_INVALID_IOCTL_ID = 0x0F;
    public const int ERR_BUFFER_EMPTY = 0x10;
    public const int ERR_BUFFER_FULL = 0x11;
    public const int ERR_BUFFER_OVERFLOW = 0x12;
    public const int ERR_PIN_INVALID = 0x13;
    public const int ERR_CHANNEL_IN_USE = 0x14;
    public const int ERR_MSG_PROTOCOL_ID = 0x15;

    public const int ERR_INVALID_FILTER_ID = 0x16;
    public const int ERR_NO_FLOW_CONTROL = 0x17;
    public const int ERR_INVALID_BAUDRATE = 0x19;

    /// <summary>Human-readable name for a return code, for logs and diagnostics.</summary>
    public static string Name(int code) => code switch
    {
        ERR_SUCCESS => "ERR_SUCCESS",
        ERR_NOT_SUPPORTED => "ERR_NOT_SUPPORTED",
        ERR_INVALID_CHANNEL_ID => "ERR_INVALID_CHANNEL_ID",
        ERR_INVALID_PROTOCOL_ID => "ERR_INVALID_PROTOCOL_ID",
        ERR_NULL_PARAMETER => "ERR_NULL_PARAMETER",
        ERR_INVALID_IOCTL_VALUE => "ERR_INVALID_IOCTL_VALUE",
        ERR_INVALID_FLAGS => "ERR_INVALID_FLAGS",
        ERR_FAILED => "ERR_FAILED",
        ERR_DEVICE_NOT_CONNECTED => "ERR_DEVICE_NOT_CONNECTED",
        ERR_TIMEOUT => "ERR_TIMEOUT",
        ERR_INVALID_MSG => "ERR_INVALID_MSG",
        ERR_INVALID_TIME_INTERVAL => "ERR_INVALID_TIME_INTERVAL",
        ERR_EXCEEDED_LIMIT => "ERR_EXCEEDED_LIMIT",
        ERR_INVALID_MSG_ID => "ERR_INVALID_MSG_ID",
        ERR_DEVICE_IN_USE => "ERR_DEVICE_IN_USE",
        ERR_INVALID_IOCTL_ID => "ERR_INVALID_IOCTL_ID",
        ERR_BUFFER_EMPTY => "ERR_BUFFER_EMPTY",
        ERR_BUFFER_FULL => "ERR_BUFFER_FULL",
        ERR_BUFFER_OVERFLOW => "ERR_BUFFER_OVERFLOW",
        ERR_PIN_INVALID => "ERR_PIN_INVALID",
        ERR_CHANNEL_IN_USE => "ERR_CHANNEL_IN_USE",
        ERR_MSG_PROTOCOL_ID => "ERR_MSG_PROTOCOL_ID",
        ERR_INVALID_FILTER_ID => "ERR_INVALID_FILTER_ID",
        ERR_NO_FLOW_CONTROL => "ERR_NO_FLOW_CONTROL",
        ERR_INVALID_BAUDRATE => "ERR_INVALID_BAUDRATE",
        _ => $"Unknown 0x{code:X2}",
    };

    /// <summary>Buffer ceiling for one PassThru frame (identifier + payload).</summary>
    public const int MaxFramePayload = 4128;

    /// <summary>Max length of the text buffers used by PassThruGetLastError / ReadVersion.</summary>
    public const int MaxText = 80;
}

// ----------------------------------------------------------------------------
// Filters (PassThruStartMsgFilter)
// ----------------------------------------------------------------------------

public static class J2534FilterType
{
    /// <summary>Pass frames matching (mask, pattern) after masking.</summary>
    public const uint PASS_FILTER = 0x01;

    /// <summary>Drop frames matching (mask, pattern) after masking.</summary>
    public const uint BLOCK_FILTER = 0x02;

    /// <summary>
    /// ISO 15765 flow-control filter. NOT applicable to J1939 — J1939 BAM/TP is a
    /// broadcast/transport protocol with no flow control, so a diesel scanner uses
    /// <see cref="PASS_FILTER"/> only. Listed for completeness.
    /// </summary>
    public const uint FLOW_CONTROL_FILTER = 0x03;
}

// ----------------------------------------------------------------------------
// Ioctl ids that a live command session needs
// ----------------------------------------------------------------------------

public static class J2534Ioctl
{
    /// <summary>
    /// IDs follow SAE J2534-1; only the two clear-buffer IDs are used by the link.
    /// </summary>
    public const uint GET_CONFIG = 0x01;
    public const uint SET_CONFIG = 0x02;
    public const uint READ_VBATT = 0x03;
    public const uint CLEAR_TX_BUFFER = 0x07;
    public const uint CLEAR_RX_BUFFER = 0x08;
    public const uint CLEAR_PERIODIC_MSGS = 0x09;
    public const uint CLEAR_MSG_FILTERS = 0x0A;
}
