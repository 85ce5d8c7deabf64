using System;
using System.Text.Json.Serialization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Row returned by <c>numbersequencetable</c>. Int64 for the range columns matches
/// the SQL <c>bigint</c> columns.
/// 
/// `ServerUtcOffsetMinutes` carries the SQL Server's UTC offset at query time.
/// </summary>
public sealed record AxNumberSequenceRow(
    long RecId,
    string Code,
    string Company,
    string Text,
    long Lowest,
    long Highest,
    long Next,
    string Format,
    bool Blocked,
    bool Continuous,
    bool Cyclic,
    bool Manual,
    bool? Referenced,
    DateTime? LastCleanDate,
    int? LastCleanSeconds,
    double? CleanIntervalHours,
    int ServerUtcOffsetMinutes);

/// <summary>
/// One row of numbersequencetable, decorated with derived fields.
///
/// `FormatDigits` is the digit width parsed out of `Format` (e.g. "ALFA-00000" -> 5) —
/// display-only, used by the format-capacity warning. `FormatCapacity` is null when the
/// width can't be parsed.
///
/// `CleanupKnown` is false until cleanup information for this row has been verified;
/// until then "cleanup" is an unknown quantity, not zero.
/// </summary>
public sealed record AxNumberSequence
{
    /// <summary>
    /// Required alongside Code; the object initializer must set both or it won't compile.
    /// </summary>
    public required string Key { get; init; }
    public required string Code { get; init; }
    public string? Company { get; init; }
    public string? Text { get; init; }
    public long Lowest { get; init; }
    public long Highest { get; init; }
    public long Next { get; init; }
    public string? Format { get; init; }
    public int? FormatDigits { get; init; }
    public long? FormatCapacity { get; init; }
    /// <summary>
    /// Plain long, not nullable, unlike FormatCapacity.
    /// </summary>
    public long Max { get; init; }
    public double UsedPercent { get; init; }
    public long Remaining { get; init; }
    public bool Blocked { get; init; }
    public bool Continuous { get; init; }
    public bool Cyclic { get; init; }
    public bool Manual { get; init; }
    public bool? Referenced { get; init; }
    /// <summary>
    /// Named as UTC, unlike the row's LastCleanDate, which comes with the server's UTC offset in
    /// minutes.
    /// </summary>
    public DateTime? LastCleanUtc { get; init; }
    public bool CleanupKnown { get; init; }
    public double? CleanIntervalHours { get; init; }
    public AxForecast? Forecast { get; init; }

    /// <summary>
    /// Excluded from JSON because it is derived from FormatCapacity and Highest on every read, so
    /// it is never stored. It stays false whenever FormatCapacity is null, e.g. when the width
    /// can't be parsed. With capacity 99999 and Highest 100000 it is true.
    /// </summary>
    [JsonIgnore]
    public bool FormatTooShort => FormatCapacity is { } cap && Highest > cap;
}
