namespace Renbelia.Cloud;

public enum EntitlementStatus
{
    NotActivated,
    Active,
    OfflineGrace, // demonstrably was active; the cloud is just unreachable
    GraceExpired,
    Revoked
}

public enum ProductAvailability
{
    NotInstalled,
    UpToDate,
    UpdateAvailable,
    Unknown // couldn't reach the feed
}

public enum SyncOutcome
{
    Uploaded,
    Deferred,
    Rejected
}
