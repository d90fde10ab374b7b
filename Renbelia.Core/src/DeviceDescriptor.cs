namespace Renbelia.Core;

/// <summary>One hardware device an adapter supports: its ID, name, and how many channels each
/// protocol class has.</summary>
public sealed record DeviceDescriptor
{
    /// <summary>Device ID — the <c>RP1210_ClientConnect</c> nDevice when talking to this device.</summary>
    public required int DeviceId { get; init; }

    /// <summary>Human description from the vendor, e.g. "Dearborn Protocol Adapter (DPA 5)".</summary>
    public required string Description { get; init; }

    /// <summary>Short device name, e.g. "DPA 5"; <c>null</c> if the
    /// adapter does not report one.</summary>
    public string? Name { get; init; }

    /// <summary>Classic-CAN channel count (RP1210 CAN_Chans); defaults to 1.</summary>
    public int CanChannels { get; init; } = 1;

    /// <summary>J1939 channel count (RP1210 J1939_Chans); defaults to 1.</summary>
    public int J1939Channels { get; init; } = 1;

    /// <summary>CAN-FD channel count per CAN-FD protocol (RP1210 CAN_FD1_Chans …). Empty when the
    /// adapter didn't report.</summary>
    public IReadOnlyList<int> CanFdChannels { get; init; } = [];

    /// <summary>
    /// Only the ID and description are shown, e.g. "#3 Dearborn Protocol Adapter (DPA 5)". Name and
    /// channel counts stay out of the text.
    /// </summary>
    public override string ToString() => $"#{DeviceId} {Description}";
}
