using System.Text.Json.Serialization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// One capture of the number sequence and RecId state of the AX databases. <see cref="History" />
/// holds earlier samples per <see cref="HistoryKey" />.
/// </summary>
public sealed record AxSequenceSnapshot
{
    public const char NumberSequenceKind = 'N';

    public const char RecIdKind = 'R';

    public required DateTimeOffset CapturedAt { get; init; }

    public required AxThresholds Thresholds { get; init; }

    public required IReadOnlyList<AxSequenceDatabase> Databases { get; init; }

    /// <summary>
    /// History is left out of JSON, so a deserialized snapshot starts with an empty history.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, IReadOnlyList<AxSample>> History { get; init; } =
        new Dictionary<string, IReadOnlyList<AxSample>>();

    /// <summary>
    /// Key into <see cref="History" />: database, kind and key joined by the unit separator.
    /// </summary>
    public static string HistoryKey(string database, char kind, string key) =>
        database + "\u001F" + kind + "\u001F" + key;
}
