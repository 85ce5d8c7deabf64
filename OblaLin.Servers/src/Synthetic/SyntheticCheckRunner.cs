/*
 * Runs one configured end-to-end probe per call and turns every expected failure into a result
 * record rather than an exception. RunAsync takes a start timestamp from the injected
 * TimeProvider, links the caller's token to a deadline of the run's length, and dispatches on the
 * check kind. Each branch returns a SyntheticCheckResult with a Danish sentence and a list of
 * details shown beside it. The TCP check and the port half of the AxLogon check share
 * ConnectAsync, the HTTP check captures the server certificate during the handshake, and the SQL
 * check wraps the user's query in a transaction that is always rolled back. The instance holds
 * only the four injected services; all other state is local to each call.
 */
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using OblaLin.Connectivity;
using OblaLin.Core.Configuration;
using OblaLin.Core.CustomRules;
using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Servers.Synthetic;

/// <summary>
/// Runs the synthetic end-to-end checks (TCP port, Dynamics AX logon through the .NET Business
/// Connector, HTTPS resource, SQL login plus query, and DNS resolution). Every outcome is
/// returned as a result, including a failure.
/// </summary>
public sealed class SyntheticCheckRunner
{
    /// <summary>
    /// Opens SQL connections for the SQL check; the runner disposes each connection it gets back.
    /// </summary>
    private readonly ISqlConnectionFactory sqlConnections;
    /// <summary>
    /// Finds a Business Connector installation on this machine; a null answer turns the AxLogon
    /// check into a port-only partial success.
    /// </summary>
    private readonly IBusinessConnectorLocator businessConnector;
    /// <summary>
    /// Runs the external logon process for the AxLogon check, with a time limit passed on each
    /// call.
    /// </summary>
    private readonly IProcessRunner processes;
    /// <summary>
    /// Supplies the monotonic timestamps behind every DurationMs; all durations are measured from
    /// the timestamp taken when RunAsync starts.
    /// </summary>
    private readonly TimeProvider time;

    /// <summary>The User-Agent sent when a check requests a web page.</summary>
    public const string UserAgent = "OblaLin-Pro-SyntheticCheck/1.5";

    /// <summary>The most of a page one run reads (the body is only needed when a text must match).</summary>
    public const int MaxBodyBytes = 1024 * 1024;

    /// <summary>The most rows the SQL check reads and returns.</summary>
    public const int MaxRows = 10000;

    /// <summary>Opens the transaction the SQL check reads inside.</summary>
    public const string BeginTransactionSql = "BEGIN TRANSACTION;";

    /// <summary>Ends the check's transaction, whatever the query did inside it.</summary>
    public const string RollbackSql = "IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;";

    public SyntheticCheckRunner(
        ISqlConnectionFactory sqlConnections,
        IBusinessConnectorLocator businessConnector,
        IProcessRunner processes,
        TimeProvider time)
    {
        this.sqlConnections = sqlConnections;
        this.businessConnector = businessConnector;
        this.processes = processes;
        this.time = time;
    }

    /// <summary>Switches the session to the check's database, with the name quoted as an identifier.</summary>
    public static string UseDatabaseSql(string database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Doubling each closing bracket keeps the whole name inside one bracketed identifier: for
        // example "a]b" becomes "USE [a]]b];".
        return "USE [" + database.Replace("]", "]]", StringComparison.Ordinal) + "];";
    }

