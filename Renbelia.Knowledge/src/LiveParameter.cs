namespace Renbelia.Knowledge;

/// <summary>
/// A continuously-measured vehicle value — engine load, fuel consumption, brake demand,
/// axle weight — as opposed to a <see cref="ResolvedFault"/>, which only exists while
/// something is <i>wrong</i>. This is the "what is the vehicle doing right now" layer:
/// values that are simply always present on a running vehicle.
/// </summary>
public sealed record LiveParameter
{
    /// <summary>The knowledge-base SPN this value belongs to.</summary>
    public required uint Spn { get; init; }

    /// <summary>Human-readable name, from the knowledge base.</summary>
    public required string Name { get; init; }

    /// <summary>The functional domain the value belongs to.</summary>
    public required VehicleSystem System { get; init; }

    /// <summary>The current scaled value, in <see cref="Units"/>.</summary>
    public required double Value { get; init; }

    /// <summary>Unit the value is expressed in, or <c>null</c> when unitless.</summary>
    public string? Units { get; init; }

    /// <summary>
    /// When the value was read, in microseconds since the Unix epoch (UTC). Lets a consumer
    /// tell a current reading from a stale one.
    /// </summary>
    public required long TimestampMicros { get; init; }

    /// <summary>
    /// The value with its unit appended, when there is one — e.g. <c>"64 km/h"</c> — for display,
    /// rather than leaving the consumer to concatenate raw <see cref="Value"/> and
    /// <see cref="Units"/> fields themselves.
    /// </summary>
    public string Display => Units is not null ? $"{Value:0.#} {Units}" : $"{Value:0.#}";
}
