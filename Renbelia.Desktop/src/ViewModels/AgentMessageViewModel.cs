using Avalonia.Layout;
using Avalonia.Media;

namespace Renbelia.Desktop.ViewModels;

/// <summary>One line in the support agent conversation.</summary>
public sealed class AgentMessageViewModel
{
    public AgentMessageViewModel(string role, string content)
    {
        Content = content;
        // Only the exact lowercase "user" counts as the user; any other role, including null,
        // shows as the agent.
        IsUser = role == "user";
    }

    public string Content { get; }

    /// <summary>Conversation replays serialize the role as <c>"user"</c> or <c>"assistant"</c>.</summary>
    public bool IsUser { get; }

    public bool IsAgent => !IsUser;

    public string Speaker => IsUser ? "YOU" : "ACHILLES";

    public HorizontalAlignment Align => IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>The user's messages sit on a subtle fill; agent replies read as flat prose.</summary>
    public IBrush Bubble => new SolidColorBrush(
        IsUser ? Color.Parse("#18FFFFFF") : Color.Parse("#0BFFFFFF"));
}
