namespace OblaLin.Core.Data;

/// <summary>디스크 사용량의 .mdf/.ldf 1행.</summary>
public sealed record DatabaseFileInfo
{
    public required string LogicalName { get; init; }
    public required string Type { get; init; }
    public required string PhysicalName { get; init; }
    /// <summary>
    /// Whole megabytes, kept as long like the other size fields.
    /// </summary>
    public required long SizeMb { get; init; }
    /// <summary>
    /// The unit depends on IsPercentGrowth: a percentage when it is true, otherwise a size amount,
    /// so read the two together.
    /// </summary>
    public required long Growth { get; init; }
    /// <summary>
    /// When true, Growth holds a percentage rather than a size.
    /// </summary>
    public required bool IsPercentGrowth { get; init; }
    /// <summary>최대 크기 MB.</summary>
    public required long MaxSizeMb { get; init; }
}

/// <summary>한 번의 탐지 주기에서 새로 발견된 교착 스냅샷.</summary>
public sealed record DeadlockSnapshot
{
    /// <summary>이 스냅샷이 만들어진 시각.</summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>직전 탐지 이후 새로 발견된 교착 목록.</summary>
    public required IReadOnlyList<DeadlockEvent> NewDeadlocks { get; init; }

    /// <summary>이번 주기에 받아 온 이벤트 중 가장 늦은 시각.</summary>
    public DateTimeOffset? LastEventTime { get; init; }

    /// <summary>이번 주기에 마지막으로 읽은 이벤트가 들어 있던 로그 파일명.</summary>
    public string? LastFileName { get; init; }

    /// <summary>LastFileName 안의 오프셋. 없으면 null.</summary>
    public long? LastFileOffset { get; init; }
}

/// <summary>교착 그래프 하나를 파싱한 결과.</summary>
public sealed record DeadlockEvent
{
    /// <summary>교착 발생 시각.</summary>
    public required DateTimeOffset Time { get; init; }

    /// <summary>
    /// An empty list makes IsOwn false, so a deadlock with no parsed processes is never treated as
    /// one this app caused itself.
    /// </summary>
    public required IReadOnlyList<DeadlockProcess> Processes { get; init; }

    /// <summary>교착 그래프 원문 XML.</summary>
    public required string GraphXml { get; init; }

    /// <summary>이 앱 자신의 클라이언트 앱 이름 접두사.</summary>
    public const string OwnApplicationName = "OblaLin Pro";

    /// <summary>모든 참여 프로세스가 이 앱 자신일 때만 true.</summary>
    public bool IsOwn => Processes.Count > 0 && Processes.All(p => p.ClientApp is { } app && app.StartsWith(OwnApplicationName, StringComparison.Ordinal));
}

/// <summary>DeadlockEvent 안의 process-list 1행.</summary>
public sealed record DeadlockProcess
{
    /// <summary>
    /// Required, unlike the other process fields, which stay null when the graph leaves them out.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>이 프로세스가 희생자로 선택됐는지.</summary>
    public bool IsVictim { get; init; }
    /// <summary>세션 ID. 없으면 null.</summary>
    public int? SessionId { get; init; }
    public string? DatabaseName { get; init; }
    public string? LoginName { get; init; }
    public string? HostName { get; init; }
    /// <summary>
    /// IsOwn compares this against OwnApplicationName as a case-sensitive ordinal prefix; a null
    /// value counts as another application, so one such process makes the whole deadlock not own.
    /// </summary>
    public string? ClientApp { get; init; }
    public string? IsolationLevel { get; init; }
    public string? WaitResource { get; init; }
    public string? LockMode { get; init; }
    /// <summary>입력 버퍼. 없으면 null.</summary>
    public string? InputBuffer { get; init; }
}

