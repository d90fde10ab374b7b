namespace Renbelia.Services;

/// <summary>One precondition as judged against a snapshot. A signal never seen is Unknown and
/// never Satisfied.</summary>
public sealed record InterlockCheck(string Requirement, string Observed, bool Satisfied, bool Unknown);

/// <summary>The verdict of one <see cref="SafetyInterlock.Evaluate"/>: every check, in the order
/// the routine listed them.</summary>
public sealed class InterlockResult
{
    public InterlockResult(IReadOnlyList<InterlockCheck> checks) => Checks = checks;

    public IReadOnlyList<InterlockCheck> Checks { get; }

    public bool AllSatisfied => Checks.All(c => c.Satisfied);

    /// <summary>One line for the operator and the audit log: the verdict, then each check with
    /// what was observed.</summary>
    public string Summarize()
    {
        var verdict = AllSatisfied ? "All preconditions met" : "Blocked by safety interlock";
        var checks = Checks.Select(c => $"{(c.Satisfied ? "met" : c.Unknown ? "UNKNOWN" : "NOT MET")}: {c.Requirement} (observed {c.Observed})");
        return $"{verdict}. {string.Join("; ", checks)}.";
    }
}

/// <summary>
/// The preconditions a routine needs before it may act, each read from a
/// <see cref="VehicleConditions"/> snapshot. A signal that reads null (never seen) is Unknown and
/// refuses: not knowing the park brake is not the same as knowing it is applied.
/// </summary>
public sealed class SafetyInterlock
{
    private readonly List<Func<VehicleConditions, InterlockCheck>> _rules = new();

    /// <summary>Adds a precondition on one signal. <paramref name="satisfied"/> is only asked once
    /// <paramref name="signal"/> has a value; <paramref name="show"/> renders that value.</summary>
    public SafetyInterlock Require<T>(string requirement, Func<VehicleConditions, T?> signal,
                                      Func<VehicleConditions, bool> satisfied, Func<T, string> show) where T : struct
    {
        _rules.Add(conditions => signal(conditions) is { } value
            ? new InterlockCheck(requirement, show(value), satisfied(conditions), false)
            : new InterlockCheck(requirement, "not seen", false, true));
        return this;
    }

    public InterlockResult Evaluate(VehicleConditions conditions) => new(_rules.Select(rule => rule(conditions)).ToList());
}
