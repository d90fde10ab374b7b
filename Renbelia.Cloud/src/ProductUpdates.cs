using System.Diagnostics;

namespace Renbelia.Cloud;

/// <summary>
/// One place for the whole updater. Every product needs the same three things —
/// ask whether anything is newer, stage it, and get it installed — so we
/// implement them once.
/// </summary>
/// <remarks>
/// <para><b>The cost shape, because it decides where this must run.</b> Every one
/// of these does network I/O — a feed check, a file download, an install run.
/// Anything a user is waiting on therefore belongs off the UI thread, and each of
/// these methods is <c>async Task</c>, so a caller can await it without wedging a
/// UI loop.</para>
///
/// <para><b>None of these can throw.</b> Every one catches and degrades rather than
/// propagating: a check that cannot reach the download host (the usual reason it
/// fails) is <c>Unknown</c>, a download that cannot land is <c>false</c>. A product that
/// cannot check for updates is still a product.</para>
///
/// <para><b>What's deliberately not here:</b> the progress/percent surface of
/// Velopack's <c>UpdateManager</c>. <see cref="DownloadAsync"/> stages the full
/// package and reports whether it landed; a UI that wants a bar belongs in whichever
/// app shows one, against those same types.</para>
/// </remarks>
public static class ProductUpdates
{
    // The feed. /feed/<product>/releases.win.json is what Velopack checks; the
    // installers live under /latest.
    public const string FeedRoot = "https://downloads.example/feed";
    public const string InstallerRoot = "https://downloads.example/latest";

    /// <summary>
    /// The products CheckAllAsync covers. Each name is used as typed for the install folder and
    /// installer URL, and lowercased for the feed path.
    /// </summary>
    public static readonly string[] All = { "Renbelia", "Astra", "Achilles", "Renmevia" };

    /// <summary>
    /// For "Astra" this is %LOCALAPPDATA%\Astra\current\Astra.exe; IsInstalled and
    /// InstalledVersionOf both look only here.
    /// </summary>
    public static string ExecutablePathFor(string product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        product, "current", product + ".exe");

    public static bool IsInstalled(string product) => File.Exists(ExecutablePathFor(product));

    /// <summary>The installed version, or null when nothing is installed (or the
    /// file can't be read).</summary>
    public static string? InstalledVersionOf(string product)
    {
        try
        {
            var exe = ExecutablePathFor(product);
            // FileVersion can itself be null for an exe without a version resource, and CheckAsync
            // then reports the product as NotInstalled.
            return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion : null;
        }
        catch { return null; }
    }

    // One client for the process: an HttpClient is the thing that's meant to be shared.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    static Velopack.UpdateManager ManagerFor(string product)
    {
        // Lowercased so it matches NewestPublishedAsync: "Renbelia" reads from .../feed/renbelia.
        var feed = $"{FeedRoot}/{product.ToLowerInvariant()}";
        return new Velopack.UpdateManager(new Velopack.Sources.SimpleWebSource(feed, null, 30));
    }

    /// <summary>
    /// The newest version the feed offers — its <c>releases.win.json</c>, read by
    /// hand. That file is a plain JSON list of assets, and the update asset is the
    /// one typed <c>Full</c> (the per-version delta is typed <c>Delta</c>).
    /// </summary>
    static async Task<Version?> NewestPublishedAsync(string product, CancellationToken ct)
    {
        // Same lowercased folder as ManagerFor, so the hand read and Velopack look at one feed.
        var url = $"{FeedRoot}/{product.ToLowerInvariant()}/releases.win.json";
        using var response = await Http.GetAsync(url, ct);
        // A non-success status, like a missing Assets list, comes back as null, which CheckAsync
        // reports as Unknown.
        if (!response.IsSuccessStatusCode) return null;
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var doc = await System.Text.Json.JsonDocument.ParseAsync(body, cancellationToken: ct);
        if (!doc.RootElement.TryGetProperty("Assets", out var assets)) return null;

        Version? newest = null;
        foreach (var asset in assets.EnumerateArray())
        {
            // Only Full assets with a parsable Version count; a list with none of them yields
            // null.
            if (!asset.TryGetProperty("Type", out var type) || type.GetString() != "Full") continue;
            if (!asset.TryGetProperty("Version", out var v) || !Version.TryParse(v.GetString(), out var parsed)) continue;
            // Keeps the maximum, so the order of the asset list does not matter.
            if (newest is null || parsed > newest) newest = parsed;
        }
        return newest;
    }

