using System.Security.Cryptography;
using System.Text;

namespace Renbelia.Cloud;

/// <summary>
/// One sign-in that every product on this machine uses, stored as a single JSON
/// file in <c>%LOCALAPPDATA%\Hyperdiag</c> and written atomically. The refresh token
/// is kept only in DPAPI-protected form.
/// </summary>
public sealed record AccountSession
{
    /// <summary>
    /// An empty UserId makes IsUsable false whatever the dates say.
    /// </summary>
    public string UserId { get; init; } = "";
    public string Email { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? ActiveOrgId { get; init; }
    public string? ActiveOrgName { get; init; }
    public string? ActiveOrgKind { get; init; }
    public bool IsStaff { get; init; }

    /// <summary>The refresh token, protected. See <see cref="SharedAccount"/> for why it
    /// is never on disk in the clear.</summary>
    public string? ProtectedToken { get; init; }

    public DateTimeOffset SignedInAt { get; init; }

    /// <summary>When this machine last had it confirmed by the cloud.</summary>
    public DateTimeOffset ValidatedAt { get; init; }

    /// <summary>
    /// The last moment the session is trusted without the network. Left at its default, IsUsable is
    /// always false.
    /// </summary>
    public DateTimeOffset OfflineUntil { get; init; }

    /// <summary>
    /// SignIn overwrites this with the calling product's name.
    /// </summary>
    public string SignedInFrom { get; init; } = "";

    // The name to show. Falls back to the address so the front page can read "signed
    // in as" rather than an empty string someone would file as a bug.
    [System.Text.Json.Serialization.JsonIgnore]
    public string Who => string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName!;

    /// <summary>
    /// Trust it here and now, with no network at all.
    /// </summary>
    public bool IsUsable(DateTimeOffset now)
        => !string.IsNullOrEmpty(UserId)
            // A clock that has jumped backwards must not resurrect an old sign-in.
            && now >= ValidatedAt - TimeSpan.FromMinutes(10)
            && now <= OfflineUntil;
}

public static class SharedAccount
{
    /// <summary>
    /// Every product resolves the same folder, which is what lets them share one sign-in and watch
    /// one file.
    /// </summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renmevia");

    public static string FilePath { get; } = Path.Combine(Directory, "account.json");

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// DPAPI-protect the refresh token — bound to this Windows user — so a copied
    /// <c>%LOCALAPPDATA%</c> is not a login.
    /// </summary>
    private static string? Protect(string? token)
    {
        // An empty token is stored as null, and Unprotect turns null back into null.
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            // If protection fails the token is stored as null, and the session is still written
            // without it.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>
    /// Unprotect a <see cref="AccountSession.ProtectedToken"/>, or <c>null</c> if it can't be.
    ///
    /// Public and paired with <see cref="Protect"/> — nothing else could have protected it,
    /// which is what makes the round trip sound.
    /// </summary>
    public static string? Unprotect(string? protectedToken)
    {
        if (string.IsNullOrEmpty(protectedToken)) return null;
        try
        {
            // CurrentUser scope: bytes protected by another Windows user do not unprotect here,
            // and that comes back null, like bad Base64.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public static AccountSession? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A corrupt or unreadable file reads the same as no file: signed out.
            return System.Text.Json.JsonSerializer.Deserialize<AccountSession>(File.ReadAllText(FilePath));
        }
        catch { return null; }
    }

    /// <summary>What every product should load at start: the session if it is still
    /// believable right now, else nothing.</summary>
    public static AccountSession? Current(DateTimeOffset now)
    {
        var session = Load();
        return session is not null && session.IsUsable(now) ? session : null;
    }

    /// <summary>
    /// The session is written with the ValidatedAt and OfflineUntil the caller supplied; SignIn
    /// does not set them.
    /// </summary>
    public static void SignIn(AccountSession session, string refreshToken, string product)
    {
        // One write for the user record, the token, and the bookkeeping — so no
        // reader ever sees one without the others.
        Write(session with { ProtectedToken = Protect(refreshToken), SignedInFrom = product });
    }

    /// <summary>
    /// Remove the session, if there is one. A file that cannot be deleted is thrown to the caller:
    /// the other products would still read it as signed in.
    /// </summary>
    public static void SignOut()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>
    /// The cloud was consulted and confirmed the session is real. This is the only
    /// thing that moves the offline clock — a product that merely read the file
    /// must not, or closing and reopening it would extend it.
    /// </summary>
    public static void Revalidated(DateTimeOffset now, DateTimeOffset offlineUntil)
    {
        var session = Load();
        // With no stored session there is nothing to revalidate, and no file is created.
        if (session is null) return;
        Write(session with { ValidatedAt = now, OfflineUntil = offlineUntil });
    }

    public static void SwitchOrg(string? orgId, string? orgName, string? orgKind = null)
    {
        var session = Load();
        if (session is null) return;
        Write(session with { ActiveOrgId = orgId, ActiveOrgName = orgName, ActiveOrgKind = orgKind });
    }

    /// <summary>
    /// Write to a temp path and move it into place. Moving a file over an existing
    /// one is atomic on NTFS, so another product reading at the same moment sees
    /// either the old session or the new — never a half-written one. A failed write is thrown to
    /// the caller, which would otherwise take the session as stored.
    /// </summary>
    private static void Write(AccountSession session)
    {
        // The temp name is fixed, so two writers at the same moment share one temp file.
        System.IO.Directory.CreateDirectory(Directory);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(session, Json));
        File.Move(temp, FilePath, overwrite: true);
    }

