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

/// <summary>
/// Product availability on this machine.
/// </summary>
public enum ProductAvailability
{
    /// <summary>Not present on this machine.</summary>
    NotInstalled,

    /// <summary>Present and up to date.</summary>
    Installed,

    /// <summary>Present, with a newer build offered.</summary>
    UpdateAvailable,
}