    /// <summary>Runs one check and reports how long it took and what came back.</summary>
    public async Task<SyntheticCheckResult> RunAsync(SyntheticCheckRun run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires either when the caller cancels or when run.Timeout elapses.
        // Every check receives only this token, so one deadline covers name lookup, connect,
        // request and query alike.
        timeout.CancelAfter(run.Timeout);

        // At is the wall-clock start stamped on the result; durations come from the separate
        // timestamp taken on the next line.
        DateTimeOffset at = TimeProvider.System.GetUtcNow();
        long started = time.GetTimestamp();
        try
        {
            // A kind without a branch throws NotSupportedException, which the catch below does not
            // handle, so it reaches the caller.
            return run.Kind switch
            {
                SyntheticCheckKind.Tcp => await TcpAsync(run, at, started, timeout.Token).ConfigureAwait(false),
                SyntheticCheckKind.Http => await HttpAsync(run, at, started, timeout.Token).ConfigureAwait(false),
                SyntheticCheckKind.Sql => await SqlAsync(run, at, started, timeout.Token).ConfigureAwait(false),
                SyntheticCheckKind.Dns => await DnsAsync(run, at, started, timeout.Token).ConfigureAwait(false),
                SyntheticCheckKind.AxLogon => await AxAsync(run, at, started, timeout.Token).ConfigureAwait(false),
                _ => throw new NotSupportedException("Synthetisk tjek af typen " + run.Kind + " understøttes ikke."),
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the two sources of cancellation: only when the caller's own
            // token is not cancelled is the exception taken to be the timeout, and it becomes a
            // failed result. The caller's own cancellation propagates. A 30.9-second timeout is
            // reported as 30 seconds because the int cast truncates.
            return Failed(at, Elapsed(started), "Tjekket svarede ikke inden for " + (int)run.Timeout.TotalSeconds + " sekunder.");
        }
    }

    /// <summary>
    /// Milliseconds since the start timestamp, capped at int.MaxValue so a very long wait cannot
    /// overflow the cast.
    /// </summary>
    private int Elapsed(long started) => (int)Math.Min(int.MaxValue, time.GetElapsedTime(started).TotalMilliseconds);

    /// <summary>
    /// Builds a failure result; a null details list becomes an empty array, so Details is never
    /// null.
    /// </summary>
    private static SyntheticCheckResult Failed(DateTimeOffset at, int ms, string message, IReadOnlyList<SyntheticCheckDetail>? details = null) => new()
    {
        At = at,
        Success = false,
        DurationMs = ms,
        Message = message,
        Details = details ?? Array.Empty<SyntheticCheckDetail>(),
    };

    // A graduated result is not simply "the port is open": a connection that is refused fast
    // means the address is answering but nothing is listening, a timeout usually means a
    // firewall dropping packets, and a DNS failure points at the name rather than the server.
    private async Task<SyntheticCheckResult> TcpAsync(SyntheticCheckRun run, DateTimeOffset at, long started, CancellationToken cancellationToken)
    {
        // Host and Port are taken as present for a TCP run; nothing here checks for them.
        string host = run.Settings.Host!;
        int port = run.Settings.Port!.Value;
        (bool success, int ms, string message) = await ConnectAsync(host, port, started, cancellationToken).ConfigureAwait(false);
        // Success, duration and sentence all come from ConnectAsync; the only detail is the target
        // in host:port form.
        return new()
        {
            At = at,
            Success = success,
            DurationMs = ms,
            Message = message,
            Details = new[] { new SyntheticCheckDetail("Mål", host + ":" + port.ToString(CultureInfo.InvariantCulture), false) },
        };
    }

    // Connecting and reading the failure reason, shared by the TCP check and the AOS half of
    // the Dynamics check. Nothing that went wrong here derails the caller: the outcome is a
    // value, the result the user sees is a sentence rather than an exception name.
    private async Task<(bool Success, int Ms, string Message)> ConnectAsync(string host, int port, long started, CancellationToken cancellationToken)
    {
        using TcpClient client = new();
        // Only SocketException is turned into a result; cancellation from the run's token
        // propagates so that RunAsync can report the timeout.
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            // The duration counts from the start of RunAsync, so in the AxLogon check the port
            // time and the later total share one clock.
            int ms = Elapsed(started);
            return (true, ms, $"Port {port.ToString(CultureInfo.InvariantCulture)} på {host} svarede på {ms.ToString(CultureInfo.InvariantCulture)} ms.");
        }
        catch (SocketException exception)
        {
            // The error code, not the exception text, picks the sentence, so refused, timed-out,
            // name-lookup and routing failures read differently; any other code falls back to the
            // exception's own message.
            return (false, Elapsed(started), SocketText(exception, host, port));
        }
    }