    /// <summary>
    /// Watch for the session changing — including being deleted on sign-out.
    ///
    /// Returns a disposable. Callbacks arrive on a thread-pool thread, so a
    /// desktop caller marshals onto its UI thread before touching anything.
    /// </summary>
    public static IDisposable Watch(Action<AccountSession?> onChanged)
    {
        // FileSystemWatcher wants the folder to exist to watch it.
        System.IO.Directory.CreateDirectory(SharedAccount.Directory);
        return new Watcher(onChanged);
    }

    /// <summary>
    /// Watches the session folder for the file and its temp copy, because a replace
    /// arrives as several events.
    ///
    /// And only once the write has *finished*: a rapid burst of events is coalesced
    /// into one settled read, so a transient mid-way state is not read as a sign-out.
    /// </summary>
    private sealed class Watcher : IDisposable
    {
        /// <summary>
        /// Each event restarts the timer, so the read happens 150 ms after the last event of a
        /// burst.
        /// </summary>
        private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(150);
        private readonly FileSystemWatcher watcher;
        private readonly Action<AccountSession?> onChanged;
        private Timer? debounce;
        private bool disposed;
        private readonly Lock gate = new();

        public Watcher(Action<AccountSession?> onChanged)
        {
            this.onChanged = onChanged;
            // "account.json*" matches both the session file and account.json.tmp, so the
            // temp-and-move steps of Write are seen.
            watcher = new FileSystemWatcher(SharedAccount.Directory, "account.json*")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            watcher.Changed += OnAny;
            watcher.Created += OnAny;
            watcher.Deleted += OnAny;
            watcher.Renamed += OnAny;
        }

        private void OnAny(object sender, FileSystemEventArgs e) => Schedule();

        private void Schedule()
        {
            using (gate.EnterScope())
            {
                if (disposed) return;
                // Replaces any pending read, so a burst ends in a single callback.
                debounce?.Dispose();
                // One shot: an infinite period means it fires once and never repeats.
                debounce = new Timer(_ => Fire(), null, Settle, Timeout.InfiniteTimeSpan);
            }
        }

        private void Fire()
        {
            AccountSession? snapshot;
            // Current rather than Load, so an expired session is reported as null, just like a
            // sign-out.
            try { snapshot = SharedAccount.Current(DateTimeOffset.UtcNow); }
            catch { snapshot = null; }
            // The callback runs on a timer thread, where an unhandled exception would end the
            // process.
            try { onChanged(snapshot); } catch { }
        }

        public void Dispose()
        {
            using (gate.EnterScope())
            {
                if (disposed) return;
                // Set under the gate, so a Schedule that arrives afterwards starts no new timer.
                disposed = true;
                debounce?.Dispose();
            }
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
