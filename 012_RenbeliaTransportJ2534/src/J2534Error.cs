namespace Renbelia.Transport.J2534;

/// <summary>J2534 status codes.</summary>
public static class J2534Error {
    /// <summary>
    /// Only codes referenced elsewhere get named constants; Name also covers further codes by
    /// literal value.
    /// </summary>
    public const int STATUS_NOERROR = 0x00;
    public const int ERR_NOT_SUPPORTED = 0x01;
    public const int ERR_INVALID_PROTOCOL_ID = 0x03;
    public const int ERR_FAILED = 0x07;
    public const int ERR_DEVICE_NOT_CONNECTED = 0x08;
    public const int ERR_TIMEOUT = 0x09;
    public const int ERR_DEVICE_IN_USE = 0x0E;
    public const int ERR_BUFFER_EMPTY = 0x10;
    public const int ERR_BUFFER_FULL = 0x11;

    public static string Name(int code) => code switch {
        STATUS_NOERROR => nameof(STATUS_NOERROR),
        ERR_NOT_SUPPORTED => nameof(ERR_NOT_SUPPORTED),
        0x02 => "ERR_INVALID_CHANNEL_ID",
        ERR_INVALID_PROTOCOL_ID => nameof(ERR_INVALID_PROTOCOL_ID),
        0x04 => "ERR_NULL_PARAMETER",
        0x05 => "ERR_INVALID_IOCTL_VALUE",
        0x06 => "ERR_INVALID_FLAGS",
        ERR_FAILED => nameof(ERR_FAILED),
        ERR_DEVICE_NOT_CONNECTED => nameof(ERR_DEVICE_NOT_CONNECTED),
        ERR_TIMEOUT => nameof(ERR_TIMEOUT),
        0x0A => "ERR_INVALID_MSG",
        ERR_DEVICE_IN_USE => nameof(ERR_DEVICE_IN_USE),
        0x0F => "ERR_INVALID_IOCTL_ID",
        ERR_BUFFER_EMPTY => nameof(ERR_BUFFER_EMPTY),
        ERR_BUFFER_FULL => nameof(ERR_BUFFER_FULL),
        0x19 => "ERR_INVALID_BAUDRATE",
        _ => $"0x{code:X2}"
    };
}
