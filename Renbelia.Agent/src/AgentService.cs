/*
 * Sends a technician's chat to one of several language-model back ends and returns the reply as
 * display text. AskAsync joins a fixed operator prompt with the vehicle context, then picks a path
 * by provider. The local tier answers offline from the context. The Anthropic path posts to its
 * Messages API, and every other provider uses an OpenAI-style chat/completions request. Missing
 * keys, error responses and thrown exceptions become warning strings instead of errors, except
 * cancellation. One shared HttpClient serves every request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbelia.Agent;

/// <summary>
/// Local is answered offline, Anthropic has its own request shape, and the other three share the
/// OpenAI-compatible path.
/// </summary>
public enum AgentProviderKind { Local, Anthropic, OpenAI, XAI, Qwen }

public sealed class AgentService
{
    /// <summary>
    /// Static, so all instances reuse one client; when the three-minute timeout expires, HttpClient
    /// throws a TaskCanceledException, which AskAsync rethrows as a cancellation rather than
    /// turning it into text.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Source of per-provider API keys through KeyFor; a null key makes a request return setup
    /// instructions instead of calling out.
    /// </summary>
    readonly AgentConfig _config;

    public AgentService(AgentConfig config) { _config = config; }

    /// <summary>
    /// Sent with every remote request; AskAsync appends the VEHICLE CONTEXT block that this prompt
    /// tells the model to rely on.
    /// </summary>
    const string SystemPrompt = """
        You are Achilles, the AI diagnostic operator inside Renbelia, a heavy-duty diesel diagnostic
        platform for Class 3-8 and off-highway equipment. You assist a technician working on a real
        machine.

        Your expertise is all-makes heavy-duty diesel: Cummins, Detroit, Caterpillar, PACCAR,
        Volvo/Mack, International/Navistar, Isuzu, plus transmissions (Allison, Eaton) and brake/
        chassis systems (Bendix, WABCO, Haldex) - over SAE J1939, J1587 and UDS. Speak in SPN/FMI,
        DTCs, PGNs, freeze frames, DPF soot/delta-P, SCR/DEF, regen, and calibration terms. Be
        precise and concise; a technician wants the likely cause and the next test, not an essay.

        Ground every answer in the VEHICLE CONTEXT block below when it is present - reference the
        actual faults, live values and identity on the bus. If the context is empty, say the tool is
        not connected and answer generally.

        HARD RULE: You never help defeat emissions controls. Do not provide DPF/EGR/SCR "delete"
        tunes, DEF/NOx-inducement removal, or emissions-monitor/DTC masking - these are illegal
        defeat devices. If asked, refuse briefly and offer the compliant alternative (diagnose and
        repair the aftertreatment, verify DEF quality, run a service regen).
        """;

    public async Task<string> AskAsync(AgentModel model, string vehicleContext,
                                       IReadOnlyList<ChatMessage> history,
                                       CancellationToken ct = default)
    {
        // Whitespace-only context counts as disconnected, so the model gets an explicit "(not
        // connected)" marker rather than an empty block.
        var system = string.IsNullOrWhiteSpace(vehicleContext)
            ? SystemPrompt + "\n\nVEHICLE CONTEXT: (not connected)"
            : SystemPrompt + "\n\nVEHICLE CONTEXT:\n" + vehicleContext;

        // Every failure except cancellation comes back as a "⚠️" string, so callers can always
        // show the result as a chat reply.
        try
        {
            switch (model.Provider)
            {
                case AgentProviderKind.Local:
                    // The local tier gets the raw context, not the assembled system prompt.
                    return LocalAnswer(vehicleContext, history);

                case AgentProviderKind.Anthropic:
                    return await Anthropic(model, system, history, ct);

                // Unknown enum values throw NotSupportedException inside OpenAiCompatible, and the
                // catch below turns it into a failure message.
                default:
                    return await OpenAiCompatible(model, system, history, ct);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return "⚠️ " + model.DisplayName + " request failed: " + ex.Message; }
    }

    // ── Anthropic Messages API ────────────────────────────────────────────────
    async Task<string> Anthropic(AgentModel model, string system,
                                 IReadOnlyList<ChatMessage> history, CancellationToken ct)
    {
        var key = _config.KeyFor(AgentProviderKind.Anthropic);
        if (key is null) return NeedKey("Anthropic (Claude / Fable)");

        // Anthropic takes the system prompt as a top-level field, so the history is mapped role by
        // role with no system message added.
        var body = new
        {
            model = model.ModelId,
            max_tokens = 2048,
            system,
            messages = history.Select(m => new { role = m.Role, content = m.Content }).ToArray(),
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        req.Content = JsonBody(body);

        using var resp = await Http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // An error body is still read first, so ApiError can pull the provider's own message out
        // of it.
        if (!resp.IsSuccessStatusCode) return ApiError(resp, json);

        using var doc = JsonDocument.Parse(json);
        var sb = new StringBuilder();
        // The reply is an array of typed blocks; only "text" blocks are joined, in order, and "(no
        // reply)" covers the case where there are none.
        foreach (var block in doc.RootElement.GetProperty("content").EnumerateArray())
        {
            if (block.TryGetProperty("type", out var t) && t.GetString() == "text")
                sb.Append(block.GetProperty("text").GetString());
        }
        return sb.Length > 0 ? sb.ToString() : "(no reply)";
    }

    // ── OpenAI / Grok / Qwen — all OpenAI-compatible chat/completions ─────────
    async Task<string> OpenAiCompatible(AgentModel model, string system,
                                        IReadOnlyList<ChatMessage> history, CancellationToken ct)
    {
        // Chooses endpoint, key slot and display name in one step; the key slot is always the
        // provider itself.
        var (endpoint, kind, providerName) = model.Provider switch
        {
            AgentProviderKind.OpenAI => ("https://api.openai.com/v1/chat/completions", AgentProviderKind.OpenAI, "OpenAI (GPT)"),
            AgentProviderKind.XAI => ("https://api.x.ai/v1/chat/completions", AgentProviderKind.XAI, "xAI (Grok)"),
            AgentProviderKind.Qwen => ("https://dashscope-intl.aliyuncs.com/compatible-mode/v1/chat/completions", AgentProviderKind.Qwen, "Qwen"),
            _ => throw new NotSupportedException(model.Provider.ToString()),
        };

        var key = _config.KeyFor(kind);
        if (key is null) return NeedKey(providerName);

        // OpenAI-style APIs expect the system prompt as the first message, ahead of the copied
        // history.
        var messages = new List<object> { new { role = "system", content = system } };
        foreach (var m in history) messages.Add(new { role = m.Role, content = m.Content });

        var body = new { model = model.ModelId, max_tokens = 2048, messages };

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        req.Content = JsonBody(body);

        using var resp = await Http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) return ApiError(resp, json);

        using var doc = JsonDocument.Parse(json);
        // Only the first choice is read; a missing property throws KeyNotFoundException, which
        // AskAsync reports as a failed request.
        return doc.RootElement.GetProperty("choices")[0]
                  .GetProperty("message").GetProperty("content").GetString() ?? "(no reply)";
    }

    // ── Local / on-device tier ────────────────────────────────────────────────
    // No network, no key, nothing leaves the machine. This tier answers
    // deterministically from the captured bus data so the operator tier is
    // never empty.
    static string LocalAnswer(string vehicleContext, IReadOnlyList<ChatMessage> history)
    {
        // Uses the latest user turn, or an empty string if there is none, so the keyword check
        // below cannot match.
        var question = history.LastOrDefault(m => m.IsUser)?.Content ?? "";

        var sb = new StringBuilder();
        sb.AppendLine("**Local mode** — a rule-based read of the live bus data (add an API key for full reasoning).");
        sb.AppendLine();

        if (string.IsNullOrWhiteSpace(vehicleContext))
        {
            sb.AppendLine("Not connected to a vehicle. Connect a source and run a scan, then ask again.");
        }
        else
        {
            sb.AppendLine("Here is what's on the bus right now:");
            sb.AppendLine();
            sb.AppendLine(vehicleContext.Trim());
        }

        // Case-insensitive substring match: "turn the EGR off" triggers the note through the
        // second test, and any text containing "delete" triggers it alone.
        if (question.Contains("delete", StringComparison.OrdinalIgnoreCase)
            || (question.Contains("egr", StringComparison.OrdinalIgnoreCase) && question.Contains("off", StringComparison.OrdinalIgnoreCase)))
        {
            sb.AppendLine();
            sb.AppendLine("Note: Renbelia does not do emissions deletes or defeat devices — diagnose and repair the aftertreatment instead.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Default serializer options keep the C# property names as written, which is why the anonymous
    /// types spell fields like max_tokens.
    /// </summary>
    static StringContent JsonBody(object body)
        => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    static string NeedKey(string provider)
        => $"No API key set for **{provider}**. Open the key field at the top of this panel and paste your " +
           "key to use this model — or switch to *Local · on-device*.";

    /// <summary>
    /// Prefers error.message, then the whole error object as JSON, then the raw body; a 401 with
    /// {"error":{"message":"bad key"}} gives "⚠️ API error 401: bad key".
    /// </summary>
    static string ApiError(HttpResponseMessage resp, string json)
    {
        var msg = json;
        try
        {
            // Non-JSON bodies, such as HTML error pages, fail to parse here and are shown as they
            // are.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var err))
                msg = err.TryGetProperty("message", out var m) ? m.GetString() ?? json : err.ToString();
        }
        catch { /* keep raw body */ }
        return $"⚠️ API error {(int)resp.StatusCode}: {msg}";
    }
}