    /// <summary>
    /// Is there something newer, and what? <see cref="ProductStatus.AvailableVersion"/> is the version the feed
    /// offers; compare against <see cref="ProductUpdates.InstalledVersionOf"/>.
    /// </summary>
    public static async Task<ProductStatus> CheckAsync(string product, CancellationToken ct = default)
    {
        var installed = InstalledVersionOf(product);
        var path = IsInstalled(product) ? ExecutablePathFor(product) : null;
        // Also taken when the exe exists but carries no FileVersion.
        if (installed is null)
            return new ProductStatus(product, ProductAvailability.NotInstalled, null, null, null);

        // The feed's newest for this product. Unreachable reads as "couldn't say",
        // not "up to date": this runs to decide whether to offer an upgrade, and a
        // dead feed must not send anyone to a polite "you're done".
        try
        {
            var newest = await NewestPublishedAsync(product, ct);
            if (newest is null)
                return new ProductStatus(product, ProductAvailability.Unknown, installed, null, path);

            // An unparsable installed version is treated as 0.0.0, so any published version is
            // offered as an update.
            if (!Version.TryParse(installed, out var cur)) cur = new Version(0, 0, 0);
            var best = new Version(newest.Major, newest.Minor, Math.Max(0, newest.Build));
            var inst = new Version(cur.Major, cur.Minor, Math.Max(0, cur.Build));
            return best > inst
                ? new ProductStatus(product, ProductAvailability.UpdateAvailable, installed, best.ToString(), path)
                : new ProductStatus(product, ProductAvailability.UpToDate, installed, best.ToString(), path);
        }
        catch
        {
            // Network errors, the 12-second timeout, bad JSON and cancellation all land here as
            // Unknown rather than propagating.
            return new ProductStatus(product, ProductAvailability.Unknown, installed, null, path);
        }
    }

    /// <summary>Is there something newer, for every product at once.</summary>
    /// <remarks>
    /// One feed request per product, and they are independent of each other, so they
    /// go out together rather than one after another.
    /// </remarks>
    public static async Task<IReadOnlyList<ProductStatus>> CheckAllAsync(CancellationToken ct = default)
        => await Task.WhenAll(All.Select(p => CheckAsync(p, ct)));

