using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// SMTP account for e-mail notifications; the monthly report (<c>ReportMailer</c>) sends through the same account.
/// </summary>
public sealed class EmailOptions
{
    public bool Enabled { get; set; }

    /// <summary>
    /// SMTP server; stays empty until configured.
    /// </summary>
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 587;

    /// <summary>
    /// None, SslOnConnect or StartTls (MailKit's <c>SecureSocketOptions</c>); any other value means StartTls.
    /// </summary>
    public string Security { get; set; } = "StartTls";

    /// <summary>
    /// Login is only attempted when a user name is set.
    /// </summary>
    public string? UserName { get; set; }
    public string? Password { get; set; }

    public string From { get; set; } = string.Empty;
    public List<string> To { get; set; } = [];

    /// <summary>
    /// Minimum severity that is mailed.
    /// </summary>
    public Severity MinSeverity { get; set; } = Severity.Medium;
}
