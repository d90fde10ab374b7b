/*
 * Turns per-controller snapshots into four flat fault lists (active, permanent, pending, stored),
 * plus the count headers and visibility flags the page binds to. Apply empties every list, refills
 * each from each snapshot's matching fault collection, and only then recomputes headers and flags
 * from the final counts. Each fault becomes a FaultRowViewModel that pairs it with the reporting
 * controller's address and name. Clear leaves the page in the same state as a freshly created one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

using Renbelia.Desktop.Services;

namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// Read-only display row for one fault; every property is computed from the three stored fields
/// each time it is read.
/// </summary>
public sealed class FaultRowViewModel
{
    private readonly byte sourceAddress;
    private readonly string ecuName;
    private readonly FaultSnapshot fault;

    public FaultRowViewModel(byte address, string ecuName, FaultSnapshot fault)
    {
        sourceAddress = address;
        this.ecuName = ecuName;
        this.fault = fault;
    }

    /// <summary>
    /// The address prints in decimal, e.g. address 0 named "Engine" gives "SA 0 · Engine".
    /// </summary>
    public string EcuLabel => $"SA {sourceAddress} · {ecuName}";

    /// <summary>
    /// For example, SPN 100 with FMI 1 reads "SPN 100 FMI 1".
    /// </summary>
    public string Code => $"SPN {fault.Spn} FMI {fault.Fmi}";

    /// <summary>Source address of the reporting controller.</summary>
    public byte SourceAddress => sourceAddress;

    /// <summary>The reporting controller's name.</summary>
    public string EcuName => ecuName;

    /// <summary>Suspect parameter number and failure mode identifier.</summary>
    public int Spn => (int)fault.Spn;

    public byte Fmi => fault.Fmi;

    public int OccurrenceCount => fault.OccurrenceCount;

    /// <summary>The occurrence count as a chip — empty when the controller reported none.</summary>
    public string OccurrenceLabel => fault.OccurrenceCount <= 0 ? "" : $"×{fault.OccurrenceCount}";

    /// <summary>The component the code points at.</summary>
    public string ComponentName => fault.ComponentName;

    /// <summary>The failure mode description.</summary>
    public string FailureMode => fault.Description;

    public string SuggestedAction => fault.SuggestedAction;

    /// <summary>OEM code translations — empty when there are none.</summary>
    public string OemCodes => fault.OemCodes;

    /// <summary>
    /// Null and empty both count as no OEM codes, so the view can hide that section whenever
    /// OemCodes shows nothing.
    /// </summary>
    public bool HasOemCodes => !string.IsNullOrEmpty(fault.OemCodes);

    /// <summary>
    /// Whether the controller transmitted a freeze frame for this fault.
    /// </summary>
    public bool HasFreezeFrame => !string.IsNullOrEmpty(fault.FreezeFrame);

    /// <summary>
    /// The length is halved as two text characters per byte, so a 16-character frame shows "(8
    /// bytes)". Integer division drops an odd last character (17 gives 8), and null gives 0.
    /// </summary>
    public string FreezeFrameLabel => $"Freeze frame captured ({(fault.FreezeFrame?.Length ?? 0) / 2} bytes)";

    public FaultSeverity Severity => fault.Severity;

    /// <summary>
    /// Every severity other than Critical or Warning falls through to "INFO".
    /// </summary>
    public string SeverityLabel => fault.Severity switch
    {
        FaultSeverity.Critical => "STOP",
        FaultSeverity.Warning => "WARN",
        _ => "INFO",
    };
}

public sealed partial class FaultCodesPageViewModel : PageViewModel
{
    /// <summary>
    /// Headers take the form "NAME · count". The initial values match what Clear writes, so a new
    /// page and a cleared page look the same.
    /// </summary>
    [ObservableProperty]
    public partial string ActiveHeader { get; set; } = "ACTIVE · 0";

    [ObservableProperty]
    public partial string PermanentHeader { get; set; } = "PERMANENT · 0";

    [ObservableProperty]
    public partial string PendingHeader { get; set; } = "PENDING · 0";

    [ObservableProperty]
    public partial string StoredHeader { get; set; } = "STORED · 0";

    [ObservableProperty]
    public partial bool HasNoFaults { get; set; } = true;

    /// <summary>
    /// Only the permanent and pending sections have visibility flags; active and stored have none.
    /// </summary>
    [ObservableProperty]
    public partial bool HasPermanent { get; set; }

    [ObservableProperty]
    public partial bool HasPending { get; set; }

    /// <summary>
    /// The lists are get-only and are emptied and refilled in place, so views stay bound to the
    /// same instances.
    /// </summary>
    public ObservableCollection<FaultRowViewModel> Active { get; } = [];

    public ObservableCollection<FaultRowViewModel> Permanent { get; } = [];

    public ObservableCollection<FaultRowViewModel> Pending { get; } = [];

    public ObservableCollection<FaultRowViewModel> Stored { get; } = [];

    public override NavigationTarget Target => NavigationTarget.FaultCodes;

    /// <summary>
    /// Replaces rather than merges, because each call starts with empty lists. Rows are grouped by
    /// controller in the order of the snapshots passed in.
    /// </summary>
    public void Apply(IReadOnlyList<EcuSnapshot> snapshots)
    {
        Active.Clear();
        Permanent.Clear();
        Pending.Clear();
        Stored.Clear();

        foreach (var snapshot in snapshots)
        {
            // Within each controller, only active faults are sorted, with higher FaultSeverity
            // values first. The other lists keep the snapshot's order. The sort is not global: one
            // controller's low-severity faults still come before the next controller's rows.
            foreach (var fault in snapshot.Faults.OrderByDescending(f => f.Severity))
            {
                Active.Add(new FaultRowViewModel(snapshot.SourceAddress, snapshot.Name, fault));
            }

            foreach (var fault in snapshot.PermanentFaults)
            {
                Permanent.Add(new FaultRowViewModel(snapshot.SourceAddress, snapshot.Name, fault));
            }

            foreach (var fault in snapshot.PendingFaults)
            {
                Pending.Add(new FaultRowViewModel(snapshot.SourceAddress, snapshot.Name, fault));
            }

            foreach (var fault in snapshot.StoredFaults)
            {
                Stored.Add(new FaultRowViewModel(snapshot.SourceAddress, snapshot.Name, fault));
            }
        }

        // Set only after all four lists are filled; three active rows give "ACTIVE · 3".
        ActiveHeader = $"ACTIVE · {Active.Count}";
        PermanentHeader = $"PERMANENT · {Permanent.Count}";
        PendingHeader = $"PENDING · {Pending.Count}";
        StoredHeader = $"STORED · {Stored.Count}";
        HasPermanent = Permanent.Count > 0;
        HasPending = Pending.Count > 0;
        // True only when all four lists are empty.
        HasNoFaults = Active.Count == 0 && Permanent.Count == 0 && Pending.Count == 0 && Stored.Count == 0;
    }

    public void Clear()
    {
        Active.Clear();
        Permanent.Clear();
        Pending.Clear();
        Stored.Clear();
        ActiveHeader = "ACTIVE · 0";
        PermanentHeader = "PERMANENT · 0";
        PendingHeader = "PENDING · 0";
        StoredHeader = "STORED · 0";
        HasPermanent = false;
        HasPending = false;
        HasNoFaults = true;
    }
}
