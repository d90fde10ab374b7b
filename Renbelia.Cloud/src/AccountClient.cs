using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Renbelia.Cloud;

/// <summary>
/// One product signing a person in and holding their session. Every product in the family runs
/// this — Renbelia today, Researcher and Pareto after it — so all of them store the token where the
/// others can read it, ask the same question, and get the same answer.
/// </summary>
public sealed class AccountClient
{
    private readonly HttpClient http;
    private readonly string product;

    /// <summary>The only owned cookie Renmevia issues. All other response cookies are ignored.</summary>
    private const string SessionCookie = "hd_session";

    public AccountClient(string product, string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        this.product = product;
        // The handler is mainly useful for swapping in test transports; with no handler, the
        // default one is used.
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.BaseAddress = new Uri(baseUrl ?? "https://renmevia.example");
        http.Timeout = TimeSpan.FromSeconds(20);
        // Each product identifies itself by its own name, which is also recorded with every
        // session it stores.
        http.DefaultRequestHeaders.Add("user-agent", "Renmevia-" + product);
    }

    /// <summary>The person on this computer, or null. Local and instant.</summary>
    public AccountSession? Current => SharedAccount.Current(DateTimeOffset.UtcNow);

    /// <summary>
    /// Signs in against the same Renmevia account the browser uses and stores the session where
    /// every product on this machine looks for it.
    /// </summary>
    public async Task<SignInResult> SignInAsync(string email, string password,
        CancellationToken ct = default)
    {
        // The password is not trimmed, since whitespace may be part of it; only the email is
        // trimmed when it is sent.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return new SignInResult(false, "Enter your email and password.", null);

        HttpResponseMessage response;
        try
        {
            var body = new StringContent(
                JsonSerializer.Serialize(new { email = email.Trim(), password }),
                System.Text.Encoding.UTF8, "application/json");
            response = await http.PostAsync("/api/auth/login", body, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SignInResult(false,
                "Could not reach Renmevia. Check the connection and try again.", null);
        }

        // The body is read before the status is checked, so a failed sign-in can still show the
        // server's own error message.
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            return new SignInResult(false, ReadError(payload, response.StatusCode), null);

        var token = ReadSessionCookie(response);
        if (token is null)
            return new SignInResult(false, "Signed in, but no session was issued. Try again.", null);

        // Parsing runs only after a cookie is found, so a login with no session cookie never
        // leaves a partial session stored.
        var session = ReadSession(payload, DateTimeOffset.UtcNow);
        SharedAccount.SignIn(session, token, product);
        return new SignInResult(true, "Signed in as " + session.Who + ".", session);
    }

    /// <summary>
    /// Re-confirms the stored session with Renmevia. A definitely dead session ends the sign-in
    /// exactly once, leaving every product identically signed out; an unreachable server keeps the
    /// offline window working.
    /// </summary>
    public async Task<SignInResult> RefreshAsync(CancellationToken ct = default)
    {
        var stored = SharedAccount.Load();
        var token = SharedAccount.Unprotect(stored?.ProtectedToken);
        // A stored session whose token can no longer be unprotected counts as signed out, without
        // any request.
        if (stored is null || token is null)
            return new SignInResult(false, "Not signed in.", null);

        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
            request.Headers.Add("cookie", SessionCookie + "=" + token);
            response = await http.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: the stored session keeps working inside its own offline window.
            return new SignInResult(true, "Working offline.", stored);
        }

        // Only 401 counts as a dead session; any other failure status is treated like being
        // offline and keeps the stored session.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Dead is dead — on any of these computers.
            SharedAccount.SignOut();
            return new SignInResult(false, "This session has ended. Sign in again.", null);
        }
        if (!response.IsSuccessStatusCode)
            return new SignInResult(true, "Working offline.", stored);

