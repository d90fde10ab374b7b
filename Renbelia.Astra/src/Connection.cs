namespace Renbelia.Astra;

/// <summary>Why a connect attempt was refused.</summary>
public enum ConnectRefusal
{
    /// <summary>Nothing refused.</summary>
    None,
    /// <summary>Too many bad codes; the lockout runs its course.</summary>
    LockedOut,
    /// <summary>The peer's concurrency limit is reached.</summary>
    ConcurrencyLimit,
    /// <summary>A third-party client asked while a link is held.</summary>
    ThirdPartySingleLink,
    /// <summary>This consumer already has a live connection.</summary>
    AlreadyConnected,
    /// <summary>Nothing answered at the address.</summary>
    Unreachable,
}

/// <summary>A consumer's kind: a sibling Renbelia product, or a third-party client.</summary>
public enum ConsumerKind
{
    /// <summary>A third-party consumer.</summary>
    ThirdParty,
    /// <summary>A sibling Renbelia product.</summary>
    Renbelia,
}

/// <summary>Link quality band - a class, never a bare count.</summary>
public enum LinkQuality
{
    /// <summary>Not enough data.</summary>
    Unknown,
    /// <summary>Good link.</summary>
    Good,
    /// <summary>Fair link.</summary>
    Fair,
    /// <summary>Poor link.</summary>
    Poor,
}
