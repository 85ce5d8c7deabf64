using System;
using System.Collections.Generic;

namespace OblaLin.Core.Servers;

/// <summary>One Windows service observed on a monitored server.</summary>
public sealed record ServerService(
    string Name,
    string DisplayName,
    string State,
    string StartMode,
    bool DelayedAutoStart = false,
    int? ExitCode = null)
{
    /// <summary>True when the service is currently running.</summary>
    public bool IsRunning => string.Equals(State, "Running", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the configured start type is Auto (including delayed Auto).</summary>
    public bool IsAutomatic => string.Equals(StartMode, "Auto", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Point-in-time Windows service inventory for one server.</summary>
public sealed record ServerServiceSnapshot
{
    /// <summary>UTC instant the inventory reflects.</summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>Observed services, ordered by name.</summary>
    public IReadOnlyList<ServerService> Services { get; init; } = Array.Empty<ServerService>();
}

/// <summary>One observed Windows task on a monitored server.</summary>
public sealed record ServerTask
{
    /// <summary>Folder-like task path, e.g. <c>\</c> or <c>\Microsoft\Windows\PI\</c>.</summary>
    public required string Path { get; init; }

    /// <summary>Task file name (no path).</summary>
    public required string Name { get; init; }

    /// <summary>Enabled state as reported by the collector, e.g. Ready, Running, Disabled.</summary>
    public string State { get; init; } = "Unknown";

    /// <summary>Most recent observed start time, or null when never observed.</summary>
    public DateTimeOffset? LastRunTime { get; init; }

    /// <summary>Exit code from the last run, or null when not exposed.</summary>
    public uint? LastTaskResult { get; init; }

    /// <summary>Next scheduled start, or null when unknown.</summary>
    public DateTimeOffset? NextRunTime { get; init; }

    /// <summary>Missed starts reported by the scheduler, or 0.</summary>
    public int MissedRuns { get; init; }

    /// <summary>Full task identity (path + name).</summary>
    public string FullName =>
        Path.EndsWith('\\') ? Path + Name : Path + "\\" + Name;

    /// <summary>True when the task is enabled in the task scheduler.</summary>
    public bool Enabled => !string.Equals(State, "Disabled", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Point-in-time sanitized scheduled-task list for one server.</summary>
public sealed record ServerTaskSnapshot
{
    /// <summary>UTC instant the inventory reflects.</summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>Observed tasks (user paths only; system paths are filtered).</summary>
    public IReadOnlyList<ServerTask> Tasks { get; init; } = Array.Empty<ServerTask>();

    /// <summary>Count after filtering (matches Tasks.Count).</summary>
    public int Visible { get; init; }

    /// <summary>Stable coverage marker: collected | task-data-unavailable | skipped | failed.</summary>
    public string Coverage { get; init; } = "collected";
}

/// <summary>Identity + tracked service list for one server.</summary>
public sealed record ServerIdentity(
    int ServerId,
    string Name,
    string Host,
    string Role)
{
    /// <summary>Lower-case service name patterns that belong to this role (watched).</summary>
    public IReadOnlyList<string> WatchedServices { get; init; } = Array.Empty<string>();

    /// <summary>Lower-case service name patterns for this role (ignored).</summary>
    public IReadOnlyList<string> IgnoredServices { get; init; } = Array.Empty<string>();
}
