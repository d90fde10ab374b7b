using System.Collections.Generic;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// The four standard J1939 lamp signals from a DM1/DM2/DM12 message, decoded into their
/// two‑bit states. Two bits per lamp make this more than a flag set, so it is a struct
/// rather than plain booleans: "on" and "not available" are not the same thing, and a
/// fleet dashboard must be able to tell them apart.
/// </summary>
/// <remarks>
/// These four lamps are the standard SAE J1939 indicators — MIL, the red stop lamp, the
/// amber warning lamp and the protect lamp. The encoding is defined in SAE J1939‑73,
/// "Lamp Status".
/// </remarks>
public readonly record struct LampStatus
{
    /// <summary>
    /// Decodes the lamp byte that leads every DM1/DM2/DM12 response. Bit layout:
    /// 7‑6 malfunction indicator, 5‑4 red stop, 3‑2 amber warning, 1‑0 protect.
    /// </summary>
    /// <param name="statusByte">The first byte of the DM payload.</param>
    public static LampStatus Decode(byte statusByte) => new()
    {
        MalfunctionIndicator = (LampState)((statusByte >> 6) & 3),
        RedStop = (LampState)((statusByte >> 4) & 3),
        AmberWarning = (LampState)((statusByte >> 2) & 3),
        Protect = (LampState)(statusByte & 3),
    };

    /// <summary>
    /// The malfunction indicator (MIL) — byte 0 bits 7‑6.
    /// </summary>
    public required LampState MalfunctionIndicator { get; init; }

    /// <summary>
    /// The red stop lamp — byte 0 bits 5‑4.
    /// </summary>
    public required LampState RedStop { get; init; }

    /// <summary>
    /// The amber warning lamp — byte 0 bits 3‑2.
    /// </summary>
    public required LampState AmberWarning { get; init; }

    /// <summary>
    /// The protect lamp — byte 0 bits 1‑0.
    /// </summary>
    public required LampState Protect { get; init; }

    /// <summary>
    /// Whether at least one of the four lamps is lit — the question a
    /// fleet dashboard's health tile actually asks.
    /// </summary>
    public bool AnyLampOn => this.MalfunctionIndicator == LampState.On
                               || this.RedStop == LampState.On
                               || this.AmberWarning == LampState.On
                               || this.Protect == LampState.On;

    /// <summary>
    /// Renders the lit lamps as a compact string, e.g. <c>RED STOP + MIL</c>, or
    /// <c>no lamps</c> when none is lit. Lamps in any state other than on are omitted —
    /// "not available" and "off" are alike absent here, unlike in the individual
    /// properties.
    /// </summary>
    public override string ToString()
    {
        // The order in the text is red stop, amber, MIL, protect, which is not the bit order of
        // the status byte. A capacity of 4 covers every lamp being on.
        List<string> parts = new List<string>(4);
        // Lamp states other than On are left out here, so any change that should show "not
        // available" has to be made in each check.
        if (this.RedStop == LampState.On)
        {
            parts.Add("RED STOP");
        }

        if (this.AmberWarning == LampState.On)
        {
            parts.Add("AMBER");
        }

        if (this.MalfunctionIndicator == LampState.On)
        {
            parts.Add("MIL");
        }

        if (this.Protect == LampState.On)
        {
            parts.Add("PROTECT");
        }

        // "no lamps" also appears when every lamp is not available or in an error state, because
        // only the On state is listed.
        return parts.Count == 0 ? "no lamps" : string.Join(" + ", parts);
    }
}
