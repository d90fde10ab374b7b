namespace Renbelia.Services;

public enum ServiceOutcome
{
    BlockedByInterlock,
    NotConfirmed,
    NotYetImplemented,
    Completed,
    Aborted,
    Failed,
}

/// <summary>
/// A service routine — actuator test, visual check, whatever we get into later. The fixed path
/// in <see cref="Run"/> exists so nobody can actuate anything by building a subclass that
/// forgot to ask first:
/// interlock → operator confirmation → specific action(s) → record results.
/// </summary>
public abstract class ServiceRoutine
{
    public abstract string Name { get; }
    public abstract string Description { get; }

    protected abstract SafetyInterlock BuildInterlock();

    /// <summary>Plain-language statement for the confirmation dialog, built from the conditions
    /// as they were when the operator opened it.</summary>
    protected abstract string DescribeAction(VehicleConditions conditions);

    /// <summary>The actual work. Only reached if the interlock passed and the operator said yes.
    /// Every transmit goes through <see cref="Transmit"/> so nothing escapes the audit log.</summary>
    protected abstract ServiceResult ExecuteCore(IServiceContext context);

    /// <summary>The interlock again, evaluated now — the sidebar shows this ahead of the click.</summary>
    public InterlockResult PreviewInterlock(VehicleConditions conditions) => BuildInterlock().Evaluate(conditions);

    public ServiceResult Run(IServiceContext context)
    {
        // The interlock is evaluated exactly once per run, and this same result is logged, shown
        // in the prompt and attached to every outcome.
        var interlock = BuildInterlock().Evaluate(context.CurrentConditions);
        context.Audit.RecordInterlock(Name, interlock);

        // A block returns before any prompt, so the operator is never asked to confirm an action
        // the interlock refused.
        if (!interlock.AllSatisfied)
            return new ServiceResult { Outcome = ServiceOutcome.BlockedByInterlock, Message = interlock.Summarize(), Interlock = interlock };

        // This reads CurrentConditions a second time, so the prompt text can reflect a newer
        // snapshot than the one the interlock judged.
        var action = DescribeAction(context.CurrentConditions);

        if (!context.ConfirmWithOperator(Name, action, interlock))
        {
            context.Audit.Record(Name, "operator-declined", action);
            return new ServiceResult { Outcome = ServiceOutcome.NotConfirmed, Message = "Operator did not confirm.", Interlock = interlock };
        }

        context.Audit.Record(Name, "operator-confirmed", action);

        try
        {
            var result = ExecuteCore(context);
            context.Audit.Record(Name, "finished", $"{result.Outcome}: {result.Message}");
            // Overwrites any Interlock that ExecuteCore set, so callers always see the result the
            // run was gated on.
            return result with { Interlock = interlock };
        }
        catch (Exception ex)
        {
            context.Audit.Record(Name, "exception", ex.Message);
            return new ServiceResult { Outcome = ServiceOutcome.Failed, Message = $"{ex.GetType().Name}: {ex.Message}", Interlock = interlock };
        }
    }

    protected static void Transmit(IServiceContext context, string routineName, ReadOnlySpan<byte> frame, string description)
    {
        // The frame is logged before it is sent, so it stays in the audit trail even if Send
        // throws.
        context.Audit.Record(routineName, "transmit", description, frame);
        context.Link.Send(frame, false);
    }
}
