/*
 * Holds one immutable capture of an instance's configuration taken at CapturedAt: version,
 * edition, collation, services, tempdb files, default paths, and configuration items with their
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OblaLin.Core.Data;

public sealed record InstanceConfigurationSnapshot
{
    /// <summary>
    /// Object initializers must still set CapturedAt, since it is required.
    /// </summary>
    public InstanceConfigurationSnapshot() { }

    public required DateTimeOffset CapturedAt { get; init; }
    public string? ProductVersion { get; init; }
    public string? ProductLevel { get; init; }
    public string? Edition { get; init; }
    public string? Collation { get; init; }
    /// <summary>
    /// List properties default to empty, so readers see no null unless a caller assigns one.
    /// </summary>
    public IReadOnlyList<ServiceInfo> Services { get; init; } = [];
    public bool ServicesAvailable { get; init; }
    /// <summary>
    /// Nullable, so an unknown setting stays distinct from a reported false.
    /// </summary>
    public bool? InstantFileInitialization { get; init; }
    public string? MemoryModel { get; init; }
    public IReadOnlyList<TempdbFile> TempdbFiles { get; init; } = [];
    public string? DefaultDataPath { get; init; }
    public string? DefaultLogPath { get; init; }
    public IReadOnlyList<ConfigurationItem> Items { get; init; } = [];
    public IReadOnlyList<ConfigurationChange> Changes { get; init; } = [];
    public IReadOnlyList<ConfigurationChange> RecentChanges { get; init; } = [];
}
