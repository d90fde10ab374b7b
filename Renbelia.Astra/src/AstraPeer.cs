using Renbelia.Core;

namespace Renbelia.Astra;

/// <summary>One open adapter into another machine.</summary>
public sealed record RemoteLink(string MachineId, string DisplayName, IVehicleLink Link, DateTimeOffset OpenedAt)
{
    public int? RttMs { get; set; }

    /// <summary>
    /// Thresholds in milliseconds: under 60 is Good, 60 to 199 is Fair, 200 or more is Poor, and no
    /// measurement yet is Unknown.
    /// </summary>
    public LinkQuality Quality => RttMs switch
    {
        null => LinkQuality.Unknown,
        < 60 => LinkQuality.Good,
        < 200 => LinkQuality.Fair,
        _ => LinkQuality.Poor,
    };

    /// <summary>
    /// Reprogramming needs the adapter plugged into this machine. A remote link may
    /// drop at any moment and cannot rejoin mid-session, so a paused reflash can leave
    /// an ECU unable to start. The dashboard refuses it rather than warning.
    ///
    /// Read/fault-clear style work is interruptible and re-runnable, so those are
    /// always available; only uninterruptible work is gated.
    /// </summary>
    public bool AllowsUninterruptibleWork => false;

    public string UninterruptibleRefusal =>
        "Reprogramming needs the adapter plugged into this machine. " +
        "A pause on a remote link can leave a module unable to start.";
}

public sealed class ConnectResult
{
    public RemoteLink? Link { get; init; }
    public ConnectRefusal Refusal { get; init; }
    public string Message { get; init; } = "";
    public bool Succeeded => Link is not null;
}

/// <summary>
/// Sharing and borrowing adapters, on one host or across the network.
///
/// This holds every open link in one place so the concurrency limit is enforced
/// in one place and reported with a readable reason.
///
/// One host shares its <em>own</em> adapter. It cannot share another host's adapter.
/// </summary>
public sealed class AstraPeer : IDisposable
{
    private readonly AstraPeerIdentity _identity;
    private readonly AttemptLimiter _limiter;
    private readonly Func<string, string, IVehicleLink> _linkFactory; // (address, code) -> link
    private readonly Dictionary<string, RemoteLink> _links = new();
    private readonly Lock _gate = new();
    private AstraHost? _host;
    private bool _disposed;

    /// <summary>How many remote adapters this machine holds open at once.</summary>
    public int MaxConcurrentLinks { get; set; } = 1;

    /// <param name="linkFactory">Given the host's address and connection code, returns an open link.</param>
    /// <param name="consumer">
    /// The kind of tool asking. A third-party diagnostic tool is limited to one link.
    /// </param>
    public AstraPeer(AstraPeerIdentity identity, Func<string, string, IVehicleLink> linkFactory,
                     ConsumerKind consumer = ConsumerKind.ThirdParty,
                     AttemptLimiter? limiter = null)
    {
        _identity = identity;
        _linkFactory = linkFactory;
        Consumer = consumer;
        _limiter = limiter ?? new AttemptLimiter();
    }

    public string MachineId => _identity.MachineId;
    public string SessionCode => _identity.SessionCode;
    public bool IsSharing => _host is not null;

    public event Action<string>? Log;
    public event Action<int>? IncomingCountChanged;

    /// <summary>Make this machine's own adapter available. Returns the connection code.</summary>
    public string StartSharing(Func<IVehicleLink> adapterFactory, string adapterSummary = "",
                               bool allowNetwork = false, int port = AstraProtocol.DefaultPort)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        StopSharing();

        _host = new AstraHost(adapterFactory, port, adapterSummary: adapterSummary);
        _host.Log += m => Log?.Invoke(m);
        _host.ClientCountChanged += c => IncomingCountChanged?.Invoke(c);
        if (allowNetwork) _host.StartOnAllInterfaces(); else _host.Start();

