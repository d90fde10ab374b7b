namespace Renbelia.Desktop.ViewModels;

/// <summary>
/// One checklist row: a title, a short <see cref="Detail"/> note shown beside it, and whether
/// the item is <see cref="Present"/>.
/// </summary>
public sealed record ReadinessLine(string Title, string Detail, bool Present);
