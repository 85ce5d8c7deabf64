namespace OblaLin.Core.Data;

/// <summary>Kategori på en post fra fejlloggen.</summary>
public enum ErrorLogCategory
{
    /// <summary>
    /// Other is 0, the default when no category matches.
    /// </summary>
    Other,
    Corruption,
    SlowIo,
    LoginFailed,
    StackDump,
    AvailabilityGroup,
    Severe,
}
