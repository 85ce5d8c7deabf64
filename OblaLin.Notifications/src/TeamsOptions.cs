using System;
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>Incoming webhook – typically a Power Automate "posted in a channel" flow.</summary>
public sealed class TeamsOptions
{
    /// <summary>
    /// Posting also needs WebhookUrl set; Enabled alone does not supply a target.
    /// </summary>
    public bool Enabled { get; set; }
    public Uri? WebhookUrl { get; set; }

    /// <summary>
    /// Minimum severity that is posted to the channel.
    /// </summary>
    public Severity MinSeverity { get; set; } = Severity.High;
}
