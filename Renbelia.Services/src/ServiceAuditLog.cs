namespace Renbelia.Services;

/// <summary>One line of the audit trail. <paramref name="Frame"/> holds the bytes sent, for
/// "transmit" entries only.</summary>
public sealed record ServiceAuditEntry(long Micros, string Routine, string Kind, string Detail, byte[]? Frame);

/// <summary>
/// The ordered trail of every service decision and transmission, stamped with the bus clock
/// (microseconds) so entries line up with the recording rather than wall time.
/// </summary>
public sealed class ServiceAuditLog
{
    private readonly Func<long> _clockMicros;
    private readonly List<ServiceAuditEntry> _entries = new();

    public ServiceAuditLog(Func<long> clockMicros) => _clockMicros = clockMicros;

    /// <summary>A copy of the trail so far, oldest first.</summary>
    public IReadOnlyList<ServiceAuditEntry> Entries
    {
        get { lock (_entries) return _entries.ToArray(); }
    }

    public void RecordInterlock(string routine, InterlockResult interlock) => Record(routine, "interlock", interlock.Summarize());

    public void Record(string routine, string kind, string detail) => Add(routine, kind, detail, null);

    public void Record(string routine, string kind, string detail, ReadOnlySpan<byte> frame) => Add(routine, kind, detail, frame.ToArray());

    private void Add(string routine, string kind, string detail, byte[]? frame)
    {
        lock (_entries) _entries.Add(new ServiceAuditEntry(_clockMicros(), routine, kind, detail, frame));
    }
}
