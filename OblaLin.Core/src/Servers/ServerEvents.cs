namespace OblaLin.Core.Servers;

/// <summary>
/// En hændelse fra en overvåget servers hændelseslog, så som den er hentet.
/// </summary>
/// <param name="RecordId">Hændelsens løbenummer i loggen, når det kendes.</param>
public sealed record ServerEventEntry(
    string Log,
    string Source,
    long EventId,
    int Level,
    DateTimeOffset At,
    string? Message = null,
    long? RecordId = null);

/// <summary>Et antal ens hændelser samlet til én linje: første og sidste tidspunkt og antallet.</summary>
public sealed record ServerEventBucket(DateTimeOffset FirstAt, DateTimeOffset LastAt, int Count);
