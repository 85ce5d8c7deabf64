namespace OblaLin.Core.Collection;

/// <summary>
/// Thrown by <see cref="CollectedData"/> when a check asks for data that was not collected — either because it could  <br/>
/// not be collected at all, or because it is <see cref="NotApplicable"/> where it is collected.  <br/>
/// </summary>
public sealed class DataUnavailableException : Exception
{
    public DataUnavailableException() { }

    /// <summary>
    /// Message carries the reason given to MarkUnavailable.
    /// </summary>
    public DataUnavailableException(string message) : base(message) { }

    public DataUnavailableException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// Whether the data was marked not applicable — true only for data the job cannot supply where it is collected,  <br/>
    /// as opposed to a failed collection.  <br/>
    /// </summary>
    public bool NotApplicable { get; init; }
}