        string code = _identity.IssueSessionCode();
        Log?.Invoke($"Sharing as {MachineId}");
        return code;
    }

    public string ReissueSessionCode() => _identity.IssueSessionCode();

    public void StopSharing()
    {
        _host?.Dispose();
        _host = null;
        _identity.ClearSessionCode();
    }

    /// <summary>Check an incoming connection against this machine's code, with the brute-force limit.</summary>
    public bool AuthoriseIncoming(string fromMachineId, string presentedCode, out string message)
    {
        // A machine that is locked out is refused before its code is checked, so guesses made
        // during the lockout reveal nothing and are not counted.
        if (_limiter.IsLockedOut(fromMachineId))
        {
            var wait = _limiter.RemainingLockout(fromMachineId);
            message = $"Too many incorrect codes. Try again in {Math.Ceiling(wait.TotalMinutes):0} minute(s).";
            return false;
        }
        if (!_identity.MatchesSessionCode(presentedCode))
        {
            // Report the lockout the failure just caused, not only lockouts that
            // already existed. Otherwise a caller reading this message sees a
            // "code is wrong, try again" on exactly the attempt that locked it.
            bool lockedOut = _limiter.RecordFailure(fromMachineId);
            message = lockedOut
                ? "Too many incorrect codes. This machine is temporarily locked."
                : "That connection code is not correct.";
            return false;
        }
        // A correct code passes the success to the limiter for this machine.
        _limiter.RecordSuccess(fromMachineId);
        message = "";
        return true;
    }

    /// <summary>
    /// What kind of tool is asking. Sets the policy: Renbelia is entitled to its
    /// licence's full concurrency, a third-party diagnostic tool gets one link.
    /// </summary>
    public ConsumerKind Consumer { get; }

    // Snapshot taken under the lock, because links are torn down from other
    // threads while callers enumerate.
    public IReadOnlyList<RemoteLink> ActiveLinks
    {
        // Copies the values while holding _gate; callers then enumerate the copy without the lock.
        get { lock (_gate) return new ReadOnlyListSnapshot<RemoteLink>(_links.Values.ToArray()); }
    }

    public ConnectResult Connect(string machineId, string code, string address)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Links are keyed by the parsed id, so different spellings of the same machine map to one
        // entry.
        string id = AstraPeerIdentity.ParseId(machineId);
        // A quick check before the factory call, which may be slow and runs outside the lock so it
        // does not block other callers.
        lock (_gate)
        {
            if (_links.ContainsKey(id))
                return new ConnectResult { Refusal = ConnectRefusal.AlreadyConnected,
                    Message = "This machine is already connected to that adapter." };
            if (Consumer == ConsumerKind.ThirdParty && _links.Count >= 1)
                return new ConnectResult { Refusal = ConnectRefusal.ThirdPartySingleLink,
                    Message = "This diagnostic program can use one adapter at a time. " +
                              "Renbelia can hold several open at once." };
            if (_links.Count >= MaxConcurrentLinks)
                return new ConnectResult { Refusal = ConnectRefusal.ConcurrencyLimit,
                    Message = $"This licence allows {MaxConcurrentLinks} simultaneous remote adapter(s). " +
                              "Disconnect one, or raise the limit from the dashboard." };
        }

        IVehicleLink link;
        try { link = _linkFactory(address, code); }
        catch (Exception ex) { return new ConnectResult { Refusal = ConnectRefusal.Unreachable, Message = ex.Message }; }

        var remote = new RemoteLink(id, address, link, DateTimeOffset.UtcNow);
        lock (_gate)
        {
            // Re-check under the lock; two connects can race and the limit is the point.
            if (_links.ContainsKey(id) || _links.Count >= EffectiveLimit())
            {
                link.Dispose();
                return new ConnectResult { Refusal = ConnectRefusal.ConcurrencyLimit,
                    Message = "Another connection was established first." };
            }
            _links[id] = remote;
        }
        Log?.Invoke("Connected to " + id);
        return new ConnectResult { Link = remote };
    }

    private int EffectiveLimit() => Consumer == ConsumerKind.ThirdParty ? 1 : MaxConcurrentLinks;

    /// <summary>Refresh ping round-trip time on every open link. Cheap, so call it on a timer.</summary>
    public void MeasureLinks()
    {
        foreach (var r in ActiveLinks)
        {
            if (r.Link is AstraClient ac)
            {
                // Records the result of the previous ping and then sends the next one, so RttMs
                // always trails by one call and stays null until a reply has arrived.
                r.RttMs = ac.RttMs is double rtt ? (int)Math.Round(rtt) : null;
                ac.Ping();
            }
        }
    }

    public bool Disconnect(string machineId)
    {
        string id = AstraPeerIdentity.ParseId(machineId);
        RemoteLink? r;
        // Removing the entry under the lock makes sure only one caller disposes a given link;
        // Dispose runs outside the lock.
        lock (_gate) { if (!_links.Remove(id, out r)) return false; }
        try { r.Link.Dispose(); } catch (Exception ex) { Log?.Invoke("Disconnect from " + id + ": " + ex.Message); }
        Log?.Invoke("Disconnected from " + id);
        return true;
    }

    public void DisconnectAll()
    {
        // Works on a snapshot, because Disconnect removes entries from the live dictionary while
        // this loop runs.
        foreach (var r in ActiveLinks) Disconnect(r.MachineId);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DisconnectAll();
        StopSharing();
    }

    // Snapshot over both iteration (snapshot Count, never the live one) and
    // enumeration (snapshot enumerator over a snapshot enumerable, so LINQ cannot
    // reach the live one through this value either).
    private sealed class ReadOnlyListSnapshot<T>(IReadOnlyList<T> items)
        : IReadOnlyList<T>
    {
        /// <summary>
        /// Count is fixed when the snapshot is built.
        /// </summary>
        public int Count { get; } = items.Count;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator()
            => ((IEnumerable<T>)items.ToArray()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
