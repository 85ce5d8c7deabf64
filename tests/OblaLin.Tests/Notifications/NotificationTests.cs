/*
 * Tests the notification channels and the dispatcher that fans batches out to them. Email goes to
 * a real local SMTP process, Teams and webhook posts go to an in-process HTTP listener, and
 * filtering, hourly capping and event log output are checked with recording fakes and a settable
 * clock. Opened builds a finding-opened notification with a fixed id and time. Dispatcher wires
 * the channels to options, a TimeProvider and a null logger.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using OblaLin.Core.Findings;
using OblaLin.Notifications;

namespace OblaLin.Tests.Notifications;

public class NotificationTests
{
    private static readonly DateTimeOffset At = new(2026, 5, 4, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Links are built from this base plus the finding id, as in "fund/42".
    /// </summary>
    private static readonly Uri Web = new("https://oblalin.example/");

    /// <summary>
    /// The fixed id 42 ends up in every link the tests assert on.
    /// </summary>
    private static Notification Opened(Severity severity, string instance = "SQL01") => NotificationFactory.Opened(instance, 42, new Finding
    {
        RuleId = "log-growth",
        Severity = severity,
        Title = "Transaktionsloggen vokser",
        Subject = "Salg",
        Explanation = "Loggen er vokset 40 % på en time. Den næste backup frigør ikke plads.",
        Recommendation = "Tag en log-backup.",
    }, Web, At);

    private static NotificationDispatcher Dispatcher(NotificationOptions options, TimeProvider time, params INotificationChannel[] channels) =>
        new(channels, options, time, NullLogger<NotificationDispatcher>.Instance);

    [Fact]
    public async Task Email_reaches_a_real_smtp_server_with_recipients_subject_and_body()
    {
        var port = FreePort();
        // Each run gets its own Maildir, so the single-file assertion sees only this test's mail.
        var mailDir = Directory.CreateTempSubdirectory("oblalin-smtp").FullName;
        // aiosmtpd's Mailbox handler stores each received message in a Maildir; Debian's package
        // lives in the system Python.
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3")
        {
            ArgumentList = { "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(mailDir, "box") },
        })!;
        // The finally block kills the SMTP process and removes its directory even when an
        // assertion fails.
        try
        {
            // The process binds asynchronously, so sending before the port accepts connections
            // would fail.
            await WaitForPort(port);
            var email = new EmailOptions
            {
                Enabled = true, Host = "127.0.0.1", Port = port, Security = "None",
                From = "oblalin@kunde.dk", To = ["dba@kunde.dk", "drift@kunde.dk"], MinSeverity = Severity.Medium,
            };
            // The low finding is below the channel's threshold, so the mail holds only the high one.
            await Dispatcher(new NotificationOptions(), TimeProvider.System, new EmailChannel(email))
                .DispatchAsync([Opened(Severity.High), Opened(Severity.Low, "SQL02")], CancellationToken.None);

            // The Maildir layout puts fresh messages under "new". A single file shows that both
            // notifications were sent as one mail.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(mailDir, "box", "new")));
            var message = await MimeMessage.LoadAsync(file);
            // The receiving handler records the SMTP envelope recipients and sender as these
            // headers.
            Assert.Equal("dba@kunde.dk, drift@kunde.dk", message.Headers["X-RcptTo"]);
            Assert.Equal("oblalin@kunde.dk", message.Headers["X-MailFrom"]);
            Assert.Equal("OblaLin: [Høj] SQL01: Transaktionsloggen vokser", message.Subject);
            // The text body holds the heading line, only the first sentence of the explanation,
            // the link and a blank line. Line endings are normalized before comparing.
            Assert.Equal(
                "[Høj] SQL01: Transaktionsloggen vokser\r\nLoggen er vokset 40 % på en time.\r\nhttps://oblalin.example/fund/42\r\n\r\n",
                message.TextBody!.ReplaceLineEndings("\r\n"));
            Assert.Contains("<a href=\"https://oblalin.example/fund/42\">Åbn i OblaLin</a>", message.HtmlBody);
        }
        finally
        {
            smtp.Kill();
            smtp.WaitForExit();
            Directory.Delete(mailDir, true);
        }
    }

    [Fact]
    public async Task Teams_and_webhook_post_their_payloads_and_a_failing_hook_spares_the_others()
    {
        using var receiver = new Receiver();
        using var http = new HttpClient();
        var channels = new INotificationChannel[]
        {
            new WebhookChannel(new WebhookOptions { Url = new Uri(receiver.Url, "fejl") }, http),
            new TeamsChannel(new TeamsOptions { WebhookUrl = new Uri(receiver.Url, "teams"), MinSeverity = Severity.High }, http),
            new WebhookChannel(new WebhookOptions { Url = new Uri(receiver.Url, "hook"), Secret = "hemmelig" }, http),
        };
        await Dispatcher(new NotificationOptions(), TimeProvider.System, channels)
            .DispatchAsync([Opened(Severity.Critical), Opened(Severity.Medium, "SQL02")], CancellationToken.None);

        // Requests arrive in channel order. The first hook gets a 500, yet the Teams and second
        // webhook posts still follow.
        Assert.Equal(["/fejl", "/teams", "/hook"], receiver.Received.Select(r => r.Path));

        // Teams gets an Adaptive Card with only the critical finding (its threshold is High).
        using var teams = JsonDocument.Parse(receiver.Received[1].Body);
        var card = teams.RootElement.GetProperty("attachments")[0].GetProperty("content");
        var body = card.GetProperty("body");
        Assert.Equal("OblaLin: [Kritisk] SQL01: Transaktionsloggen vokser", body[0].GetProperty("text").GetString());
        // Two body elements mean one heading plus one entry: only the critical finding passes the
        // High threshold.
        Assert.Equal(2, body.GetArrayLength());
        // The critical finding's entry is coloured "Attention".
        Assert.Equal("Attention", body[1].GetProperty("items")[0].GetProperty("color").GetString());
        Assert.Equal("https://oblalin.example/fund/42", body[1].GetProperty("selectAction").GetProperty("url").GetString());

        // The webhook gets both, signed with HMAC-SHA256 over exactly the body it received.
        var hook = receiver.Received[2];
        // The signature is recomputed from the received body and the shared secret and must match
        // the header.
        Assert.Equal(WebhookChannel.Sign("hemmelig", hook.Body), hook.Signature);
        // A webhook without a Secret sends no signature header.
        Assert.Null(receiver.Received[0].Signature);
        using var json = JsonDocument.Parse(hook.Body);
        Assert.Equal("OblaLin Pro", json.RootElement.GetProperty("source").GetString());
        var sent = json.RootElement.GetProperty("notifications");
        Assert.Equal(["SQL01", "SQL02"], sent.EnumerateArray().Select(n => n.GetProperty("instance").GetString()));
        Assert.Equal("FindingOpened", sent[0].GetProperty("kind").GetString());
        Assert.Equal("Critical", sent[0].GetProperty("severity").GetString());
        Assert.Equal("log-growth", sent[0].GetProperty("ruleId").GetString());
    }

    [Fact]
    public async Task Dispatcher_filters_by_kind_and_severity_and_caps_each_limited_channel_per_hour()
    {
        var clock = new Clock(At);
        var capped = new Recorder("capped", Severity.High);
        var writer = new EventLogRecorder();
        var eventLog = new EventLogChannel(new EventLogOptions { MinSeverity = Severity.Low }, writer);
        // The capped recorder only takes High and above. The dispatcher allows 2 messages an hour
        // and drops resolved notifications.
        var dispatcher = Dispatcher(new NotificationOptions { NotifyResolved = false, MaxMessagesPerHour = 2 }, clock, capped, eventLog);

        var resolved = NotificationFactory.Resolved("SQL01", 42, "log-growth", "Transaktionsloggen vokser", Severity.Critical, Web, At);
        var down = NotificationFactory.Unreachable("SQL03", "Timeout", Web, At);
        var back = NotificationFactory.Recovered("SQL03", null, At);
        // One batch holds two findings at different severities, a resolved finding and an instance
        // going down and coming back.
        await dispatcher.DispatchAsync([Opened(Severity.Medium), Opened(Severity.High), resolved, down, back], CancellationToken.None);

        // Below the threshold and resolved (switched off) stay out; instance state always goes.
        Assert.Equal([NotificationKind.FindingOpened, NotificationKind.InstanceUnreachable, NotificationKind.InstanceRecovered],
            Assert.Single(capped.Batches).Select(n => n.Kind));
        // The event id says what happened, the level follows the severity.
        Assert.Equal([(1002, EventLevel.Warning), (1003, EventLevel.Error), (3000, EventLevel.Error), (3001, EventLevel.Information)],
            writer.Entries.Select(e => (e.EventId, e.Level)));
        Assert.Equal("OblaLin Pro", writer.Entries[0].Source);
        // Entry 0 is the Medium finding, and its message text carries the severity label line.
        Assert.Contains("Alvor: Middel\r\n", writer.Entries[0].Message);

        // Two messages an hour: the third is suppressed on the capped channel, not on the event log.
        await dispatcher.DispatchAsync([Opened(Severity.Critical)], CancellationToken.None);
        // The capped channel has had two batches this hour, so this third batch is held back.
        // Suppressed counts its two notifications, not batches. The event log gets 4 + 1 + 2 = 7
        // entries.
        await dispatcher.DispatchAsync([Opened(Severity.Critical), down], CancellationToken.None);
        Assert.Equal(2, capped.Batches.Count);
        Assert.Equal(2, dispatcher.Suppressed["capped"]);
        Assert.Equal(7, writer.Entries.Count);

        // Moving the fake clock past the hour frees the cap again, so the next batch goes through.
        clock.Now = At.AddMinutes(61);
        await dispatcher.DispatchAsync([down], CancellationToken.None);
        Assert.Equal(3, capped.Batches.Count);

        var withResolved = new Recorder("resolved", Severity.High);
        await Dispatcher(new NotificationOptions(), clock, withResolved).DispatchAsync(
            [resolved, resolved with { Severity = Severity.Medium }], CancellationToken.None);
        Assert.Equal(Severity.Critical, Assert.Single(Assert.Single(withResolved.Batches)).Severity);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port. The listener is stopped so the caller can
    /// bind that port.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Retries every 100 ms. Once attempt reaches 100 the filter no longer matches, so after about
    /// 10 s the SocketException propagates.
    /// </summary>
    internal static async Task WaitForPort(int port)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// GetUtcNow returns the settable Now, so a test can move time by assigning it.
    /// </summary>
    internal sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Records each batch the dispatcher hands over, and passes the name and threshold through for
    /// filtering and capping.
    /// </summary>
    private sealed class Recorder(string name, Severity minSeverity) : INotificationChannel
    {
        public List<IReadOnlyList<Notification>> Batches { get; } = [];
        public string Name => name;
        public Severity MinSeverity => minSeverity;

        public Task SendAsync(IReadOnlyList<Notification> notifications, CancellationToken cancellationToken)
        {
            Batches.Add(notifications);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Captures each event log write so that ids, levels, source and text can be checked.
    /// </summary>
    private sealed class EventLogRecorder : IEventLogWriter
    {
        public List<(string Source, string Message, EventLevel Level, int EventId)> Entries { get; } = [];
        public void Write(string source, string message, EventLevel level, int eventId) => Entries.Add((source, message, level, eventId));
    }

    /// <summary>Answers every POST with 200, except on paths with "fejl", which get 500.</summary>
    internal sealed class Receiver : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Receiver()
        {
            // HttpListener prefixes must end with a slash, which the trailing "/" supplies.
            Url = new Uri($"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            // The loop runs in the background until Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public Uri Url { get; }
        public List<(string Path, string? Signature, string Body)> Received { get; } = [];

        /// <summary>
        /// Each request is recorded before its response is closed. A sender therefore sees its
        /// reply only after Received holds the entry, so asserting right after DispatchAsync
        /// returns sees it.
        /// </summary>
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    // Entries are added on a background thread while the test reads the list, so
                    // writes take a lock on it.
                    lock (Received)
                    {
                        Received.Add((context.Request.Url!.AbsolutePath, context.Request.Headers[WebhookChannel.SignatureHeader], body));
                    }
                }

                context.Response.StatusCode = context.Request.Url.AbsolutePath.Contains("fejl") ? 500 : 200;
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
