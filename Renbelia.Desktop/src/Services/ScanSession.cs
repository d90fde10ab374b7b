using System.Collections.Concurrent;
using Renbelia.Core;
using Renbelia.Knowledge;
using Renbelia.Protocols.J1939;
using Renbelia.Recorder;
using Renbelia.Simulator;
using Renbelia.Transport.Rp1210;
using Renbelia.Agent;
using Renbelia.Astra;
using Renbelia.Services;
using Renbelia.Transport.J2534;

namespace Renbelia.Desktop.Services;

/// <summary>
/// Runs one scanning session: opens the chosen source, then reads on a dedicated thread, decodes J1939,
/// and hands fresh snapshots to the UI at a steady rate.
///
/// Design notes:
/// - The reader thread owns the link and every decoder; snapshots are raised as events.
/// - Pushes are rate-limited to about four per second so a busy vehicle cannot flood the dispatcher.
/// - Nothing here touches UI types, so the session is testable without starting Avalonia.
/// </summary>
public sealed class ScanSession : IDisposable
{
    /// <summary>The source address the scan tool claims on the bus.</summary>
    private const byte ScanToolAddress = 0xFA;

    private readonly VehicleSource _source;
    private readonly FaultResolver _knowledge;
    private readonly LiveParameterDecoder _liveDecoder;

    private IVehicleLink? _link;
    private Thread? _reader;
    private volatile bool _stop;
    private string? _demoTracePath;

    public event Action<IReadOnlyList<EcuSnapshot>>? EcusUpdated;
    public event Action<VehicleConditions>? ConditionsUpdated;
    public event Action<IReadOnlyList<LiveParameterSnapshot>>? LiveParametersUpdated;
    public event Action<string>? VinUpdated;
    public event Action<string>? AftertreatmentUpdated;
    public event Action<string>? StatusChanged;
    public event Action<string>? LinkFaulted;

    /// <summary>Every service action in this session, in order.</summary>
    public ServiceAuditLog Audit { get; }

    /// <summary>The cross-frame conditions picture (shifting, overspeed, cold + fast, and so on).</summary>
    private readonly VehicleConditionsTracker _conditions = new();

    /// <summary>The most recent conditions picture, for consumers that do not subscribe.</summary>
    public VehicleConditions LatestConditions { get; private set; } = new() { Age = TimeSpan.MaxValue };

    /// <summary>The most recent live picture, latest wins. Touched only from the reader thread, plus once here.</summary>
    private readonly Dictionary<byte, EcuSnapshot> _ecus = new();
    private readonly Dictionary<uint, LiveParameterSnapshot> _liveParams = new();
    private readonly J1939LayoutDetector _detector = new();
    private string? _vin;
    private string? _aftertreatment;
    private long _lastMicros;

    public ScanSession(VehicleSource source, FaultResolver? knowledge = null)
    {
        _source = source;
        _knowledge = knowledge ?? new FaultResolver();
        _liveDecoder = new LiveParameterDecoder();
        // The audit clock reads the bus timestamp of the last decoded frame, so service entries
        // line up with the recording rather than wall time; before any frame it reads zero.
        Audit = new ServiceAuditLog(() => Volatile.Read(ref _lastMicros));
    }

    /// <summary>
    /// Runs one built-in service routine against the live bus.
    /// The session passes itself as the context, so a routine reads the latest conditions and every request
    /// it makes lands in this session's audit log. <paramref name="confirm"/> is the operator's explicit OK.
    /// </summary>
    public ServiceResult RunService(ServiceRoutine routine, Func<string, string, InterlockResult, bool> confirm)
    {
        // RunService refuses before the routine runs when there is no open link, so a routine
        // never starts against a closed session.
        if (_link is null) throw new InvalidOperationException("Not connected.");
        return routine.Run(new SessionServiceContext(this, confirm));
    }

    /// <summary>
    /// Hands a routine a live view of the session rather than copies: Link and CurrentConditions
    /// are read at each access, so a routine sees the latest conditions push and sees null after
    /// Stop.
    /// </summary>
    private sealed class SessionServiceContext : IServiceContext
    {
        private readonly ScanSession _session;
        private readonly Func<string, string, InterlockResult, bool> _confirm;

        public SessionServiceContext(ScanSession session, Func<string, string, InterlockResult, bool> confirm)
        {
            _session = session;
            _confirm = confirm;
        }

