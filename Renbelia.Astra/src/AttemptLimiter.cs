namespace Renbelia.Astra;

/// <summary>
/// Rate limiter for session-code guessing. Without a limit the 8-symbol code could be brute-forced
/// by reconnecting repeatedly. After <see cref="_maxFailures"/> consecutive failures the machine
/// identity is locked out for <see cref="_lockout"/>.
///
/// A correct code resets the count, so a slow legitimate reconnect cycle never hits the limit.
/// </summary>
public sealed class AttemptLimiter
{
    private readonly int _maxFailures;
    private readonly TimeSpan _lockout;
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, Record> _records = [];
    private readonly Lock _gate = new();

    /// <summary>Create.</summary>
    public AttemptLimiter(int maxFailures = 5, TimeSpan? lockout = null, Func<DateTimeOffset>? now = null)
    {
        _maxFailures = maxFailures;
        _lockout = lockout ?? TimeSpan.FromMinutes(15);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True while the identity is locked out.</summary>
    public bool IsLockedOut(string machineId)
    {
        lock (_gate)
            return _records.TryGetValue(machineId, out var r) && r.LockedUntil > _now();
    }

    /// <summary>Time remaining on a lockout, or zero.</summary>
    public TimeSpan RemainingLockout(string machineId)
    {
        lock (_gate)
        {
            if (!_records.TryGetValue(machineId, out var r))
                return TimeSpan.Zero;
            // An expired lockout record stays in the dictionary until the next failure or success.
            // Clamping keeps the result from going negative.
            var remaining = r.LockedUntil - _now();
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>Record a failed attempt. Returns true when the identity is locked out after it.</summary>
    public bool RecordFailure(string machineId)
    {
        lock (_gate)
        {
            _records.TryGetValue(machineId, out var r);
            // A missing record defaults to LockedUntil = MinValue, which is never in the future.
            // Failures then starts from 0.
            if (r.LockedUntil > _now())
                return true;                // already locked, don't extend
            // A record that holds an expired lockout starts a new count at 1, so the old failures
            // are not carried over.
            var failures = r.LockedUntil != DateTimeOffset.MinValue ? 1 : r.Failures + 1;
            // With the default of 5, the fifth consecutive failure locks the identity for 15
            // minutes. A maxFailures of 0 or 1 locks on the first failure.
            if (failures >= _maxFailures)
            {
                _records[machineId] = new Record(failures, _now() + _lockout);
                return true;
            }
            _records[machineId] = new Record(failures, DateTimeOffset.MinValue);
            return false;
        }
    }

    /// <summary>Record a successful login - clears the failure count.</summary>
    public void RecordSuccess(string machineId)
    {
        lock (_gate)
            _records.Remove(machineId);
    }

    private readonly record struct Record(int Failures, DateTimeOffset LockedUntil);
}
