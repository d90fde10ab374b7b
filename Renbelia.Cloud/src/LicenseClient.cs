using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Renbelia.Cloud;

/// <summary>
/// Outcome of an activation or validation attempt.
/// </summary>
/// <param name="Ok">True when the machine may use the product now.</param>
/// <param name="Message">Plain-language description, suitable for showing the user.</param>
/// <param name="Status">The resulting state, for callers that need to branch on it.</param>
public sealed record LicenseResult(bool Ok, string Message, EntitlementStatus Status);

/// <summary>
/// Talks to the licensing API and keeps the result on disk.
///
/// Every entry point returns a result rather than throwing, and a failure to
/// reach the network resolves to Ok=true while the offline grace window is open.
/// </summary>
public sealed class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _product;
    private readonly string _baseUrl;

    public LicenseState State { get; private set; }

    public LicenseClient(string product, string? baseUrl = null)
    {
        _product = product;
        _baseUrl = (baseUrl
                   ?? Environment.GetEnvironmentVariable("HYPERDIAG_API")
                   ?? "https://service.example").TrimEnd('/');
        // The saved state is loaded here so that Status works offline before any server call has
        // been made.
        State = LicenseState.Load(product);
    }

    public EntitlementStatus Status => State.Evaluate(DateTimeOffset.UtcNow);

    public string StatusText => State.Describe(DateTimeOffset.UtcNow);

    /// <summary>
    /// Exchange a licence key for a device token. Needs the network.
    /// </summary>
    public async Task<LicenseResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseResult(false, "Enter your licence key.", Status);

        // The licence key is trimmed before sending, and the product name is lowercased for the
        // server. The stored path uses _product exactly as given.
        var body = new
        {
            licenseKey = licenseKey.Trim(),
            deviceFingerprint = DeviceFingerprint.Current,
            product = _product.ToLowerInvariant(),
            machine = Environment.MachineName,
            appVersion = typeof(LicenseClient).Assembly.GetName().Version?.ToString(),
        };

        try
        {
            using var resp = await Http.PostAsync(_baseUrl + "/api/activate",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), ct);

            var text = await resp.Content.ReadAsStringAsync(ct);
            // A response body that is not JSON throws here, and the catch below reports that as
            // the server being unreachable, even when the status was an error code.
            using var doc = JsonDocument.Parse(text);

            if (!resp.IsSuccessStatusCode)
            {
                var msg = doc.RootElement.TryGetProperty("error", out var e)
                    ? e.GetString() ?? "Activation was refused."
                    : "Activation was refused.";
                return new LicenseResult(false, msg, Status);
            }

            // If the response has no "token" property, this throws and is reported as the server
            // being unreachable. In that case no state has changed yet.
            State.Token = doc.RootElement.GetProperty("token").GetString();
            State.Product = _product;
            State.Tier = Read(doc.RootElement, "tier");
            State.ServerRefused = false;
            // The token is saved before validation, so a failed follow-up check still leaves the
            // machine activated, with OfflineUntil left unset until a check succeeds.
            State.Save(_product);

            // Prove the token works and pick up the grace window and hours bucket.
            await ValidateAsync(ct);
            return new LicenseResult(true, "Activated on this machine.", Status);
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, "Could not reach the licence server: " + ex.Message, Status);
        }
    }

    /// <summary>
    /// Re-check the token with the server and refresh the grace window.
    /// Safe to call on a timer and at startup; failures are quiet.
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(CancellationToken ct = default)
    {
        if (!State.IsActivated)
            return new LicenseResult(false, "This machine has not been activated.", EntitlementStatus.NotActivated);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/validate");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", State.Token);

            using var resp = await Http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);

            // The server answering 401/403 is the one definitive signal it can
            // send: the licence is no longer valid on this machine.
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
            {
                // This flag persists across restarts, so Evaluate keeps returning Revoked until a
                // later validation succeeds.
                State.ServerRefused = true;
                State.Save(_product);
                return new LicenseResult(false, "This licence is no longer valid on this machine.", EntitlementStatus.Revoked);
            }

            // Any other failure is the server being unreachable, not the server
            // saying no, so the state already held is left as it is.
            if (!resp.IsSuccessStatusCode)
            {
                return new LicenseResult(false, "The licence server could not be reached.", Status);
            }

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            State.ServerRefused = false;
            // A response with no tier keeps the stored tier rather than clearing it.
            State.Tier = Read(root, "tier") ?? State.Tier;
            // LastValidatedAt is set from the local clock. Evaluate later uses it to detect a
            // clock that has been moved backwards.
            State.LastValidatedAt = DateTimeOffset.UtcNow;

            if (root.TryGetProperty("offlineUntil", out var until) &&
                DateTimeOffset.TryParse(until.GetString(), out var parsed))
                State.OfflineUntil = parsed;

            if (root.TryGetProperty("hours", out var hours) && hours.ValueKind == JsonValueKind.Object)
            {
                // Any hours field that is missing is stored as null, which makes HoursRemaining
                // null as well.
                State.HoursIncluded = hours.TryGetProperty("included", out var inc) ? inc.GetDouble() : null;
                State.HoursUsed = hours.TryGetProperty("used", out var used) ? used.GetDouble() : null;
            }

            State.Save(_product);
            return new LicenseResult(true, State.Describe(DateTimeOffset.UtcNow), Status);
        }
        catch (Exception)
        {
            // Offline is not an error - keep enough running for the grace window.
            return new LicenseResult(
                Status is EntitlementStatus.Active or EntitlementStatus.OfflineGrace,
                State.Describe(DateTimeOffset.UtcNow),
                Status);
        }
    }

    /// <summary>Remove the device token and all locally held state.</summary>
    public void Deactivate()
    {
        // The cleared state is written over the saved file, so the token does not come back on the
        // next Load.
        State = new LicenseState();
        State.Save(_product);
    }

    private static string? Read(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