        public VehicleConditions CurrentConditions => _session.LatestConditions;
        public IVehicleLink? Link => _session._link;
        public ServiceAuditLog Audit => _session.Audit;

        public bool ConfirmWithOperator(string routineName, string whatWillHappen, InterlockResult interlock) =>
            _confirm(routineName, whatWillHappen, interlock);
    }

    public bool IsRunning => _reader?.IsAlive == true;

    public void Start()
    {
        // The link is opened and the request burst sent on the calling thread, so a failure to
        // connect throws out of Start before any reader thread exists.
        _link = OpenLink();
        _stop = false;
        _reader = new Thread(ReadLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = "Renbelia UI scan reader",
        };
        _reader.Start();
        StatusChanged?.Invoke($"Connected to {_source.Name}");
    }

    private IVehicleLink OpenLink()
    {
        switch (_source.Kind)
        {
            case VehicleSourceKind.Demo:
            {
                // A fresh name per session keeps two demo sessions from writing the same file;
                // Dispose deletes only this path.
                _demoTracePath = Path.Combine(Path.GetTempPath(), $"renbelia-demo-{Guid.NewGuid():N}.abt");
                // Five minutes of synthetic traffic is written up front, and the reader stops with
                // "End of trace" once it runs out.
                SyntheticTrace.Write(_demoTracePath, new SyntheticJ1939Bus(), TimeSpan.FromMinutes(5));
                var link = new ReplayLink(_demoTracePath, realTime: true, speedMultiplier: 1.0);
                link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
                return link;
            }

            case VehicleSourceKind.Trace:
            {
                var link = new ReplayLink(_source.TracePath!, realTime: true, speedMultiplier: 1.0);
                // A recording is only replayed, so nothing is claimed or requested; it uses the
                // protocol stored with the source and default options.
                link.Connect(_source.Protocol, new LinkOptions());
                return link;
            }

            case VehicleSourceKind.Adapter:
            {
                var link = new Rp1210Link(_source.Adapter!, _source.Device!);
                link.Connect(_source.Protocol, LinkOptions.J1939_250k);
                // Only adapter and broker links go through an address claim first; Astra and J2534
                // links send the requests straight away.
                ClaimAndRequest(link);
                return link;
            }

            case VehicleSourceKind.Broker:
            {
                // The broker is reached by the adapter's API name and falls back to device 1 when
                // no device was chosen.
                var link = new BrokerLink(_source.Adapter!.ApiName, _source.Device?.DeviceId ?? 1);
                link.Connect(_source.Protocol, LinkOptions.J1939_250k);
                ClaimAndRequest(link);
                return link;
            }

            case VehicleSourceKind.Astra:
            {
                var link = new AstraClient(_source.Astra!.Host, _source.Astra.Port);
                link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
                RequestDiagnosticData(link);
                return link;
            }

            case VehicleSourceKind.J2534:
            {
                var link = new J2534Link(_source.J2534!);
                link.Connect(VehicleProtocol.J1939, LinkOptions.J1939_250k);
                RequestDiagnosticData(link);
                return link;
            }

            default:
                throw new InvalidOperationException($"Unhandled source kind {_source.Kind}.");
        }
    }

    /// <summary>
    /// Claims a scan-tool address and asks every ECU for its diagnostic data.
    ///
    /// A J1939 adapter is silent at first: with no claim it cannot send and nobody answers.
    /// </summary>
    private static void ClaimAndRequest(IVehicleLink link)
    {
        // Non-J1939 links and links that cannot claim an address get no requests at all, not even
        // the unclaimed ones.
        if (link.Protocol != VehicleProtocol.J1939 || link is not IJ1939AddressClaiming claiming) return;

        try
        {
            // The claim comes before the requests because requests sent without a claimed address
            // go unanswered.
            claiming.ClaimAddress(ScanToolAddress, J1939Name.BuildForDiagnosticTool(705559u, 0), true);
            RequestDiagnosticData(link);
        }
        catch (Exception)
        {
            // The scan still decodes anything anyone broadcasts unprompted; do not fail it over a request.
        }
    }

