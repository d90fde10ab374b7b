using System.Linq;

namespace Renbelia.Protocols.J1939;

/// <summary>
/// The four text fields of a component identification message: make, model, serial
/// number and unit number.
/// </summary>
public sealed record ComponentIdentification
{
    /// <summary>Who made the device.</summary>
    public required string Make { get; init; }

    /// <summary>The device's model.</summary>
    public required string Model { get; init; }

    /// <summary>The device's serial number.</summary>
    public required string SerialNumber { get; init; }

    /// <summary>The unit number field.</summary>
    public required string UnitNumber { get; init; }

    /// <summary>The non‑empty fields joined with <c> · </c>.</summary>
    public override string ToString()
        => string.Join(" · ", new[] { this.Make, this.Model, this.SerialNumber, this.UnitNumber }.Where(s => s.Length > 0));
}
