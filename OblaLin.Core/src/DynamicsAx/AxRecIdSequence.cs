/*
 * Carries one RecId sequence's position, limit, usage figures and an optional growth forecast from
 * AxForecast. All properties are init-only, so each value is fixed once the record is built.
 */
using System.Runtime.CompilerServices;

namespace OblaLin.Core.DynamicsAx;

public sealed record AxRecIdSequence
{
    public required string Key { get; init; }
    public int TableId { get; init; }
    public string? TableName { get; init; }
    public string? Company { get; init; }

    public long Next { get; init; }
    public long Max { get; init; }
    public int Bits { get; init; }
    public double UsedPercent { get; init; }
    public long Remaining { get; init; }

    public AxForecast? Forecast { get; init; }
}
