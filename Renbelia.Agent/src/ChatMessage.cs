/*
 * A chat turn pairs a role string with its text; the factories fix the role to "user" or
 * "assistant".
 */
namespace Renbelia.Agent;

/// <summary>One chat turn.</summary>
public sealed record ChatMessage(string Role, string Content)
{
    public static ChatMessage User(string content) => new("user", content);
    public static ChatMessage Assistant(string content) => new("assistant", content);

    public bool IsUser => Role == "user";
}
