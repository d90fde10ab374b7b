using Renbelia.Core;

namespace Renbelia.Services;

/// <summary>
/// What a running service routine gets handed: who is watching the link, what the vehicle looks
/// like right now, where to write decisions down, and — unusually — a way to put a question in
/// front of the operator before acting on it.
/// </summary>
public interface IServiceContext
{
    /// <summary>The conditions the interlock and the confirmation prompt are built from. They go
    /// stale for as long as the operator takes to read and answer the prompt.</summary>
    VehicleConditions CurrentConditions { get; }

    IVehicleLink Link { get; }

    /// <summary>
    /// Run records the interlock, the operator's decision and the outcome here. Transmit adds each
    /// frame, so routines must send through it.
    /// </summary>
    ServiceAuditLog Audit { get; }

    /// <summary>
    /// Show <paramref name="whatWillHappen"/> to the operator and wait for an explicit yes.
    /// Implementations must marshal the actual UI call to the right thread themselves.
    /// </summary>
    bool ConfirmWithOperator(string routineName, string whatWillHappen, InterlockResult interlock);
}