        var payload = await response.Content.ReadAsStringAsync(ct);
        // The /me response carries no cookie, so the stored protected token is carried over, and
        // the whole session is re-stamped from now on.
        var session = ReadSession(payload, DateTimeOffset.UtcNow) with
        {
            ProtectedToken = stored.ProtectedToken,
        };
        SharedAccount.SignIn(session, token, product);
        return new SignInResult(true, "Signed in.", session);
    }

    /// <summary>
    /// Clears this person's sign-in on this computer, then tells Renmevia to end the session.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The token is read before the local sign-out, since after it nothing is stored to read it
        // from.
        var token = SharedAccount.Unprotect(SharedAccount.Load()?.ProtectedToken);
        // Local sign-out comes first so that a slow or failed request never leaves this computer
        // signed in.
        SharedAccount.SignOut();
        if (token is null)
            return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/logout");
            request.Headers.Add("cookie", SessionCookie + "=" + token);
            // The response is not checked; a rejected sign-out is treated the same as an
            // unreachable server.
            await http.SendAsync(request, ct);
        }
        catch
        {
            // The local sign-out already happened; the session ends at its own deadline.
        }
    }

    /// <summary>
    /// Pulls only Renmevia's own session cookie out of a login response — never another
    /// product's, never an analytics cookie it does not own.
    /// </summary>
    private static string? ReadSessionCookie(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("set-cookie", out var cookies))
            return null;

        foreach (var cookie in cookies)
        {
            // Matches the name anywhere in the header, ordinal and case-sensitive, so a cookie
            // only ending in "hd_session=" would also match; the first non-empty value wins.
            var start = cookie.IndexOf(SessionCookie + "=", StringComparison.Ordinal);
            if (start < 0)
                continue;
            // Skips the name and the "=" so the value starts right after them; for
            // "hd_session=abc; Path=/" it starts at "abc", and the value stops at the first ";" or
            // at the end of the header.
            var from = start + SessionCookie.Length + 1;
            var to = cookie.IndexOf(';', from);
            var value = (to < 0 ? cookie[from..] : cookie[from..to]).Trim();
            // An empty value, as a cookie being cleared would carry, is skipped rather than stored
            // as a session.
            if (value.Length > 0)
                return value;
        }
        return null;
    }

    /// <summary>Builds the local session from Renmevia's /api/auth/me shape.</summary>
    private static AccountSession ReadSession(string payload, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var user = root.GetProperty("user");

        string? orgId = null, orgName = null, orgKind = null;
        // activeOrg can be missing, null, an object or a bare id string; any other kind leaves all
        // three organisation fields null.
        if (root.TryGetProperty("activeOrg", out var active) && active.ValueKind != JsonValueKind.Null)
        {
            if (active.ValueKind == JsonValueKind.Object)
            {
                orgId = active.TryGetProperty("id", out var id) ? id.GetString() : null;
                orgName = active.TryGetProperty("name", out var name) ? name.GetString() : null;
                orgKind = active.TryGetProperty("kind", out var kind) ? kind.GetString() : null;
            }
            else if (active.ValueKind == JsonValueKind.String)
            {
                // /me returns the active organisation as a bare id; the name and kind come from
                // the organisations list in the same response, never from a second request.
                orgId = active.GetString();
                (orgName, orgKind) = FindOrg(root, orgId);
            }
        }

        return new AccountSession
        {
            UserId = user.GetProperty("id").GetString() ?? "",
            Email = user.GetProperty("email").GetString() ?? "",
            DisplayName = user.TryGetProperty("displayName", out var display) ? display.GetString() : null,
            IsStaff = user.TryGetProperty("isStaff", out var staff)
                && staff.ValueKind == JsonValueKind.True,
            ActiveOrgId = orgId,
            ActiveOrgName = orgName,
            ActiveOrgKind = orgKind,
            SignedInAt = now,
            ValidatedAt = now,
            OfflineUntil = now.AddDays(14),
        };
    }

    private static (string? Name, string? Kind) FindOrg(JsonElement root, string? orgId)
    {
        // An orgs property that is present but not an array makes EnumerateArray throw.
        if (orgId is null || !root.TryGetProperty("orgs", out var orgs))
            return (null, null);
        foreach (var org in orgs.EnumerateArray())
        {
            // Matches on an exact string comparison; when no entry matches, name and kind both
            // stay null.
            if (org.TryGetProperty("id", out var id) && id.GetString() == orgId)
                return (org.TryGetProperty("name", out var name) ? name.GetString() : null,
                        org.TryGetProperty("kind", out var kind) ? kind.GetString() : null);
        }
        return (null, null);
    }

    /// <summary>The human message Renmevia returned, otherwise a fixed line for the status.</summary>
    private static string ReadError(string payload, HttpStatusCode status)
    {
        try
        {
            // JsonDocument.Parse throws on an empty or non-JSON body, and the catch below turns
            // that into the status line.
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                var message = error.GetString();
                if (!string.IsNullOrWhiteSpace(message))
                    return message;
            }
        }
        catch
        {
            // A non-JSON error body falls through to the status-based line below.
        }
        // A 401 at sign-in means wrong credentials, unlike in a refresh, where it means the
        // session has ended.
        return status == HttpStatusCode.Unauthorized
            ? "Email or password is incorrect."
            : "Renmevia refused the sign-in (" + (int)status + ").";
    }
}

/// <summary>A result is a message and a flag, never a thrown exception.</summary>
public sealed record SignInResult(bool Ok, string Message, AccountSession? Session);

/// <summary>One evidence artifact to reserve against Renmevia's ledger.</summary>
public sealed record ArtifactReservation(
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
    [property: System.Text.Json.Serialization.JsonPropertyName("filename")] string Filename,
    [property: System.Text.Json.Serialization.JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("jobId")] string? JobId,
    [property: System.Text.Json.Serialization.JsonPropertyName("vehicleId")] string? VehicleId,
    [property: System.Text.Json.Serialization.JsonPropertyName("clientRef")] string ClientRef);

/// <summary>A reservation's standing and, when it was explicitly requested, its upload grant.</summary>
public sealed record ArtifactGrant(
    [property: System.Text.Json.Serialization.JsonPropertyName("artifactId")] string ArtifactId,
    [property: System.Text.Json.Serialization.JsonPropertyName("storageKey")] string? StorageKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("uploadUrl")] string? UploadUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt);

/// <summary>What the product reports once an artifact's transfer has ended either way.</summary>
public sealed record ArtifactCompletion(
    [property: System.Text.Json.Serialization.JsonPropertyName("sizeBytes")] long? SizeBytes,
    [property: System.Text.Json.Serialization.JsonPropertyName("failed")] bool? Failed);
