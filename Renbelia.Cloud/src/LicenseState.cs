using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbelia.Cloud;

/// <summary>
/// Entitlement as determined on this device. The server is the authority; this is
/// what the app is willing to act on without asking it.
/// </summary>
public enum EntitlementStatus
{
    NotActivated,
    Active,
    OfflineGrace, // demonstrably was active; the cloud is just unreachable
    GraceExpired,
    Revoked,
}

/// <summary>
/// What is stored between runs and what validation rounds refresh.
///
/// Stored under %LOCALAPPDATA%\&lt;product&gt;. It holds no licence key -
/// only the device token returned by activation.
/// </summary>
public sealed class LicenseState
{
    public string? Token { get; set; }
    public string? Product { get; set; }
    public string? Tier { get; set; }

    public DateTimeOffset? OfflineUntil { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }

    /// <summary>The server has said no. Clears once a validation comes back Ok.</summary>
    public bool ServerRefused { get; set; }

    public double? HoursIncluded { get; set; }
    public double? HoursUsed { get; set; }

    [JsonIgnore]
    public bool IsActivated => !string.IsNullOrWhiteSpace(Token);

    [JsonIgnore]
    public double? HoursRemaining =>
        HoursIncluded is { } inc && HoursUsed is { } used ? Math.Max(0, inc - used) : null;

    /// <summary>
    /// Work out what the app should do, given how long it has been since the
    /// server last answered.
    /// </summary>
    public EntitlementStatus Evaluate(DateTimeOffset now)
    {
        if (!IsActivated) return EntitlementStatus.NotActivated;
        // A server refusal takes priority over any remaining grace time.
        if (ServerRefused) return EntitlementStatus.Revoked;

        // No expiry on the grace window means we have never completed an
        // activation round-trip, and there is nothing to run on yet.
        if (OfflineUntil is null) return EntitlementStatus.GraceExpired;

        // A device clock that has walked backwards is treated as having passed
        // the expiry rather than being trusted - grace must not be extendable
        // by changing a date on the machine.
        if (LastValidatedAt is { } last && now < last - ClockSkewTolerance)
            return EntitlementStatus.GraceExpired;

        // OfflineUntil itself is inclusive, so a check made at exactly that moment is still inside
        // grace.
        if (now <= OfflineUntil)
        {
            // Inside grace. Distinguish "recently confirmed" from merely "not
            // yet expired" so the UI can be honest about running offline.
            if (LastValidatedAt is { } confirmed && now - confirmed < TimeSpan.FromHours(24))
                return EntitlementStatus.Active;

            return EntitlementStatus.OfflineGrace;
        }

        return EntitlementStatus.GraceExpired;
    }

    /// <summary>One-line status for an About box.</summary>
    public string Describe(DateTimeOffset now) => Evaluate(now) switch
    {
        EntitlementStatus.NotActivated => "Not activated",
        EntitlementStatus.Active => "Licensed",
        EntitlementStatus.OfflineGrace => $"Licensed (offline, expires {OfflineUntil:d MMM})",
        EntitlementStatus.GraceExpired => "Licence needs to be re-checked online",
        EntitlementStatus.Revoked => "Licence is no longer valid",
        _ => "Unknown",
    };

    /// <summary>
    /// This allows small clock corrections without treating them as tampering.
    /// </summary>
    private static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(10);

    // -------------------------------------------------------------- persistence

    private static string PathFor(string product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        product, "license.json");

    /// <summary>Load previously saved state, or a fresh not-activated one.</summary>
    public static LicenseState Load(string product)
    {
        try
        {
            var path = PathFor(product);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) ?? new LicenseState();
        }
        catch
        {
            // Corrupt or unreadable state is treated as no state at all.
        }

        return new LicenseState();
    }

    public void Save(string product)
    {
        try
        {
            var path = PathFor(product);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is written directly rather than through a temp file, so a crash mid-write
            // can leave a file that Load will treat as no state.
            File.WriteAllText(path, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Failing to persist must not stop the session.
        }
    }
}
