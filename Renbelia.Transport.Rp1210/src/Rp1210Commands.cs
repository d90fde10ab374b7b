/*
 * Holds the RP1210 send-command numbers passed to the driver's SendCommand, the one-byte argument
 * values some of those commands take, per-protocol message size limits, and a lookup from a
 * command number to its RP1210 name for messages and logs. Rp1210Link uses these numbers when
 * connecting, turning on echo, and claiming or releasing a J1939 address.
 */
using System.Buffers.Binary;

namespace Renbelia.Transport.Rp1210;

/// <summary>
/// RP1210 send-command numbers.
/// </summary>
public static class Rp1210Commands
{
    /// <summary>
    /// Typed short to match Rp1210Link, which casts its int command number to short before passing
    /// it to the driver wrapper.
    /// </summary>
    public const short ResetDevice = 0;
    /// <summary>
    /// Rp1210Link sends this with an empty argument immediately after every successful
    /// ClientConnect.
    /// </summary>
    public const short SetAllFiltersToPass = 3;
    public const short SetMessageFilteringForJ1939 = 4;
    public const short SetMessageFilteringForCan = 5;
    public const short SetMessageFilteringForJ1708 = 7;
    public const short SetMessageFilteringForJ1850 = 8;
    public const short SetMessageFilteringForIso15765 = 9;
    public const short GenericDriverCommand = 14;
    public const short SetJ1708Mode = 15;
    /// <summary>
    /// Rp1210Link sends this with the single byte EchoOn when echo is requested, and only when that
    /// call succeeds does it read a received record's fifth byte as the echo flag.
    /// </summary>
    public const short EchoTransmittedMessages = 16;
    public const short SetAllFiltersToDiscard = 17;
    public const short SetMessageReceive = 18;
    /// <summary>
    /// Rp1210Link sends this with a 10-byte argument: source address, the 8-byte NAME in
    /// little-endian order, then BlockUntilDone or ReturnBeforeCompletion.
    /// </summary>
    public const short ProtectJ1939Address = 19;
    public const short SetBroadcastForJ1708 = 20;
    public const short SetBroadcastForCan = 21;
    public const short SetBroadcastForJ1939 = 22;
    public const short SetBroadcastForJ1850 = 23;
    public const short SetJ1708FilterType = 24;
    public const short SetJ1939FilterType = 25;
    public const short SetCanFilterType = 26;
    public const short SetJ1939InterpacketTime = 27;
    public const short SetMaxErrorMsgSize = 28;
    public const short DisallowFurtherConnections = 29;
    public const short SetJ1850FilterType = 30;
    /// <summary>
    /// Rp1210Link sends this with the source address as its only argument byte.
    /// </summary>
    public const short ReleaseJ1939Address = 31;
    public const short SetIso15765FilterType = 32;
    public const short SetBroadcastForIso15765 = 33;
    public const short SetIso15765FlowControl = 34;
    public const short ClearIso15765FlowControl = 35;
    public const short SetJ1939Baud = 37;
    public const short SetIso15765Baud = 38;
    public const short FlushTxRxBuffers = 39;
    public const short SetBroadcastForKwp2000 = 41;
    public const short SetBroadcastForIso9141 = 42;
    public const short GetProtocolConnectionSpeed = 45;
    public const short SetIso9141Kwp2000Mode = 46;
    public const short SetCanBaud = 47;
    public const short GetWirelessState = 48;
    public const short SetBlockTimeout = 215;
    public const short SetJ1708Baud = 305;

    /// <summary>Echo values for SetBroadcastFor* commands.</summary>
    public const byte EchoOff = 0;
    public const byte EchoOn = 1;

    /// <summary>Receive values for SetMessageReceive.</summary>
    public const byte ReceiveOff = 0;
    public const byte ReceiveOn = 1;

    /// <summary>Send values for ProtectJ1939Address.</summary>
    public const byte BlockUntilDone = 0;
    /// <summary>
    /// One of these two goes in the last byte of the ProtectJ1939Address argument, chosen by the
    /// blockUntilComplete flag of ClaimAddress.
    /// </summary>
    public const byte ReturnBeforeCompletion = 2;

    /// <summary>Largest individual message each protocol can carry.</summary>
    public const int MaxJ1939MessageLength = 1796;
    public const int MaxJ1708MessageLength = 512;
    public const int MaxIso15765MessageLength = 4108;

    /// <summary>
    /// Maps a known command to its RP1210 name and anything else to a generic text, e.g. 99 gives
    /// 'Unassigned/Unknown(99)'.
    /// </summary>
    public static string Describe(short command) => command switch
    {
        ResetDevice => "Reset_Device",
        SetAllFiltersToPass => "Set_All_Filters_States_to_Pass",
        SetMessageFilteringForJ1939 => "Set_Message_Filtering_For_J1939",
        SetMessageFilteringForCan => "Set_Message_Filtering_For_CAN",
        SetMessageFilteringForJ1708 => "Set_Message_Filtering_For_J1708",
        SetMessageFilteringForJ1850 => "Set_Message_Filtering_For_J1850",
        SetMessageFilteringForIso15765 => "Set_Message_Filtering_For_ISO15765",
        GenericDriverCommand => "Generic_Driver_Command",
        SetJ1708Mode => "Set_J1708_Mode",
        EchoTransmittedMessages => "Echo_Transmitted_Messages",
        SetAllFiltersToDiscard => "Set_All_Filters_States_to_Discard",
        SetMessageReceive => "Set_Message_Receive",
        ProtectJ1939Address => "Protect_J1939_Address",
        SetBroadcastForJ1708 => "Set_Broadcast_For_J1708",
        SetBroadcastForCan => "Set_Broadcast_For_CAN",
        SetBroadcastForJ1939 => "Set_Broadcast_For_J1939",
        SetBroadcastForJ1850 => "Set_Broadcast_For_J1850",
        SetJ1708FilterType => "Set_J1708_Filter_Type",
        SetJ1939FilterType => "Set_J1939_Filter_Type",
        SetCanFilterType => "Set_CAN_Filter_Type",
        SetJ1939InterpacketTime => "Set_J1939_Interpacket_Time",
        SetMaxErrorMsgSize => "SetMaxErrorMsgSize",
        DisallowFurtherConnections => "Disallow_Further_Connections",
        SetJ1850FilterType => "Set_J1850_Filter_Type",
        ReleaseJ1939Address => "Release_J1939_Address",
        SetIso15765FilterType => "Set_ISO15765_Filter_Type",
        SetBroadcastForIso15765 => "Set_Broadcast_For_ISO15765",
        SetIso15765FlowControl => "Set_ISO15765_Flow_Control",
        ClearIso15765FlowControl => "Clear_ISO15765_Flow_Control",
        SetJ1939Baud => "Set_J1939_Baud",
        SetIso15765Baud => "Set_ISO15765_Baud",
        FlushTxRxBuffers => "Flush_Tx_Rx_Buffers",
        SetBroadcastForKwp2000 => "Set_Broadcast_For_KWP2000",
        SetBroadcastForIso9141 => "Set_Broadcast_For_ISO9141",
        GetProtocolConnectionSpeed => "Get_Protocol_Connection_Speed",
        SetIso9141Kwp2000Mode => "Set_ISO9141KWP2000_Mode",
        SetCanBaud => "Set_CAN_Baud",
        GetWirelessState => "Get_Wireless_State",
        SetBlockTimeout => "Set_BlockTimeout",
        SetJ1708Baud => "Set_J1708_Baud",
        _ => $"Unassigned/Unknown({command})",
    };
}
