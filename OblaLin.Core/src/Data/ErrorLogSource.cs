namespace OblaLin.Core.Data;

/// <summary>Hvor en fejllogpost er læst fra.</summary>
public enum ErrorLogSource
{
    /// <summary>
    /// ErrorLog is 0, the default value.
    /// </summary>
    ErrorLog,
    DefaultTrace,
    RingBuffer,
}
