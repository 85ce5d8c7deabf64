using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Repository;

/// <summary>A synthetic monitoring check as stored.</summary>
public sealed record SyntheticCheckRow
{
    public int CheckId { get; init; }
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "Tcp";
    /// <summary>Monitored server, else null.</summary>
    public int? ServerId { get; init; }
    /// <summary>Display name of the monitored server, when known.</summary>
    public string? ServerName { get; init; }
    /// <summary>
    /// The Settings property parses this text again on every read, so it must stay valid JSON; the
    /// default is an empty object.
    /// </summary>
    public string SettingsJson { get; init; } = "{}";
    /// <summary>
    /// HasSecret is false for a null array and for an empty one, so an empty cipher counts as no
    /// stored secret.
    /// </summary>
    public byte[]? SecretCipher { get; init; }
    public string? SecretKeyId { get; init; }
    /// <summary>
    /// The default of 300 runs the check every five minutes, each attempt limited to 15 seconds.
    /// </summary>
    public int IntervalSeconds { get; init; } = SyntheticCheckLimits.DefaultIntervalSeconds;
    public int TimeoutSeconds { get; init; } = SyntheticCheckLimits.DefaultTimeoutSeconds;
    public bool Paused { get; init; }
    public DateTime CreatedAt { get; init; }
    public string? CreatedBy { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string? UpdatedBy { get; init; }
    /// <summary>Non-null = removed (soft delete).</summary>
    public DateTime? RemovedAt { get; init; }
    public string? SecretError { get; init; }
    // -- live state (null / 0 until the check has run) --
    public DateTime? LastRunAt { get; init; }
    public bool? LastSuccess { get; init; }
    public int? LastDurationMs { get; init; }
    public string? LastMessage { get; init; }
    /// <summary>
    /// Unlike the nullable fields above, this starts at 0 rather than null before the first run.
    /// </summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>The parsed settings object.</summary>
    public SyntheticCheckSettings Settings => SyntheticCheckSettings.FromJson(SettingsJson);

    /// <summary>True when an encrypted secret is stored.</summary>
    public bool HasSecret => SecretCipher is { Length: > 0 };
}

/// <summary>Write payload for saving a synthetic check.</summary>
public sealed record SyntheticCheckInput(
    string Name,
    string Kind,
    int? ServerId,
    SyntheticCheckSettings Settings,
    byte[]? SecretCipher,
    string? SecretKeyId,
    int IntervalSeconds,
    int TimeoutSeconds,
    bool ClearSecret = false,
    bool Paused = false);
