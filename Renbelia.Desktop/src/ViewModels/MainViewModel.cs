using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Renbelia.Cloud;
using Renbelia.Desktop.Services;
using Avalonia.Threading;

namespace Renbelia.Desktop.ViewModels;

/// <summary>Shell view model: navigation, status strip, and the active page.</summary>
public partial class MainViewModel : ViewModelBase
{
    public ObservableCollection<NavigationItem> Navigation { get; }
    public ObservableCollection<VehicleSource> Sources { get; }
    public VehicleScanPageViewModel ScanPage { get; }
    public VehicleInfoPageViewModel InfoPage { get; }
    public FaultCodesPageViewModel FaultsPage { get; }
    public LiveDataPageViewModel LivePage { get; }
    public AftertreatmentPageViewModel AftertreatmentPage { get; }
    public ServicePageViewModel ServicePage { get; }
    public CalibrationPageViewModel CalibrationPage { get; }
    public ReportsPageViewModel ReportsPage { get; }
    public AccountPageViewModel AccountPage { get; }
    public AgentSidebarViewModel Agent { get; }

    private ScanSession? _session;

    /// <summary>Offline sync of completed jobs to the account.</summary>
    private readonly JobSync _sync;
    /// <summary>Binary artefacts (reports) queued for upload — they live outside the job queue.</summary>
    private readonly ArtifactClient _artifacts;
    /// <summary>Drives the upload queues periodically.</summary>
    private readonly System.Timers.Timer _syncTimer = new(TimeSpan.FromMinutes(2).TotalMilliseconds);
    /// <summary>Reference of the scan in progress, or <c>null</c> between jobs.</summary>
    private string? _jobRef;
    private DateTimeOffset _jobStartedAt;
    [ObservableProperty] public partial string SyncStatus { get; set; } = "";

    // --- Header health summary ---------------------------------------------
    // User-facing "right now" status for the shell header. Deliberately
    // separate from ScanStatus, which is the engineering detail line the user
    // shouldn't need to read day to day.
    [ObservableProperty] public partial string HealthSummary { get; set; } = "Scanning…";
    [ObservableProperty] public partial FaultSeverity HealthSeverity { get; set; } = FaultSeverity.Info;

    [ObservableProperty] public partial NavigationItem? SelectedNavigation { get; set; }
    [ObservableProperty] public partial PageViewModel? CurrentPage { get; set; }
    [ObservableProperty] public partial VehicleSource? SelectedSource { get; set; }
    [ObservableProperty] public partial bool IsConnected { get; set; }
    [ObservableProperty] public partial string StatusText { get; set; } = "Not connected";
    [ObservableProperty] public partial string ConnectionDetail { get; set; } = "";
    [ObservableProperty] public partial string EngineSpeed { get; set; } = "--";
    [ObservableProperty] public partial string VehicleSpeed { get; set; } = "--";
    [ObservableProperty] public partial string Coolant { get; set; } = "--";
    [ObservableProperty] public partial string ParkBrake { get; set; } = "--";

    /// <summary>Everything the reports page needs to turn the current session into a file.</summary>
    private ReportOutcome CaptureReport()
    {
        // Reports are refused while disconnected even though the pages may still hold data,
        // because Disconnect clears the gauges and health.
        if (!IsConnected)
        {
            return new ReportOutcome(false, "Connect to a vehicle before generating a report.", "");
        }

        var data = new Renbelia.Desktop.Services.Reporting.ReportData
        {
            GeneratedAt = DateTimeOffset.Now,
            SourceName = SelectedSource?.Name ?? "Unknown",
            Vin = InfoPage.Vin == "Not reported" ? null : InfoPage.Vin,
            Controllers = ScanPage.Ecus.Select(e => new Renbelia.Desktop.Services.Reporting.ReportEcu(
                $"SA {e.SourceAddress}", e.Name, e.Identity, e.FaultCount, e.LampSummary)).ToList(),
            ActiveFaults = FaultsPage.Active.Select(ToReportFault).ToList(),
            StoredFaults = FaultsPage.Stored.Select(ToReportFault).ToList(),
            LiveParameters = LivePage.Parameters.Select(p => new Renbelia.Desktop.Services.Reporting.ReportParameter(
                p.Name, p.Value, p.System)).ToList()
        };

        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Renbelia", "reports");
        // The name has a one-second resolution, so two reports in the same second share a path.
        var path = Path.Combine(directory, $"renbelia-report-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");

        try
        {
            Renbelia.Desktop.Services.Reporting.PdfReportGenerator.Generate(data, path);
            // Enqueue runs only after the PDF has been written, so a failed generation never
            // queues a file; an enqueue failure is reported as a report failure even though the
            // PDF already exists.
            var queued = _artifacts.Enqueue(path, kind: "report");
            if (queued.Queued)
            {
                _ = DrainSyncAsync();                     // push it up if there's a connection now
            }
            return new ReportOutcome(true, queued.Queued
                ? $"Report saved to {path}, and queued for upload to your account."
                : $"Report saved to {path}", path);
        }
        catch (Exception ex)
        {
            return new ReportOutcome(false, $"Report failed: {ex.Message}", "");
        }
    }

