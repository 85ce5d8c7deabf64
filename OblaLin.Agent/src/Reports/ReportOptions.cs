namespace OblaLin.Agent.Reports;

/// <summary>Opsætning af rapporterne.</summary>
public sealed class ReportOptions
{
    /// <summary>Sektionen i konfigurationen.</summary>
    public const string SectionName = "OblaLin:Reports";

    /// <summary>Virksomhedens navn (overskrift og emne).</summary>
    public string Organization { get; set; } = "SQL Server-miljøet";

    /// <summary>Tidszone, fx <c>Europe/Copenhagen</c>.</summary>
    public string? TimeZone { get; set; }

    /// <summary>Den månedlige rapport.</summary>
    public MonthlyReportOptions Monthly { get; set; } = new();
}

/// <summary>Opsætning af den månedlige rapport.</summary>
public sealed class MonthlyReportOptions
{
    /// <summary>Send den?</summary>
    public bool Enabled { get; set; }

    /// <summary>Modtagere.</summary>
    public IList<string> To { get; } = new List<string>();

    /// <summary>Hvilken dag i måneden den sendes (1-28, så også februar har den).</summary>
    public int Day { get; set; } = 1;

    /// <summary>Hvilken time på dagen.</summary>
    public int Hour { get; set; } = 7;
}
