using System;
using OblaLin.Core.Findings;

namespace OblaLin.Notifications;

/// <summary>
/// Generic outgoing webhook – e.g. to Zapier, n8n or a ticketing system's intake.
/// </summary>
public sealed class WebhookOptions
{
    /// <summary>
    /// Works with Url, which stays null until configured.
    /// </summary>
    public bool Enabled { get; set; }
    public Uri? Url { get; set; }

    /// <summary>
    /// Optional shared secret.
    /// </summary>
    public string? Secret { get; set; }

    /// <summary>
    /// Defaults to Medium, one step below the Teams default, so this hook receives more than the
    /// channel.
    /// </summary>
    public Severity MinSeverity { get; set; } = Severity.Medium;
}
