/*
 * Sends a batch of notifications as one e-mail over SMTP with MailKit. SendAsync has Build turn
 * the batch into a single MimeMessage with matching plain-text and HTML bodies, then passes it to
 * SendMessageAsync. SendMessageAsync opens a fresh connection, logs in only when a user name is
 * set, sends and disconnects.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using OblaLin.Core.Findings;
using System.Net;
using System.Text;

namespace OblaLin.Notifications;

/// <summary>
/// E-mail via SMTP med MailKit. Brugernavn og adgangskode (eller et
/// app-adgangskode) bruges kun, når et brugernavn er sat.
/// </summary>
public sealed class EmailChannel : INotificationChannel
{
    private readonly EmailOptions _options;
    public EmailChannel(EmailOptions options) => _options = options;

    public string Name => "email";
    public Severity MinSeverity => _options.MinSeverity;

    public async Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notifications);

        // The whole batch becomes one message, which matches the single slot the dispatcher
        // reserves in the hourly window for each batch.
        await SendMessageAsync(_options, Build(_options, notifications), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Den lave SMTP-transport: forbinder, logger evt. ind, sender og
    /// afbryder.
    /// </summary>
    public static async Task SendMessageAsync(EmailOptions options, MimeMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        using var client = new SmtpClient();
        // Matching ignores case, and any value other than None or SslOnConnect falls to StartTls.
        var security = options.Security.ToUpperInvariant() switch
        {
            "NONE" => SecureSocketOptions.None,
            "SSLONCONNECT" => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.StartTls,
        };
        await client.ConnectAsync(options.Host, options.Port, security, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(options.UserName))
        {
            // A missing password is sent as an empty string; only the user name decides whether to
            // log in.
            await client.AuthenticateAsync(options.UserName, options.Password ?? string.Empty, cancellationToken).ConfigureAwait(false);
        }

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // quit: true sends QUIT before the connection closes, and the using declaration disposes
        // the client even if a step above throws.
        await client.DisconnectAsync(quit: true, cancellationToken).ConfigureAwait(false);
    }

    internal static MimeMessage Build(EmailOptions options, IReadOnlyList<Notification> notifications)
    {
        var message = new MimeMessage();
        // Parse throws on an address it cannot read, so one bad entry stops the whole message from
        // being built.
        message.From.Add(MailboxAddress.Parse(options.From));
        foreach (var to in options.To)
        {
            message.To.Add(MailboxAddress.Parse(to));
        }

        message.Subject = Texts.Subject(notifications);

        // Ren tekst og en enkel HTML-version med samme indhold.
        // Instansnavne og resuméer HTML-kodes altid, aldrig indsat råt.
        var text = new StringBuilder();
        var html = new StringBuilder("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px\">");
        foreach (var n in notifications)
        {
            text.AppendLine(Texts.Headline(n));
            html.Append("<p><strong>").Append(WebUtility.HtmlEncode(Texts.Headline(n))).Append("</strong>");
            // For a finding without an explanation, the factory sets an empty Summary rather than
            // null, so an empty line is still added here.
            if (n.Summary is { } summary)
            {
                text.AppendLine(summary);
                html.Append("<br>").Append(WebUtility.HtmlEncode(summary));
            }

            if (n.Url is { } url)
            {
                text.AppendLine(url.ToString());
                html.Append("<br><a href=\"").Append(WebUtility.HtmlEncode(url.ToString())).Append("\">Åbn i OblaLin</a>");
            }

            text.AppendLine();
            html.Append("</p>");
        }

        html.Append("<p style=\"color:#667085;font-size:12px\">Sendt af OblaLin Pro</p></div>");

        // With both bodies set, BodyBuilder produces a multipart/alternative body, so mail clients
        // show whichever form they support.
        message.Body = new BodyBuilder { TextBody = text.ToString(), HtmlBody = html.ToString() }.ToMessageBody();
        return message;
    }
}