    /// <summary>Turns a connect failure into a sentence that says which of the two problems it was.</summary>
    internal static string SocketText(SocketException exception, string host, int port) => exception.SocketErrorCode switch
    {
        SocketError.ConnectionRefused =>
            $"Forbindelsen til {host}:{port.ToString(CultureInfo.InvariantCulture)} blev afvist: intet lytter på porten (tjenesten kører ikke eller lytter et andet sted), eller en firewall afviser.",
        SocketError.TimedOut =>
            $"{host}:{port.ToString(CultureInfo.InvariantCulture)} svarede ikke: serveren er nede, eller en firewall taber pakkerne.",
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData =>
            $"Navnet {host} kunne ikke slås op i DNS.",
        SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
            $"Der er ingen netværksvej til {host}.",
        _ => $"{host}:{port.ToString(CultureInfo.InvariantCulture)} kunne ikke nås: {exception.Message}",
    };

    private async Task<SyntheticCheckResult> HttpAsync(SyntheticCheckRun run, DateTimeOffset at, long started, CancellationToken cancellationToken)
    {
        SyntheticCheckSettings settings = run.Settings;
        // Url is taken as present for an HTTP run.
        Uri url = settings.Url!;

        // The certificate is captured during the handshake so that the result can carry its
        // expiry date and is reported the same way whether or not the check was accepted.
        X509Certificate2? certificate = null;
        // Starts at None so that a plain HTTP request, which never calls the validation callback,
        // reports no certificate errors.
        SslPolicyErrors certificateErrors = SslPolicyErrors.None;

        using SocketsHttpHandler handler = new()
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            ConnectTimeout = run.Timeout,
            PooledConnectionLifetime = TimeSpan.Zero,
            UseCookies = false,
            Credentials = settings.UseWindowsAuthentication ? CredentialCache.DefaultCredentials : null,
            SslOptions = new()
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // Only the first certificate is copied, so after a redirect to another host
                    // the reported subject and expiry still belong to the first server.
                    if (cert is not null && certificate is null)
                    {
                        // The copy belongs to this method and is disposed in the finally block at
                        // the end.
                        certificate = new X509Certificate2(cert);
                    }

                    // Errors accumulate with OR across callbacks, so a problem seen on any hop
                    // stays recorded even if a later handshake is clean.
                    certificateErrors |= errors;
                    // An invalid certificate is let through only when the settings allow it; the
                    // recorded errors are listed in the details either way.
                    return errors == SslPolicyErrors.None || settings.AllowInvalidCertificate;
                },
            },
        };
        using HttpClient client = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        // The client's own timeout is disabled, so the run's linked token alone ends the request;
        // the handler's connect timeout is the run's timeout too, and cookies and pooled reuse are
        // turned off.
        request.Headers.UserAgent.ParseAdd(UserAgent);

        // The address detail is created before sending so that it also appears in every failure
        // result.
        List<SyntheticCheckDetail> details = new() { new("Adresse", url.ToString(), true) };
        try
        {
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            // ResponseHeadersRead returns once headers arrive, so the status is known before any
            // body is read, and the body is read only when text has to match.
            int status = (int)response.StatusCode;
            details.Add(new SyntheticCheckDetail("HTTP-status", status.ToString(CultureInfo.InvariantCulture) + " " + response.ReasonPhrase, false));

            // An explicit expected list replaces the default range entirely: with ExpectedStatus
            // {200, 204} a 302 fails, while with an empty list anything from 200 to 399 passes.
            // Redirects are followed up to five times first, so the status is that of the last
            // response.
            bool statusOk = settings.ExpectedStatus.Count > 0
                ? settings.ExpectedStatus.Contains(status)
                : status is >= 200 and < 400;

            string? missingText = null;
            // Text is checked only when the status already passed, so a wrong status is reported
            // as a status failure rather than as missing text.
            if (statusOk && !string.IsNullOrEmpty(settings.ExpectedText))
            {
                string body = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
                // The match ignores case and covers only what ReadBodyAsync read, so text beyond
                // the first MaxBodyBytes bytes counts as missing.
                if (!body.Contains(settings.ExpectedText, StringComparison.OrdinalIgnoreCase))
                {
                    missingText = settings.ExpectedText;
                }
            }

            // Timing is taken after the optional body read, so it covers headers and body alike.
            int ms = Elapsed(started);
            details.Add(new SyntheticCheckDetail("Svartid", ms.ToString(CultureInfo.InvariantCulture) + " ms", false));
            AddCertificate(details, certificate, certificateErrors);

            string message = statusOk
                ? missingText is null
                    ? $"Svarede {status.ToString(CultureInfo.InvariantCulture)} på {ms.ToString(CultureInfo.InvariantCulture)} ms."
                    : $"Svarede {status.ToString(CultureInfo.InvariantCulture)}, men siden indeholdt ikke \"{missingText}\" (de første {MaxBodyBytes / 1024} KB blev læst)."
                : $"Svarede {status.ToString(CultureInfo.InvariantCulture)} {response.ReasonPhrase}, forventede {(settings.ExpectedStatus.Count > 0 ? string.Join(" eller ", settings.ExpectedStatus) : "200–399")}.";

            // Success needs both a passing status and the expected text. Expiry and subject are
            // copied out of the certificate here, before the finally block disposes it.
            return new()
            {
                At = at,
                Success = statusOk && missingText is null,
                DurationMs = ms,
                Message = message,
                Details = details,
                CertificateExpiresAt = certificate is null ? null : new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                CertificateSubject = certificate?.Subject,
            };
        }
        catch (HttpRequestException exception)
        {
            AddCertificate(details, certificate, certificateErrors);
            // A TLS failure is recognised either by an inner AuthenticationException or by any
            // recorded policy error; otherwise a socket error gets the same wording as the TCP
            // check, using the URL's host and port.
            string message = exception.InnerException is AuthenticationException || certificateErrors != SslPolicyErrors.None
                ? "TLS-forbindelsen blev afvist: certifikatet er ikke gyldigt (" + CertificateText(certificateErrors) + "). Er det et selvsigneret certifikat, kan \"Accepter ugyldigt certifikat\" slås til; udløbsdatoen tjekkes stadig."
                : exception.InnerException is SocketException socket
                    ? SocketText(socket, url.Host, url.Port)
                    : "Forespørgslen fejlede: " + exception.Message;
            return new()
            {
                At = at,
                Success = false,
                DurationMs = Elapsed(started),
                Message = message,
                Details = details,
                CertificateExpiresAt = certificate is null ? null : new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                CertificateSubject = certificate?.Subject,
            };
        }
        catch (IOException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Applies only while the run's token is not cancelled; an IOException raised during
            // cancellation is not turned into this result.
            AddCertificate(details, certificate, certificateErrors);
            return new()
            {
                At = at,
                Success = false,
                DurationMs = Elapsed(started),
                Message = "Svaret blev afbrudt, mens det blev læst: " + exception.Message,
                Details = details,
                CertificateExpiresAt = certificate is null ? null : new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                CertificateSubject = certificate?.Subject,
            };
        }
        finally
        {
            // Runs after every return above, each of which has already copied what it needs from
            // the certificate.
            certificate?.Dispose();
        }
    }

    // The body is read only when a text has to be present, and never past MaxBodyBytes: the
    // agent checks that a service responds, it does not fetch pages.
    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The buffer holds the full cap from the start, and the loop fills it until the stream
        // ends or the cap is reached, so no more than MaxBodyBytes bytes are read whatever the
        // content length.
        byte[] buffer = new byte[MaxBodyBytes];
        int total = 0;
        int read;
        while (total < buffer.Length &&
               (read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        // The charset from Content-Type chooses the decoder; it may arrive in quotes, which are
        // trimmed before the lookup.
        string? charSet = response.Content.Headers.ContentType?.CharSet;
        Encoding encoding;
        try
        {
            // With no charset the body is decoded as UTF-8.
            encoding = string.IsNullOrWhiteSpace(charSet) ? Encoding.UTF8 : Encoding.GetEncoding(charSet.Trim('"'));
        }
        catch (ArgumentException)
        {
            // An unrecognised charset name makes GetEncoding throw ArgumentException, and the body
            // falls back to UTF-8 instead of failing the check.
            encoding = Encoding.UTF8;
        }

        // Only the bytes actually read are decoded; a multi-byte character cut at the cap may
        // decode as a replacement character at the very end.
        return encoding.GetString(buffer, 0, total);
    }

    // The expiry date is rendered in UTC with a fixed wording so that it compares visibly
    // with the agent's own clock: a check that fails because the server's time is off by a
    // day is much easier to diagnose when both clocks are written the same way.
    private static void AddCertificate(List<SyntheticCheckDetail> details, X509Certificate2? certificate, SslPolicyErrors errors)
    {
        // Nothing is added when no certificate was seen, as for a plain HTTP address or a failure
        // before the handshake.
        if (certificate is null)
        {
            return;
        }

        details.Add(new("Certifikat", certificate.Subject, false));
        // NotAfter is in local time, so it is converted to UTC before formatting.
        details.Add(new("Certifikat udløber", certificate.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture), false));
        if (errors != SslPolicyErrors.None)
        {
            details.Add(new("Certifikatfejl", CertificateText(errors), false));
        }
    }

    /// <summary>
    /// Names each set SslPolicyErrors flag in a fixed order; a name mismatch combined with chain
    /// errors yields two phrases joined by a comma. With no recognised flag, as for None, it
    /// returns the fallback phrase.
    /// </summary>
    internal static string CertificateText(SslPolicyErrors errors)
    {
        List<string> problems = new();
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            problems.Add("navnet passer ikke til adressen");
        }

        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
        {
            problems.Add("udstederen er ikke betroet, eller certifikatet er udløbet eller tilbagekaldt");
        }

        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
        {
            problems.Add("serveren sendte intet certifikat");
        }

        return problems.Count > 0 ? string.Join(", ", problems) : "ukendt fejl";
    }

    // The session is wrapped in a transaction and rolled back whatever the query does: the
    // login is the account's, but the queries are arbitrary text, and a synthetic check has
    // no business leaving a write behind.
    private async Task<SyntheticCheckResult> SqlAsync(SyntheticCheckRun run, DateTimeOffset at, long started, CancellationToken cancellationToken)
    {
        SyntheticCheckSettings settings = run.Settings;
        // An empty or blank query becomes SELECT 1, so the check still proves a round trip after
        // login.
        string query = string.IsNullOrWhiteSpace(settings.Query) ? "SELECT 1" : settings.Query.Trim();
        // The query is vetted by the custom-rule checks before any connection is opened; the first
        // problem found is reported, with zero duration.
        string? invalid = CustomRuleDefinition.QueryProblems(query).FirstOrDefault();
        if (invalid is not null)
        {
            return Failed(at, 0, "Forespørgslen køres ikke: " + invalid);
        }

        // Server and optional port combine into one data source string, used both to connect and
        // as the Server detail.
        string dataSource = ServerAddress.DataSource(settings.Server!, settings.Port);
        List<SyntheticCheckDetail> details = new()
        {
            new("Server", dataSource, false),
            new("Login", settings.Authentication == "SqlLogin" ? settings.UserName! : "agentens Windows-konto", false),
        };

        // A SQL login without a stored password fails before any network traffic; any
        // Authentication value other than SqlLogin is treated as Windows authentication.
        if (settings.Authentication == "SqlLogin" && string.IsNullOrEmpty(run.Password))
        {
            return Failed(at, 0, "Der er ikke gemt en adgangskode til SQL-login'et.", details);
        }

        OpenedConnection opened;
        try
        {
            // Encryption is Mandatory unless the setting is exactly Optional, and the run's
            // timeout doubles as the connect timeout.
            opened = await sqlConnections.OpenAsync(new ConnectionTarget
            {
                Server = dataSource,
                Authentication = settings.Authentication == "SqlLogin" ? AuthenticationMode.SqlLogin : AuthenticationMode.Windows,
                UserName = settings.Authentication == "SqlLogin" ? settings.UserName : null,
                Password = run.Password,
                Encryption = settings.Encryption == "Optional" ? EncryptionMode.Optional : EncryptionMode.Mandatory,
                TrustServerCertificate = settings.TrustServerCertificate,
                ConnectTimeout = run.Timeout,
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException or AuthenticationException)
        {
            // Only these three exception kinds become a login failure; cancellation passes through
            // to RunAsync.
            return Failed(at, Elapsed(started), "Login på SQL Server fejlede: " + exception.Message, details);
        }

        // The opened connection is disposed when this block ends, on success and failure alike.
        await using (opened.ConfigureAwait(false))
        {
            // Login time is measured from the run's start, so it includes the query vetting and
            // everything before the connection opened.
            int loginMs = Elapsed(started);
            details.Add(new("Login tog", loginMs.ToString(CultureInfo.InvariantCulture) + " ms", false));

            try
            {
                // Command timeouts are whole seconds, rounded up and at least one: a 2.5-second
                // run timeout gives 3, a 0.2-second one gives 1.
                int timeoutSeconds = Math.Max(1, (int)Math.Ceiling(run.Timeout.TotalSeconds));
                if (!string.IsNullOrWhiteSpace(settings.Database))
                {
                    // The database switch runs before the transaction opens, so the query executes
                    // in that database; UseDatabaseSql quotes the name.
                    await ExecuteAsync(opened.Connection, UseDatabaseSql(settings.Database!), timeoutSeconds, cancellationToken).ConfigureAwait(false);
                }

                // The transaction opens before the query timer starts, so query time excludes the
                // USE and BEGIN statements.
                await ExecuteAsync(opened.Connection, BeginTransactionSql, timeoutSeconds, cancellationToken).ConfigureAwait(false);
                long queryStarted = time.GetTimestamp();
                int rows = 0;
                try
                {
                    await using DbCommand command = opened.Connection.CreateCommand();
                    command.CommandText = query;
                    command.CommandTimeout = timeoutSeconds;
                    await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // Rows are counted, never stored, and counting stops at MaxRows.
                        while (rows < MaxRows && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            rows++;
                        }
                    }
                    finally
                    {
                        // A query that returned more than the cap is stopped rather than
                        // drained: the saved count is a count, not an export.
                        if (rows == MaxRows)
                        {
                            // The test is rows == MaxRows, so a result of exactly MaxRows rows is
                            // cancelled too.
                            command.Cancel();
                        }

                        // Cancelling ends the batch; the reader may report that end by
                        // failing rather than finishing, and that is the intended outcome.
                        try { await reader.DisposeAsync().ConfigureAwait(false); } catch (DbException) when (rows == MaxRows) { }
                    }
                }
                finally
                {
                    // The rollback runs even after a failed or cancelled query, with
                    // CancellationToken.None so the run's cancellation cannot skip it; the
                    // @@TRANCOUNT guard makes it do nothing when no transaction is open.
                    await ExecuteAsync(opened.Connection, RollbackSql, timeoutSeconds, CancellationToken.None).ConfigureAwait(false);
                }

                // Query time spans from just after BEGIN TRANSACTION to the end of the rollback.
                int queryMs = (int)time.GetElapsedTime(queryStarted).TotalMilliseconds;
                int ms = Elapsed(started);
                details.Add(new("Forespørgsel tog", queryMs.ToString(CultureInfo.InvariantCulture) + " ms", false));
                details.Add(new("Rækker", rows.ToString(CultureInfo.InvariantCulture), false));
                return new()
                {
                    At = at,
                    Success = true,
                    DurationMs = ms,
                    Message = $"Login og forespørgsel lykkedes på {ms.ToString(CultureInfo.InvariantCulture)} ms (forespørgslen {queryMs.ToString(CultureInfo.InvariantCulture)} ms).",
                    Details = details,
                };
            }
            catch (DbException exception)
            {
                // A database error from USE, the query, reading or the rollback is reported as a
                // query failure, keeping the details gathered so far, including login time.
                return Failed(at, Elapsed(started), "Forespørgslen fejlede: " + exception.Message, details);
            }
        }
    }

    /// <summary>
    /// Runs a statement that returns no rows, with the same whole-second timeout as the query.
    /// </summary>
    private static async Task ExecuteAsync(DbConnection connection, string sql, int timeoutSeconds, CancellationToken cancellationToken)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = timeoutSeconds;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SyntheticCheckResult> DnsAsync(SyntheticCheckRun run, DateTimeOffset at, long started, CancellationToken cancellationToken)
    {
        string host = run.Settings.Host!;
        IPAddress[] addresses;
        try
        {
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException or ArgumentException)
        {
            // A lookup failure or an invalid host name becomes a failed result; cancellation is
            // left to RunAsync.
            return Failed(at, Elapsed(started), "Navnet " + host + " kunne ikke slås op: " + exception.Message);
        }

        int ms = Elapsed(started);
        List<string> resolved = addresses.Select(address => address.ToString()).ToList();
        List<SyntheticCheckDetail> details = new()
        {
            new("Navn", host, false),
            new("Adresser", resolved.Count == 0 ? "ingen" : string.Join(", ", resolved), false),
        };

        IReadOnlyList<string> expected = run.Settings.ExpectedAddresses;
        // An empty answer fails even when no addresses are expected.
        if (resolved.Count == 0)
        {
            return Failed(at, ms, "Navnet " + host + " gav ingen adresser.", details);
        }

        if (expected.Count > 0 && !resolved.Any(address => expected.Any(e => IPAddress.TryParse(e, out IPAddress? wanted) && wanted.ToString() == address)))
        {
            return Failed(at, ms, $"{host} peger på {string.Join(", ", resolved)}, forventede {string.Join(" eller ", expected)}.", details);
        }

        return new()
        {
            At = at,
            Success = true,
            DurationMs = ms,
            Message = host + " blev slået op på " + ms.ToString(CultureInfo.InvariantCulture) + " ms.",
            Details = details,
        };
    }

    // The port is tested first: when AOS is down there is no point starting a process just to
    // have the logon fail with a less clear error. The logon, when enabled, runs in a Windows
    // PowerShell process that loads the .NET Business Connector found on the agent's server.
    private async Task<SyntheticCheckResult> AxAsync(SyntheticCheckRun run, DateTimeOffset at, long started, CancellationToken cancellationToken)
    {
        SyntheticCheckSettings settings = run.Settings;
        string host = settings.Host!;
        // Without a configured port the default server port is used, and that same port builds the
        // default object-server string below.
        int port = settings.Port ?? SyntheticCheckSettings.DefaultAosPort;
        // An explicit object server is used only for the logon; the port test always targets host
        // and port.
        string objectServer = string.IsNullOrWhiteSpace(settings.ObjectServer)
            ? host + ":" + port.ToString(CultureInfo.InvariantCulture)
            : settings.ObjectServer.Trim();

        List<SyntheticCheckDetail> details = new()
        {
            new("AOS", host + ":" + port.ToString(CultureInfo.InvariantCulture), false),
        };

        (bool served, int portMs, string error) = await ConnectAsync(host, port, started, cancellationToken).ConfigureAwait(false);
        details.Add(new("AOS-port", served ? "svarer (" + portMs.ToString(CultureInfo.InvariantCulture) + " ms)" : "svarer ikke", false));
        if (!served)
        {
            // The failure duration is the time until the connect gave up, and the SocketText
            // sentence follows a fixed prefix.
            return Failed(at, portMs, "AOS-porten svarer ikke. " + error, details);
        }

        // With logon disabled, an open port counts as success but is flagged Partial, so it can be
        // told apart from a full logon.
        if (!settings.BusinessConnectorLogon)
        {
            return new()
            {
                At = at,
                Success = true,
                DurationMs = portMs,
                Partial = true,
                Details = details,
                Message = "AOS-porten svarer (" + portMs.ToString(CultureInfo.InvariantCulture) + " ms). Kun porten testes: logon gennem Business Connector er slået fra for tjekket.",
            };
        }

        // The installation is looked up only once the port has answered and logon is enabled.
        BusinessConnectorInstallation? installation = businessConnector.Find();
        if (installation is null)
        {
            // A missing installation is likewise a partial success rather than a failure, since
            // the port test passed.
            details.Add(new("Business Connector", "ikke installeret på agentens server", false));
            return new()
            {
                At = at,
                Success = true,
                DurationMs = portMs,
                Partial = true,
                Details = details,
                Message = "AOS-porten svarer (" + portMs.ToString(CultureInfo.InvariantCulture) + " ms). Kun porten er testet: .NET Business Connector (AX 2009/2012) er ikke installeret på agentens server, så et AX-logon kan ikke prøves.",
            };
        }

        details.Add(new("Business Connector", installation.Version + " (" + installation.Path + ")", false));
        details.Add(new("Object server", objectServer, true));
        if (!string.IsNullOrWhiteSpace(settings.Company))
        {
            details.Add(new("Firma", settings.Company!, false));
        }

        (string command, IReadOnlyList<string> arguments) = AxLogonClient.Command(installation, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Whatever the port needed has already been spent; the process gets the rest of the window.
        TimeSpan remaining = run.Timeout - time.GetElapsedTime(started);
        ProcessResult result;
        try
        {
            // The process gets whatever is left of the run's window, but never less than one
            // second: a 20-second timeout after 3 seconds of port test leaves 17, and after 19.5
            // seconds it still gets 1.
            result = await processes.RunAsync(command, arguments, AxLogonClient.Environment(installation, settings.Company, objectServer, settings.Configuration), remaining > TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Failing to start the process is a failed check that still carries the details
            // gathered so far.
            return Failed(at, Elapsed(started), "Windows PowerShell til Business Connector kunne ikke startes: " + exception.Message, details);
        }

        (bool success, int? logonMs, string message) = AxLogonClient.Parse(result, installation);
        // A logon time is listed only when the parsed output reported one.
        if (logonMs is int reportedLogonMs)
        {
            details.Add(new("Logon tog", reportedLogonMs.ToString(CultureInfo.InvariantCulture) + " ms", false));
        }

        // On success the message prefers the logon time reported by the process and otherwise uses
        // this total; on failure the parser's message is used as it stands.
        int total = Elapsed(started);
        return new()
        {
            At = at,
            Success = success,
            DurationMs = total,
            Message = success
                ? "AOS-porten svarer, og logon i AX lykkedes på " + (logonMs ?? total).ToString(CultureInfo.InvariantCulture) + " ms."
                : message,
            Details = details,
        };
    }
}
