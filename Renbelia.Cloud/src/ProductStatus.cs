namespace Renbelia.Cloud;

/// <summary>
/// Installed state of a product, as far as it can be known on this machine.
/// </summary>
/// <param name="Product">Product identifier.</param>
/// <param name="Availability">Whether it is present on this machine.</param>
/// <param name="InstalledVersion">Installed version, when known.</param>
/// <param name="AvailableVersion">Latest version offered, when known.</param>
/// <param name="ExecutablePath">Launchable executable, when installed.</param>
public sealed record ProductStatus(
    string Product,
    ProductAvailability Availability,
    string? InstalledVersion,
    string? AvailableVersion,
    string? ExecutablePath);
