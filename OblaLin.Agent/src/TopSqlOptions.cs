namespace OblaLin.Agent;

/// <summary>The heaviest queries (<c>OblaLin:TopSql</c>).</summary>
public sealed class TopSqlOptions
{
    /// <summary>The share of the instance's activity a single query must reach to be reported.</summary>
    public double ActivityThresholdPercent { get; set; } = 50;
}