    /// <summary>Every PGN a fleet diagnostic tool asks for, addressed to all ECUs at once with a conservative priority.</summary>
    private static void RequestDiagnosticData(IVehicleLink link)
    {
        uint[] pgns =
        {
            J1939Pgn.Dm2, J1939Pgn.Dm6, J1939Pgn.Dm28, J1939Pgn.Dm4, J1939Pgn.Dm5,
            J1939Pgn.ComponentIdentification, J1939Pgn.SoftwareIdentification, J1939Pgn.VehicleIdentification,
            J1939Pgn.Dm19, // DM19 — calibration identification
            J1939Pgn.AddressClaimed, // every ECU answers with its NAME
        };
        foreach (uint pgn in pgns)
        {
            // Each request goes to the global address 0xFF from the tool's own address 0xFA at
            // priority 6, so every ECU that supports the PGN may answer.
            byte[] request = J1939Message.BuildRequest(pgn, ScanToolAddress, J1939Address.Global, 6);
            try { link.Send(request, false); }
            catch (Exception)
            {
                // A refused request only means that ECU will not answer it; the rest still go out.
            }
        }
    }

    private void ReadLoop()
    {
        var idle = 0;

        // The watchdog. A corrupt or unexpected frame is the normal case on a real bus, so a decode failure
        // must not end the scan — but a *persistent* failure means this vehicle's data cannot be decoded at
        // all, and then carrying on produces nothing while reporting "everything is fine". Log the first one,
        // then stop and say so.
        var decodeFailures = 0;
        // At 250 consecutive failures the reader stops and raises LinkFaulted instead of carrying
        // on silently.
        const int decodeFailureLimit = 250;
        var lastPushMicros = 0L;

        // The loop keeps its own reference, so Stop clearing _link does not change which link this
        // thread reads; disposing it surfaces as ObjectDisposedException, which ends the loop
        // quietly.
        var link = _link!;

        try
        {
            while (!_stop)
            {
                // Replayed traces can run dry; detect that and stop rather than spin.
                if (link is ReplayLink { EndOfTrace: true })
                {
                    StatusChanged?.Invoke("End of trace");
                    break;
                }

                BusFrame? frame;
                try
                {
                    if (!link.TryRead(out frame) || frame is null)
                    {
                        // Spins through about 200 empty reads before sleeping 1 ms, trading a
                        // little CPU for latency on a quiet bus.
                        if (++idle > 200)
                        {
                            Thread.Sleep(1);
                            idle = 0;
                        }
                        continue;
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                idle = 0;

                try
                {
                    ProcessFrame(frame!, ref lastPushMicros);
                    // Only consecutive failures count; one good frame resets the count, so 249
                    // failures with a good frame between each never stop the scan.
                    decodeFailures = 0;
                }
                catch (Exception ex)
                {
                    if (++decodeFailures == 1) DiagnosticLog.Error("Frame decode failed (scan continues)", ex);
                    if (decodeFailures >= decodeFailureLimit)
                    {
                        DiagnosticLog.Warn($"Stopping reader after {decodeFailures} consecutive decode failures.");
                        StatusChanged?.Invoke("Scan stopped: this vehicle's data could not be decoded. See the log.");
                        LinkFaulted?.Invoke("Repeated decode failures — the scan was stopped.");
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Reader thread stopped", ex);
            StatusChanged?.Invoke($"Connection lost: {ex.Message}");
            LinkFaulted?.Invoke(ex.Message);
        }
    }

    private void ProcessFrame(BusFrame frame, ref long lastPushMicros)
    {
        // The layout detector sees every frame, including ones that then fail to parse, so its
        // guess can settle before decoding succeeds.
        _detector.Observe(frame);

        J1939Message message = default;
        if (!J1939Message.TryParse(frame, _detector.Current, out message)) return;
        if (message.IsEcho) return;   // our own request, as relayed back by the stack — not from another ECU

        // Written with Volatile because the audit log reads it from the service caller's thread.
        Volatile.Write(ref _lastMicros, message.TimestampMicros);

        _conditions.Observe(message);
        UpdateEcu(message);
        UpdateLiveParameters(message);

        if (AftertreatmentStatus.TryDecode(message, out AftertreatmentStatus aftertreatment))
            _aftertreatment = aftertreatment.ToString();

        // Rate-limit pushes so a busy bus does not flood the UI thread.
        if (message.TimestampMicros - lastPushMicros > 250_000)
        {
            lastPushMicros = message.TimestampMicros;
            PushUpdates(message.TimestampMicros);
        }
    }

    private void UpdateEcu(in J1939Message message)
    {
        // The first frame seen from a source address creates its ECU entry; later frames reuse it
        // and only bump MessageCount.
        if (!_ecus.TryGetValue(message.SourceAddress, out EcuSnapshot? snapshot))
        {
            snapshot = new EcuSnapshot
            {
                SourceAddress = message.SourceAddress,
                Name = J1939Address.Describe(message.SourceAddress),
            };
            _ecus[message.SourceAddress] = snapshot;
        }
        snapshot.MessageCount++;

        DiagnosticMessage dm = default;

        switch (message.Pgn)
        {
            // A short address claim under eight bytes is not decoded here and falls through to the
            // diagnostic decoder below.
            case J1939Pgn.AddressClaimed when message.Data.Length >= 8:
            {
                var name = J1939Name.FromBytes(message.Data);
                snapshot.NameValue = name;
                snapshot.Identity = $"{name.DescribeFunction()} - mfg {name.ManufacturerCode}";
                return;
            }
            case J1939Pgn.ComponentIdentification:
                snapshot.Component = J1939Identification.DecodeComponentId(message.Data).ToString();
                return;
            case J1939Pgn.SoftwareIdentification:
            {
                var parts = J1939Identification.DecodeSoftwareId(message.Data);
                if (parts.Count > 0) snapshot.Software = string.Join(", ", parts);
                return;
            }
            case J1939Pgn.VehicleIdentification:
                if (J1939Identification.DecodeVin(message.Data) is { } vin) _vin = vin;
                return;
            case J1939Pgn.Dm19:
                if (CalibrationInformationDecoder.TryDecode(message.Data, out IReadOnlyList<CalibrationRecord>? calibrations))
                {
                    snapshot.Calibrations.Clear();
                    foreach (var record in calibrations) snapshot.Calibrations.Add(record.ToString());
                }
                return;

            case J1939Pgn.Acknowledgment:
            {
                // This ECU confirming a clear request. It is how a real fleet tool tells you a DM3/DM11
                // was accepted — without it there is nothing at all to confirm the action worked.
                J1939Acknowledgment ack = default;
                if (J1939Acknowledgment.TryDecode(message, out ack)
                    && ack.AcknowledgedPgn is J1939Pgn.Dm3 or J1939Pgn.Dm11)
                {
                    var what = ack.AcknowledgedPgn == J1939Pgn.Dm11 ? "active" : "stored";
                    StatusChanged?.Invoke($"SA {ack.SourceAddress} {ack.Describe()} clear of {what} codes");
                }
                return;
            }

            case J1939Pgn.Dm5:
                if (DiagnosticReadiness.TryDecode(message, out var readiness)) snapshot.Readiness = readiness.ToString();
                return;

            case J1939Pgn.Dm25:
            case J1939Pgn.Dm4:
                // Freeze frames are kept per SPN and FMI, so a later fault list can attach the
                // matching snapshot; a newer frame for the same pair replaces the older one.
                if (FreezeFrameDecoder.TryDecode(message, out IReadOnlyList<FreezeFrame>? frames))
                    foreach (var frame in frames) snapshot.FreezeFrames[(frame.Code.Spn, frame.Code.Fmi)] = frame.SnapshotData;
                return;
        }

        if (!DiagnosticMessageDecoder.TryDecode(message, out dm) || dm is null) return;

        if (dm.Category == DiagnosticCategory.Active) _conditions.ObserveLamps(dm.SourceAddress, dm.Lamps, dm.TimestampMicros);

        // Fault lookup uses the claimed NAME, so an ECU that has not sent an address claim yet
        // resolves with a null identity.
        var identity = snapshot.NameValue;
        var bucket = dm.Category switch
        {
            DiagnosticCategory.Active => snapshot.Faults,
            DiagnosticCategory.PreviouslyActive => snapshot.StoredFaults,
            DiagnosticCategory.Permanent => snapshot.PermanentFaults,
            DiagnosticCategory.Pending => snapshot.PendingFaults,
            _ => null,
        };
        if (bucket is null) return;
        // Lamps come only from the active list; stored, pending and permanent lists never change
        // the lamp picture.
        if (dm.Category == DiagnosticCategory.Active) snapshot.Lamps = dm.Lamps;

        var active = dm.Category == DiagnosticCategory.Active;
        // Each diagnostic message replaces its whole list, so a code missing from the latest
        // message disappears from the display.
        bucket.Clear();
        foreach (var code in dm.Codes)
        {
            ResolvedFault resolved = _knowledge.Resolve(code, identity);
            // Active codes take their severity from the lamps the ECU reports, so every code in
            // one message shares it; other lists use the fault category.
            FaultSeverity severity = active ? SeverityOf(dm.Lamps) : SeverityOfStored(resolved);

            string? freezeFrameHex = snapshot.FreezeFrames.TryGetValue((code.Spn, code.Fmi), out var frameData)
                ? Convert.ToHexString(frameData) : null;
            bucket.Add(new FaultSnapshot
            {
                Spn = code.Spn,
                Fmi = code.Fmi,
                OccurrenceCount = code.OccurrenceCount,
                Description = resolved.FailureMode,
                Severity = severity,
                UsesLegacyConversion = code.UsesLegacyConversion,
                ComponentName = resolved.ComponentName,
                SystemName = resolved.System.ToString(),
                SuggestedAction = resolved.SuggestedAction,
                OemCodes = resolved.OemCodes.Count > 0
                    ? string.Join(", ", resolved.OemCodes.Select(o => $"{o.Make} {o.OemCode}")) : null,
                FreezeFrame = freezeFrameHex,
            });
        }
    }

    private void UpdateLiveParameters(in J1939Message message)
    {
        foreach (LiveParameter parameter in _liveDecoder.Decode(message))
        {
            // Keyed by SPN, so a later reading replaces the earlier one whichever PGN or ECU sent
            // it.
            _liveParams[parameter.Spn] = new LiveParameterSnapshot
            {
                Spn = parameter.Spn,
                Name = parameter.Name,
                System = parameter.System.ToString(),
                Value = parameter.Value,
                Units = parameter.Units,
            };
        }
    }

    /// <summary>Severity for a stored (inactive) code. Logged events are history, not red lights on the instrument.</summary>
    private static FaultSeverity SeverityOfStored(ResolvedFault resolved)
        => resolved.FailureCategory is FmiGuidance.Category.Mechanical or FmiGuidance.Category.SignalRange
            ? FaultSeverity.Warning
            : FaultSeverity.Info;

    private static FaultSeverity SeverityOf(LampStatus lamps)
    {
        if (lamps.RedStop == LampState.On) return FaultSeverity.Critical;
        if (lamps.AmberWarning == LampState.On || lamps.MalfunctionIndicator == LampState.On) return FaultSeverity.Warning;
        return FaultSeverity.Info;
    }

    private void PushUpdates(long nowMicros)
    {
        // Clones go out because the reader keeps changing the originals after the event is raised.
        var ecus = _ecus.Values.OrderBy(e => e.SourceAddress).Select(e => e.Clone()).ToList();
        EcusUpdated?.Invoke(ecus);

        VehicleConditions conditions = _conditions.Snapshot(nowMicros);
        LatestConditions = conditions;
        ConditionsUpdated?.Invoke(conditions);

        var live = _liveParams.Values.OrderBy(p => p.System).ThenBy(p => p.Name).ToList();
        LiveParametersUpdated?.Invoke(live);
        // VIN and aftertreatment are raised on every push, as null until they have been decoded.
        VinUpdated?.Invoke(_vin);
        AftertreatmentUpdated?.Invoke(_aftertreatment);
    }

    public void Stop()
    {
        // Stopping twice, or before Start, raises no second "Disconnected".
        if (_reader is null && _link is null) return;

        _stop = true;
        // The wait is capped at five seconds; the link is disposed afterwards even if the reader
        // has not finished, and the reader then exits through ObjectDisposedException.
        _reader?.Join(TimeSpan.FromSeconds(5));
        _reader = null;

        _link?.Dispose();
        _link = null;

        StatusChanged?.Invoke("Disconnected");
    }

    public void Dispose()
    {
        Stop();
        if (_demoTracePath is not null && File.Exists(_demoTracePath))
        {
            try { File.Delete(_demoTracePath); }
            catch (IOException)
            {
                // Open handles occasionally win a race; a leftover temp file is harmless.
            }
        }
    }
}
