namespace Renbelia.Desktop.ViewModels;

/// <summary>The window's placement as it was closed: client size, top-left position, and the window state's name.</summary>
public sealed record WindowPlacement(double? Width, double? Height, int? X, int? Y, string? Platform);
