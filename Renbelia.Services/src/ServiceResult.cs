/*
 * Carries a routine's outcome, message and optional interlock result; only Completed counts as
 * success.
 */
namespace Renbelia.Services;

public sealed record ServiceResult
{
    public required ServiceOutcome Outcome { get; init; }
    public required string Message { get; init; }
    public InterlockResult? Interlock { get; init; }

    public bool Succeeded => Outcome == ServiceOutcome.Completed;
}