    /// <summary>
    /// Check, download the full package, report whether it landed.
    /// </summary>
    /// <remarks>
    /// It deliberately stops at "staged": nothing is applied and nothing is restarted.
    /// <see cref="ApplyAndRestartAsync"/> is the other half. Settles instead of throws,
    /// as everything here does.
    /// </remarks>
    public static async Task<bool> DownloadAsync(string product, CancellationToken ct = default)
    {
        try
        {
            var manager = ManagerFor(product);
            // CheckForUpdates is synchronous; Task.Run keeps it off the caller's thread. The token
            // only stops it from starting, not a check already running.
            var update = await Task.Run(() => manager.CheckForUpdates(), ct);
            // Nothing newer and a failed check both come back as false, so a caller cannot tell
            // them apart.
            if (update is null) return false;
            await Task.Run(() => manager.DownloadUpdates(update), ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Download the feed's newest release and stage it so it lands <b>on the way
    /// out</b>: the call returns with the new version downloaded, and Velopack's
    /// watcher applies it once the owning process exits.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>WaitExitThenApplyUpdates</c> is Velopack's own mechanism: it spawns a watcher
    /// as a <i>separate process</i>, waits for this one to exit, then applies and
    /// restarts the product.
    /// </para>
    ///
    /// <para>
    /// <b>It returns the version staged, not <c>bool</c></b>, so a caller can tell
    /// which version is waiting. <c>null</c> means nothing was staged: nothing newer,
    /// not a Velopack install, or the check failed.
    /// </para>
    ///
    /// <para>
    /// <b>Settles instead of throwing</b>, like every other function here.
    /// </para>
    /// </remarks>
    public static async Task<string?> StageSelfUpdateAsync(string product, CancellationToken ct = default)
    {
        try
        {
            var manager = ManagerFor(product);

            // WaitExitThenApplyUpdates watches THIS process, so it is only meaningful
            // from an installed product.
            if (!manager.IsInstalled) return null;

            var update = await Task.Run(() => manager.CheckForUpdates(), ct);
            if (update is null) return null;
            await Task.Run(() => manager.DownloadUpdates(update), ct);
            // Only after the download has finished. This registers the watcher and returns; the
            // process keeps running until its owner exits.
            manager.WaitExitThenApplyUpdates(update);
            // The version handed to the watcher, which is the one applied on exit.
            return update.TargetFullRelease.Version.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stage one product's update and bring it up on the new version.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the twin of <see cref="DownloadAsync"/> and the half it left out:
    /// after downloading, it applies the update and restarts.
    /// </para>
    ///
    /// <para>
    /// It takes the <b>product name</b> and builds a fresh manager for that product's feed.
    /// </para>
    ///
    /// <para>
    /// <b>It quits the process it runs in</b> when an update is applied.
    /// </para>
    /// </remarks>
    /// <returns>
    /// Whether it applied. <c>false</c> is a normal answer — nothing newer
    /// is offered, or the check couldn't reach the host — and leaves the running
    /// process exactly as it was.
    /// </returns>
    public static async Task<bool> ApplyAndRestartAsync(string product, CancellationToken ct = default)
    {
        try
        {
            var manager = ManagerFor(product);
            var update = await Task.Run(() => manager.CheckForUpdates(), ct);
            if (update is null) return false;
            await Task.Run(() => manager.DownloadUpdates(update), ct);
            // Only after the download has finished. Per the remarks above, this ends the running
            // process when an update is applied.
            manager.ApplyUpdatesAndRestart(update);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Download the full setup and open it. Returns the path it landed at, or
    /// null when it couldn't be downloaded or opened.
    /// </summary>
    /// <remarks>
    /// For an install — or a full reinstall — on a machine, from
    /// <c>latest/&lt;P&gt;-win-Setup.exe</c>. Returns <c>null</c> on any
    /// failure. Declared <c>async</c> so the download stays off the
    /// caller's thread (a UI's, in practice).
    /// </remarks>
    public static async Task<string?> InstallAsync(string product, CancellationToken ct = default)
    {
        var url = $"{InstallerRoot}/{product}-win-Setup.exe";
        // A fixed name in the temp folder, so a later run for the same product replaces the
        // earlier setup file.
        var target = Path.Combine(Path.GetTempPath(), $"{product}-win-Setup.exe");
        try
        {
            // A separate client, because the shared one's 12-second timeout would cut off a full
            // setup download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead streams the body to disk instead of buffering the whole
            // installer in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) return null;
            // Writing to .part and then moving means the target never holds a half-downloaded
            // installer. A failed copy leaves only the .part file.
            var partial = target + ".part";
            await using (var file = File.Create(partial))
                await response.Content.CopyToAsync(file, ct);
            File.Move(partial, target, overwrite: true);

            // The shell opens it.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // Returns once the shell has launched it; it does not wait for setup to finish.
            return target;
        }
        catch
        {
            // This includes a failure to start the setup, in which case the file may already be in
            // place even though null is returned.
            return null;
        }
    }
}
