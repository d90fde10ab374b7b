/*
 * Lists the chat models on offer, each tied to a provider kind and the model identifier sent to
 * that provider; the first entry doubles as the default.
 */
using System.Collections.Generic;

namespace Renbelia.Agent;

/// <summary>One chat model: how its provider/key is resolved.</summary>
public sealed record AgentModel(string Id, string DisplayName,
    AgentProviderKind Provider, string ModelId)
{
    /// <summary>
    /// Only the Local provider works without an API key.
    /// </summary>
    public bool NeedsKey => Provider is not AgentProviderKind.Local;
    public override string ToString() => DisplayName;
}

/// <summary>Available models for the agent-chat composer.</summary>
public static class AgentCatalog
{
    public static IReadOnlyList<AgentModel> Models { get; } =
    [
        new("local",            "Local · on-device",   AgentProviderKind.Local,     ""),
        new("claude-opus-5",    "Claude · Opus 5",     AgentProviderKind.Anthropic, "claude-opus-5"),
        new("claude-fable-5",   "Claude · Fable 5",    AgentProviderKind.Anthropic, "claude-fable-5"),
        new("gpt",              "OpenAI · GPT",        AgentProviderKind.OpenAI,    "gpt-4o"),
        new("grok",             "xAI · Grok",          AgentProviderKind.XAI,       "grok-2-latest"),
        new("qwen",             "Qwen · Max",          AgentProviderKind.Qwen,      "qwen-max"),
    ];

    /// <summary>
    /// Whatever sits first becomes the default, so reordering the list changes it; AgentConfig
    /// seeds SelectedModelId from this entry's Id.
    /// </summary>
    public static AgentModel Default => Models[0];
}
