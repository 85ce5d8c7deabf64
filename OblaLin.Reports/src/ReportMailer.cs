/*
 * Builds and sends the management report as an email. Build assembles the sender, the recipients,
 * the subject, a plain-text body of bulleted summary sentences and the rendered report as a PDF
 * attachment. SendAsync then hands the finished message to the notification channel. MonthName
 * gives a Danish month label that can serve as the period name.
 */
namespace OblaLin.Reports;

using System.Globalization;
using MimeKit;
using OblaLin.Notifications;

/// <summary>Sender rapporten som mail med PDF'en vedhæftet.</summary>
public static class ReportMailer
{
    /// <summary>
    /// Cached Danish culture, so MonthName spells months in Danish whatever the server's culture
    /// is.
    /// </summary>
    static readonly CultureInfo Danish = CultureInfo.GetCultureInfo("da-DK");

    /// <summary>Samler mailen: resumé i brødteksten, rapporten som PDF-vedhæftning.</summary>
    public static MimeMessage Build(EmailOptions smtp, IEnumerable<string> recipients, ReportData data, string periodName)
    {
        ArgumentNullException.ThrowIfNull(smtp);
        ArgumentNullException.ThrowIfNull(recipients);
        ArgumentNullException.ThrowIfNull(data);

        var mail = new MimeMessage();
        mail.From.Add(MailboxAddress.Parse(smtp.From));
        foreach (var to in recipients)
        {
            // MailboxAddress.Parse throws on a malformed address, so one bad recipient stops the
            // whole build.
            mail.To.Add(MailboxAddress.Parse(to));
        }

        mail.Subject = "OblaLin: Driftsrapport for " + data.Organization + ", " + periodName;

        var body = new BodyBuilder
        {
            TextBody = "Driftsrapport for SQL Server, " + periodName + ".\n\n"
                       + string.Join("\n", ManagementReport.SummarySentences(data).Select(s => "• " + s))
                       + "\n\nDen fulde rapport er vedhæftet som PDF.\n\nSendt af OblaLin Pro",
        };
        // The file name uses the period start's year and month in invariant culture, so a From in
        // April 2026 gives driftsrapport-2026-04.pdf.
        body.Attachments.Add(
            "driftsrapport-" + data.From.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".pdf",
            ManagementReport.Render(data),
            new ContentType("application", "pdf"));
        mail.Body = body.ToMessageBody();
        return mail;
    }

    /// <summary>Dansk navn på måneden, fx "april 2026".</summary>
    public static string MonthName(DateTimeOffset firstOfMonth) =>
        firstOfMonth.ToString("MMMM yyyy", Danish);

    /// <summary>Sender via den konfigurerede SMTP-konto.</summary>
    public static Task SendAsync(EmailOptions smtp, MimeMessage message, CancellationToken cancellationToken) =>
        EmailChannel.SendMessageAsync(smtp, message, cancellationToken);
}