    /// <summary>A plain-text snapshot of what we can see right now, for the agent to answer from.
    /// Deliberately compact — it goes into the model's context on every question.</summary>
    private string BuildVehicleContext()
    {
        // An empty context means nothing is connected, so the agent gets no vehicle data at all.
        if (!IsConnected)
        {
            return "";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Source: {SelectedSource?.Name ?? "?"}");
        if (!string.IsNullOrWhiteSpace(InfoPage.Vin) && InfoPage.Vin != "Not reported")
        {
            sb.AppendLine($"VIN: {InfoPage.Vin}");
        }
        sb.AppendLine($"Engine {EngineSpeed} · Road {VehicleSpeed} · Coolant {Coolant} · Park brake {ParkBrake}");
        sb.AppendLine($"Health: {HealthSummary}");
        // Lists at most 8 controllers while the count shows the full total, e.g. "Controllers
        // (12)" followed by 8 names.
        sb.AppendLine($"Controllers ({ScanPage.Ecus.Count}): {string.Join(", ", ScanPage.Ecus.Take(8).Select(e => $"{e.Name}@SA{e.SourceAddress}"))}");

        if (FaultsPage.Active.Count > 0)
        {
            sb.AppendLine($"Active faults ({FaultsPage.Active.Count}):");
            // Capped at 15 faults and 16 parameters below to keep the context compact; the header
            // still shows the full active count.
            foreach (var f in FaultsPage.Active.Take(15))
            {
                sb.AppendLine($"  [{f.SeverityLabel}] {f.Code} — {f.ComponentName}: {f.FailureMode} ({f.EcuLabel}{f.OccurrenceLabel})");
            }
        }
        if (FaultsPage.Permanent.Count > 0)
        {
            sb.AppendLine($"Permanent faults: {FaultsPage.Permanent.Count} (persist until repaired; not cleared by a reset)");
        }
        if (LivePage.Parameters.Count > 0)
        {
            sb.AppendLine("Live parameters:");
            foreach (var p in LivePage.Parameters.Take(16))
            {
                sb.AppendLine($"  {p.Name} = {p.Value}");
            }
        }
        if (!string.IsNullOrWhiteSpace(AftertreatmentPage.RegenStatus))
        {
            sb.AppendLine($"Aftertreatment/regen: {AftertreatmentPage.RegenStatus}");
        }

        return sb.ToString();
    }

    private static Renbelia.Desktop.Services.Reporting.ReportFault ToReportFault(FaultRowViewModel f) =>
        new(f.EcuLabel, f.Code, f.ComponentName, f.FailureMode, f.OccurrenceLabel, f.OemCodes,
            f.Severity.ToString(), f.SuggestedAction);

    /// <summary>Builds a guarded, gated view model for <paramref name="routine"/>. Execution only ever
    /// runs with the page's safety checklist confirmed — see <see cref="ScanSession.RunService"/>.</summary>
    private ServiceRoutineViewModel BuildRoutineViewModel(Renbelia.Services.ServiceRoutine routine)
    {
        return new ServiceRoutineViewModel(
            routine,
            (r, confirm) => _session is null
                ? new Renbelia.Services.ServiceResult { Outcome = Renbelia.Services.ServiceOutcome.Aborted, Message = "Not connected." }
                : _session.RunService(r, (_, _, _) => confirm));
    }

    // Known spec tables + OEM modules, loaded once at startup.
    private readonly Renbelia.Knowledge.FaultResolver _resolver;
    private readonly LiveDataLog _dataLog;

    public MainViewModel()
    {
        _dataLog = new LiveDataLog();
        Navigation =
        [
            new("Vehicle Scan", "Discover controllers and read fault codes", NavigationTarget.VehicleScan),
            new("Vehicle Info", "VIN, controllers, software and calibration", NavigationTarget.VehicleInfo),
            new("Fault Codes", "Active and stored diagnostic trouble codes", NavigationTarget.FaultCodes),
            new("Live Data", "Real-time parameters", NavigationTarget.LiveData),
            new("Aftertreatment", "DPF, SCR and DEF emissions system", NavigationTarget.Aftertreatment),
            new("Service", "Regeneration, actuator tests, calibrations", NavigationTarget.Service),
            new("Calibration", "ECU calibration maps (read / edit / checksum)", NavigationTarget.Calibration),
            new("Reports", "Session reports and saved traces", NavigationTarget.Reports),
            new("Account", "Licence, device binding and offline window", NavigationTarget.Account)
        ];

        Sources = [];

        // Instantiate all pages up front so connection updates can reach any of them
        // regardless of which one is currently on screen.
        ScanPage = new VehicleScanPageViewModel();
        InfoPage = new VehicleInfoPageViewModel();
        FaultsPage = new FaultCodesPageViewModel();
        LivePage = new LiveDataPageViewModel();
        AftertreatmentPage = new AftertreatmentPageViewModel();
        ServicePage = new ServicePageViewModel();
        CalibrationPage = new CalibrationPageViewModel();
        ReportsPage = new ReportsPageViewModel();
        AccountPage = new AccountPageViewModel();
        Agent = new AgentSidebarViewModel();

        // The licence is loaded again on every request through this callback, so a token renewed
        // after startup is picked up without rebuilding the clients.
        _sync = new JobSync(() => LicenseState.Load("renbelia").Token);
        _artifacts = new ArtifactClient(() => LicenseState.Load("renbelia").Token);
        // Sync logging can come from background threads, so it is posted to the UI thread before
        // reaching DiagnosticLog.
        _sync.Log += line => Dispatcher.UIThread.Post(() => DiagnosticLog.Info(line));
        _artifacts.Log += line => Dispatcher.UIThread.Post(() => DiagnosticLog.Info(line));
        // AutoReset restarts the two-minute interval whether or not the previous drain has
        // finished, so a slow upload pass can overlap the next tick. The timer ticks on a pool
        // thread; the pass is posted to the UI thread, where it sets the bound SyncStatus.
        _syncTimer.Elapsed += (_, _) => Dispatcher.UIThread.Post(() => _ = DrainSyncAsync());
        _syncTimer.AutoReset = true;
        _syncTimer.Start();
        // Not awaited, so the constructor returns before the upload pass ends; SyncStatus is set
        // later from whatever thread the drain resumes on.
        _ = DrainSyncAsync();             // anything left over from an earlier session

        // Load both spec tables and hand the combined registry to the resolver.
        var dictionary = SpnKnowledgeLoader.Load(out var dictionaryNotes);
        var registry = OemModuleLoader.LoadAll(out var moduleNotes);
        _resolver = new Renbelia.Knowledge.FaultResolver(dictionary, registry);

        ReportsPage.OemNotes = string.Join("\n",
            dictionaryNotes.Concat(moduleNotes.Count > 0 ? moduleNotes : new[] { "No OEM modules loaded." }));

        SelectedNavigation = Navigation[0];
        CurrentPage = ScanPage;
        ServicePage.SetRoutines(
        [
            BuildRoutineViewModel(new Renbelia.Services.ClearFaultCodesRoutine()),
            BuildRoutineViewModel(new Renbelia.Services.ForcedRegenerationRoutine())
        ]);
        ReportsPage.Generator = CaptureReport;
        LivePage.ToggleLogger = ToggleDataLog;
        Agent.VehicleContextProvider = BuildVehicleContext;
        RefreshSources();

        // --agent opens the agent sidebar; --demo connects to the demo vehicle and,
        // with --page, switches to the named page.
        var cli = Environment.GetCommandLineArgs();
        if (cli.Any(a => a.Equals("--agent", StringComparison.OrdinalIgnoreCase)))
        {
            // Screenshot pass only: open the agent sidebar so its layout can be captured. Never
            // sends a message or contacts the network.
            Agent.IsOpen = true;
        }
        if (cli.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase)))
        {
            // If there is no demo source this is null and Connect returns without doing anything.
            SelectedSource = Sources.FirstOrDefault(s => s.Kind == VehicleSourceKind.Demo);
            Connect();
            var pageArg = Array.FindIndex(cli, a => a.Equals("--page", StringComparison.OrdinalIgnoreCase));
            if (pageArg >= 0 && pageArg + 1 < cli.Length)
            {
                var wanted = cli[pageArg + 1].ToLowerInvariant();
                NavigationItem? item = wanted switch
                {
                    "info" => Navigation[1],
                    "faults" => Navigation[2],
                    "live" => Navigation[3],
                    "aftertreatment" or "dpf" => Navigation[4],
                    "service" => Navigation[5],
                    "cal" or "calibration" => Navigation[6],
                    "reports" => Navigation[7],
                    "account" => Navigation[8],
                    _ => Navigation[0]
                };
                if (item is not null)
                {
                    SelectedNavigation = item;
                }
            }
        }
    }

    partial void OnSelectedNavigationChanged(NavigationItem? value)
    {
        CurrentPage = value?.Target switch
        {
            NavigationTarget.VehicleInfo => InfoPage,
            NavigationTarget.FaultCodes => FaultsPage,
            NavigationTarget.LiveData => LivePage,
            NavigationTarget.Aftertreatment => AftertreatmentPage,
            NavigationTarget.Service => ServicePage,
            NavigationTarget.Calibration => CalibrationPage,
            NavigationTarget.Reports => ReportsPage,
            NavigationTarget.Account => AccountPage,
            _ => ScanPage,
        };
        // The rail moves the active tab, so the tab strip names the page that fills the workspace.
        if (ActiveWorkspace is not null && value is not null)
        {
            ActiveWorkspace.Page = value;
        }
    }

    // --- Window keys, workspace tabs and placement (MainWindow.KeysAndPlacement.cs) ----

    /// <summary>The open workspace tabs; the active one's page fills the workspace.</summary>
    public ObservableCollection<WorkspaceTab> Workspaces { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CloseCurrentTabCommand))]
    public partial WorkspaceTab? ActiveWorkspace { get; set; }

    [ObservableProperty] public partial bool IsJumpOpen { get; set; }

    /// <summary>The signed-in account, handed with the vehicle to a page's Enter command.</summary>
    public AccountSession? User => SharedAccount.Current(DateTimeOffset.UtcNow);

    /// <summary>Where the window placement is kept between runs.</summary>
    public string WindowStatePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbelia", "window.json");

    partial void OnActiveWorkspaceChanged(WorkspaceTab? value)
    {
        if (value is not null)
        {
            SelectedNavigation = value.Page;
        }
    }

    [RelayCommand]
    private void Navigate(NavigationTarget target) => SelectedNavigation = Navigation.First(n => n.Target == target);

    [RelayCommand]
    private void NewTab(NavigationTarget target)
    {
        // The page on screen becomes the first tab, so closing the new one goes back to it.
        if (Workspaces.Count == 0 && SelectedNavigation is not null)
        {
            Workspaces.Add(new WorkspaceTab(SelectedNavigation));
        }
        var tab = new WorkspaceTab(Navigation.First(n => n.Target == target));
        Workspaces.Add(tab);
        ActiveWorkspace = tab;
    }

    [RelayCommand(CanExecute = nameof(HasActiveTab))]
    private void CloseCurrentTab()
    {
        var index = Workspaces.IndexOf(ActiveWorkspace!);
        Workspaces.RemoveAt(index);
        ActiveWorkspace = Workspaces.Count == 0 ? null : Workspaces[Math.Min(index, Workspaces.Count - 1)];
    }

    private bool HasActiveTab() => ActiveWorkspace is not null;

    [RelayCommand]
    private void ActivateNextTab() => StepTab(1);

    [RelayCommand]
    private void ActivatePreviousTab() => StepTab(-1);

    private void StepTab(int step)
    {
        if (Workspaces.Count == 0)
        {
            return;
        }
        // Stepping wraps round: past the last tab comes the first.
        var index = Workspaces.IndexOf(ActiveWorkspace!) + step;
        ActiveWorkspace = Workspaces[(index + Workspaces.Count) % Workspaces.Count];
    }

    [RelayCommand]
    private void ToggleJump() => IsJumpOpen = !IsJumpOpen;

    /// <summary>A page chosen in the jump view: shown as the rail shows it, and the view closes.</summary>
    [RelayCommand]
    private void Jump(NavigationItem item)
    {
        SelectedNavigation = item;
        IsJumpOpen = false;
    }

    /// <summary>Escape closes the jump view, else the agent sidebar; false when neither was open.</summary>
    public bool HandleEscape()
    {
        if (IsJumpOpen)
        {
            IsJumpOpen = false;
            return true;
        }
        if (!Agent.IsOpen)
        {
            return false;
        }
        Agent.IsOpen = false;
        return true;
    }

    /// <summary>The placement saved when the window last closed, or null if none was saved.</summary>
    public WindowPlacement? RestoreWindowState() =>
        File.Exists(WindowStatePath) ? System.Text.Json.JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(WindowStatePath)) : null;

    public void SaveWindowState(WindowPlacement placement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(WindowStatePath)!);
        File.WriteAllText(WindowStatePath, System.Text.Json.JsonSerializer.Serialize(placement));
    }

    [RelayCommand]
    private void RefreshSources()
    {
        // The list is cleared before discovery, so if discovery throws the list can still hold the
        // sources added before the failure.
        Sources.Clear();
        try
        {
            foreach (var source in VehicleSourceCatalog.Discover())
            {
                Sources.Add(source);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Adapter discovery failed", ex);
            StatusText = "Adapter discovery failed — see the log. The demo vehicle is still available.";
        }

        // Prefer a real, usable adapter over the demo: if a device is plugged in, scanning a real
        // vehicle is the likely intent. Fall back to the demo only when nothing physical is usable.
        SelectedSource ??= Sources.FirstOrDefault(s => (s.Kind is VehicleSourceKind.Adapter or VehicleSourceKind.J2534) && s.IsUsable)
                          ?? Sources.FirstOrDefault(s => s.Kind == VehicleSourceKind.Demo)
                          ?? Sources.FirstOrDefault(s => s.IsUsable)
                          ?? Sources.FirstOrDefault();

        RefreshReadiness();
    }

    /// <summary>What this PC can drive right now — shown on Reports and explained on New scan,
    /// so "nothing found" means something concrete rather than a silent dead end.</summary>
    public ObservableCollection<ReadinessLine> Readiness { get; } = new();

    private void RefreshReadiness()
    {
        Readiness.Clear();

        // Only usable passthru and J2534 sources count as adapters. Broker sources are counted
        // apart, so the line can say why none are directly usable.
        var usable = Sources.Count(s => (s.Kind is VehicleSourceKind.Adapter or VehicleSourceKind.J2534) && s.IsUsable);
        var brokerOnly = Sources.Count(s => s.Kind == VehicleSourceKind.Broker);
        var adapters = Sources
            .Where(s => s.Kind is VehicleSourceKind.Adapter or VehicleSourceKind.J2534)
            .Where(s => s.IsUsable).Select(s => s.Name).Take(3);
        var reason = usable == 0
            ? brokerOnly > 0
                ? $"None directly usable — {brokerOnly} need the 32-bit broker"
                : "None found — the demo vehicle is still available"
            : string.Join(", ", adapters);
        Readiness.Add(new ReadinessLine(usable == 1 ? "1 adapter" : $"{usable} adapters",
            reason, Present: usable > 0));

        foreach (var product in Renbelia.Astra.ProductDetection.Survey("Renbelia"))
        {
            Readiness.Add(new ReadinessLine(product.Name, product.Detail, product.Present));
        }

        // ReadinessAdvice is a computed property, so it has to be raised by hand whenever Sources
        // changes.
        OnPropertyChanged(nameof(ReadinessAdvice));
    }

    /// <summary>Empty-state advice shown above the picker when there is nothing real to scan.</summary>
    public string ReadinessAdvice => Sources.Any(s => s.IsUsable)
        ? "Choose a source above and press Connect."
        : "Plug in an adapter and press Refresh, or connect to the demo vehicle to look around.";

    [RelayCommand]
    private void Connect()
    {
        // Connecting again while connected does nothing; the caller has to disconnect first.
        if (SelectedSource is null || IsConnected)
        {
            return;
        }

        // Drop anything left over from a previous connection so a preserved list
        // can't masquerade as a fresh scan.
        ScanPage.Clear();
        InfoPage.Clear();
        FaultsPage.Clear();
        LivePage.Clear();
        AftertreatmentPage.Clear();
        ResetHealthAndBadges();

        _session = new ScanSession(SelectedSource, _resolver);
        _session.StatusChanged += OnStatusChanged;
        _session.EcusUpdated += OnEcusUpdated;
        _session.ConditionsUpdated += OnConditionsUpdated;
        _session.LiveParametersUpdated += OnLiveParametersUpdated;
        _session.VinUpdated += OnVinUpdated;
        _session.AftertreatmentUpdated += OnAftertreatmentUpdated;
        _session.LinkFaulted += OnLinkFaulted;

        try
        {
            DiagnosticLog.Session($"Connect → {SelectedSource.Name} ({SelectedSource.Kind})");
            _session.Start();
            // The job reference is assigned only after Start succeeds, so a failed connect never
            // leaves a job for the next disconnect to capture.
            _jobRef = Guid.NewGuid().ToString("N");
            _jobStartedAt = DateTimeOffset.Now;
            IsConnected = true;
            ServicePage.IsConnected = true;
            ReportsPage.IsConnected = true;
            ConnectionDetail = SelectedSource.Detail;
            // Goes back to Vehicle Scan on every successful connect, which overrides any earlier
            // page; the --page switch runs after Connect for this reason.
            SelectedNavigation = Navigation[0];
        }
        catch (Exception ex)
        {
            // Hardware failures are common: a missing driver, a half-plugged dongle, a channel
            // the firmware refuses. Say what happened and how to fix it, remember the detail for the
            // log, and leave the app connectable — never a crash.
            DetachSession();
            _session?.Dispose();
            _session = null;
            DiagnosticLog.Error($"Connect failed ({SelectedSource?.Name})", ex);
            StatusText = "Connect failed: " + ex.Message;
        }
    }

    /// <summary>An established connection was lost mid-scan (unplugged, cable fault, adapter
    /// driver reset). Don't leave the UI claiming a live session — unwind back to a clean
    /// "not connected" state so the next Connect is a fresh attempt.</summary>
    private void OnLinkFaulted(string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Checked on the UI thread because a user Disconnect can land between the post and its
            // run; a second Disconnect there would overwrite the status text.
            if (!IsConnected)
            {
                return;
            }

            DiagnosticLog.Warn($"Link faulted: {reason}");
            Disconnect();
            // Set after Disconnect, because Disconnect itself writes "Disconnected" and that text
            // would otherwise hide the reason.
            StatusText = $"Connection lost: {reason}";
        });
    }

    [RelayCommand]
    private void Disconnect()
    {
        // Capture must run before the pages are reset, because it reads ScanPage, FaultsPage,
        // LivePage and HealthSummary as they stand at disconnect.
        CaptureJobForSync();
        // Handlers are unhooked before Dispose, so no late session event can post stale data after
        // the UI has been reset below.
        DetachSession();
        _session?.Dispose();
        _session = null;
        IsConnected = false;
        ServicePage.IsConnected = false;
        ReportsPage.IsConnected = false;
        StatusText = "Disconnected";
        ConnectionDetail = "";
        EngineSpeed = VehicleSpeed = Coolant = ParkBrake = "--";
        ScanPage.Clear();
        InfoPage.Clear();
        FaultsPage.Clear();
        ResetHealthAndBadges();
    }

    /// <summary>Turns the scan that just ended into a sync job and kicks the queue.
    /// Capture happens at disconnect, not at the end of scanning — a session that connects and
    /// scans repeatedly lands one complete record, not one per iteration.</summary>
    private void CaptureJobForSync()
    {
        if (_jobRef is null)
        {
            return;
        }

        var job = _jobRef;
        // Cleared before the empty-scan check, so a connection that saw no controllers still
        // consumes its reference and a later disconnect records nothing.
        _jobRef = null;

        // Nothing was scanned: a connection with no ECU data is not a job worth recording,
        // and skipping it keeps the on-device queue free of empty records.
        if (ScanPage.Ecus.Count == 0)
        {
            return;
        }

        try
        {
            var faults = FaultsPage.Active.Select(f => ToSyncFault(f, "active"))
                .Concat(FaultsPage.Stored.Select(f => ToSyncFault(f, "stored"))).ToList();

            var scan = new SyncScan(
                CreatedAt: DateTimeOffset.Now,
                Data: ScanPage.Ecus.Select(e => new
                {
                    source_address = e.SourceAddress,
                    name = e.Name,
                    identity = e.Identity,
                    lamps = e.LampSummary,
                    messages = e.MessageCount,
                }).ToList(),
                Parameters: LivePage.Parameters.Select(p => new
                {
                    name = p.Name,
                    value = p.Value,
                    system = p.System,
                }).ToList(),
                Health: HealthSummary,
                Faults: faults);

            _sync.Enqueue(new SyncJob(
                job,
                Type: InfoPage.Vin is { Length: > 0 } vin and not "Not reported" ? $"Scan · {vin}" : "Scan",
                ToolVersion: SelectedSource?.Name,
                StartedAt: _jobStartedAt,
                CompletedAt: DateTimeOffset.Now,
                Outcome: null,
                Vehicle: InfoPage.Vin is { Length: > 0 } and not "Not reported" ? new SyncVehicle(InfoPage.Vin, null, null, null) : null,
                Scans: new[] { scan }));
            SyncStatus = $"{_sync.PendingCount} job(s) waiting to upload";
            _ = DrainSyncAsync();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Could not queue the job for upload", ex);
        }
    }

    private static SyncFault ToSyncFault(FaultRowViewModel f, string category) => new(
        Spn: f.Spn,
        Fmi: f.Fmi,
        Occurrences: f.OccurrenceCount,
        Category: category,
        Severity: f.Severity.ToString().ToLowerInvariant(),
        SourceAddress: f.SourceAddress,
        EcuName: f.EcuName,
        Component: f.ComponentName,
        FailureMode: f.FailureMode,
        OemCodes: f.OemCodes);

    /// <summary>Pushes queued jobs up while a connection exists; deferred jobs are
    /// counted, not lost. Both queues drain — jobs first, then the binary artefacts
    /// (reports), which live outside them.</summary>
    private async Task DrainSyncAsync()
    {
        try
        {
            // Callers fire this without awaiting it, from the constructor, the timer, report
            // capture and job capture, so two passes can overlap; any exception is caught below
            // and only logged.
            var (uploaded, deferred, _) = await _sync.DrainAsync();

            // Artefacts only when the job queue has nothing left: one outcome is reported at a
            // time and a connection that is already failing should not get a second probe.
            int artifactsUploaded, artifactsPending;
            // A deferred job means the link is failing, so artefacts are skipped this pass and
            // their pending count is shown unchanged; e.g. 2 deferred jobs plus 1 pending report
            // shows "3 item(s) waiting for a connection".
            if (deferred > 0)
            {
                artifactsUploaded = 0;
                artifactsPending = _artifacts.PendingCount;
            }
            else
            {
                (artifactsUploaded, artifactsPending, _) = await _artifacts.DrainAsync();
            }

            // The jobs still queued, not only the deferred ones: a pass without a licence token tries
            // none and reports none deferred, yet they wait all the same.
            var waiting = _sync.PendingCount + artifactsPending;
            SyncStatus = waiting > 0
                ? $"{waiting} item(s) waiting for a connection"
                : (uploaded + artifactsUploaded) > 0 ? "All work uploaded" : "";
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("Upload pass failed", ex);
        }
    }

    private void DetachSession()
    {
        if (_session is null)
        {
            return;
        }

        _session.StatusChanged -= OnStatusChanged;
        _session.EcusUpdated -= OnEcusUpdated;
        _session.ConditionsUpdated -= OnConditionsUpdated;
        _session.LiveParametersUpdated -= OnLiveParametersUpdated;
        _session.VinUpdated -= OnVinUpdated;
        _session.AftertreatmentUpdated -= OnAftertreatmentUpdated;
        _session.LinkFaulted -= OnLinkFaulted;
    }

    /// <summary>Called on app exit — make sure any in-flight scan shuts down cleanly
    /// rather than leaving a background thread blocked on I/O, and stop the sync loop.</summary>
    public void Shutdown()
    {
        _syncTimer.Stop();
        // A running recording is written out rather than lost with the process.
        if (_dataLog.IsLogging)
        {
            _dataLog.Stop();
        }
        if (IsConnected || _session is not null)
        {
            Disconnect();
        }
    }

    private void OnStatusChanged(string status)
    {
        // ScanSession raises this on a background thread; hop to the UI thread
        // before touching bound properties (Avalonia throws otherwise).
        Dispatcher.UIThread.Post(() => StatusText = status);
    }

    // Called by ScanSession on a background thread as controllers respond.
    // Push the partial state to every page that renders ECU data. Global
    // conditions (engine/coolant) come through the separate OnConditionsUpdated
    // handler.
    private void OnEcusUpdated(IReadOnlyList<EcuSnapshot> snapshots)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Checked on the UI thread, like OnLinkFaulted: a sweep posted just before Disconnect
            // would otherwise refill the pages Disconnect has cleared.
            if (!IsConnected)
            {
                return;
            }

            ScanPage.Apply(snapshots);
            InfoPage.Apply(snapshots);
            FaultsPage.Apply(snapshots);
            UpdateHealthAndBadges();
        });
    }

    // Fault and stop-lamp counts drive both the header health summary and the
    // Fault Codes sidebar badge, so they're recomputed together rather than
    // re-scanned by the view.
    private void UpdateHealthAndBadges()
    {
        var active = FaultsPage.Active.Count;
        var permanent = FaultsPage.Permanent.Count;
        var stopLamp = FaultsPage.Active.Any(f => f.Severity == FaultSeverity.Critical);

        // A permanent fault alone still gives a Warning summary. Critical needs an active fault
        // with Critical severity, e.g. "2 active faults · 1 permanent · stop lamp on".
        if (active == 0 && permanent == 0)
        {
            HealthSummary = "No active faults";
            HealthSeverity = FaultSeverity.Info;
        }
        else
        {
            HealthSeverity = stopLamp ? FaultSeverity.Critical : FaultSeverity.Warning;
            var parts = new List<string>(2);
            if (active > 0)
            {
                parts.Add($"{active} active fault{(active == 1 ? "" : "s")}");
            }
            if (permanent > 0)
            {
                parts.Add($"{permanent} permanent");
            }
            HealthSummary = string.Join(" · ", parts);
            if (stopLamp)
            {
                HealthSummary += " · stop lamp on";
            }
        }

        var nav = Navigation.FirstOrDefault(n => n.Target == NavigationTarget.FaultCodes);
        if (nav is not null)
        {
            // The badge counts active faults only; permanent faults show in the header but never
            // on the badge.
            nav.Badge = active > 0 ? active.ToString() : null;
            nav.BadgeSeverity = stopLamp ? FaultSeverity.Critical : FaultSeverity.Warning;
        }
    }

    private void ResetHealthAndBadges()
    {
        HealthSummary = "Scanning…";
        HealthSeverity = FaultSeverity.Info;

        // Badge severity is left unchanged here; it is only cleared in the sense that the badge
        // text is removed.
        foreach (var navItem in Navigation)
        {
            navItem.Badge = null;
        }
    }

    private void OnLiveParametersUpdated(IReadOnlyList<LiveParameterSnapshot> parameters)
    {
        Dispatcher.UIThread.Post(() =>
        {
            LivePage.Apply(parameters);
            AftertreatmentPage.Apply(parameters);
            // Samples are recorded on the UI thread in the same post as the page update, so the
            // log and the pages always see the same parameter set.
            if (_dataLog.IsLogging)
            {
                _dataLog.Record(parameters);
            }
        });
    }

    private (bool Recording, string Status) ToggleDataLog()
    {
        if (_dataLog.IsLogging)
        {
            var file = _dataLog.Stop();
            // SampleCount is read after Stop, so it has to survive Stop for this message to be
            // right.
            return (false, file is null ? "Nothing recorded." : $"Saved {_dataLog.SampleCount} samples to {file}");
        }
        if (!IsConnected)
        {
            return (false, "Connect to a vehicle before recording.");
        }
        _dataLog.Start();
        return (true, "Recording…");
    }

    private void OnVinUpdated(string vin)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (IsConnected)
            {
                InfoPage.SetVin(vin);
            }
        });
    }

    private void OnAftertreatmentUpdated(string status)
    {
        Dispatcher.UIThread.Post(() => AftertreatmentPage.SetRegenStatus(status));
    }

    private void OnConditionsUpdated(Renbelia.Services.VehicleConditions conditions)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A missing reading shows "--", matching the reset value used at disconnect.
            EngineSpeed = conditions.EngineSpeedRpm is { } rpm ? $"{rpm:F0} rpm" : "--";
            VehicleSpeed = conditions.VehicleSpeedKph is { } kph ? $"{kph:F0} km/h" : "--";
            Coolant = conditions.CoolantTempC is { } temp ? $"{temp:F0} °C" : "--";
            ParkBrake = conditions.ParkBrakeApplied is { } brake ? (brake ? "Applied" : "Released") : "--";
            ServicePage.Refresh(conditions);
        });
    }
}
