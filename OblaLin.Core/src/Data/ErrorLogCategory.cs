namespace OblaLin.Core.Data;

/// <summary>Kategori på en post fra fejlloggen.</summary>
public enum ErrorLogCategory
{
    /// <summary>
    /// Other is 0, the default when no category matches.
    /// </summary>
    Other,

    /// <summary>Errors 823/824/825 — database corruption.</summary>
    Corruption,

    /// <summary>Error 833 — I/O requests taking longer than 15 seconds.</summary>
    SlowIo,

    /// <summary>Login failure (18456).</summary>
    LoginFailed,

    /// <summary>Scheduler stack dumps.</summary>
    StackDump,

    /// <summary>Availability group errors and availability group failures.</summary>
    AvailabilityGroup,

    /// <summary>Any other entry at severity 17 or above.</summary>
    Severe,
}
