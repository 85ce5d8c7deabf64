// Stand-in for SQL Server: one client connection, from PRELOGIN and LOGIN7 to the requests that follow ([MS-TDS] 2.2, 3.3).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>
/// Serves one client connection. It answers PRELOGIN, checks LOGIN7 against the host's single login
/// and opens an engine session. It then reads messages in a loop and runs each batch, RPC or
/// transaction manager request on a worker task, while a further read waits for an attention that
/// cancels that request. Each response is built as a token stream and cut into packets of the
/// negotiated size. ENVCHANGE tokens go out only when the session's database or transaction differs
/// from what the client was last told.
/// </summary>
internal sealed class TdsConnection(TcpClient client, SqlServerHost host)
{
    // Packet types ([MS-TDS] 2.2.3.1.1) and status bits (2.2.3.1.2).
    const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    const byte EndOfMessage = 0x01, IgnoreMessage = 0x02, ResetConnection = 0x08, ResetConnectionSkipTran = 0x10;
    const int InitialPacketSize = 4096;

    // The version reported in PRELOGIN and LOGINACK: SQL Server 2022.
    const byte VersionMajor = 16, VersionMinor = 0;
    /// <summary>
    /// PRELOGIN and LOGINACK always report 16.0.1000 from these constants, whereas SQL Server
    /// reports the build it is running.
    /// </summary>
    const ushort VersionBuild = 1000;

    /// <summary>Procedures SqlClient names by id in an RPC request ([MS-TDS] 2.2.6.6).</summary>
    static readonly string[] WellKnownProcedures =
    [
        "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec", "sp_cursorunprepare",
        "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec",
        "sp_prepexecrpc", "sp_unprepare",
    ];

    sealed record Message(byte Type, byte Status, byte[] Payload);

    readonly NetworkStream stream = client.GetStream();
    int packetSize = InitialPacketSize;
    ISqlSession? session;

    // What the client was last told of the session's database and transaction.
    string reportedDatabase = "";
    long reportedTransaction;

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            if (await LoginAsync(stop))
                await ServeAsync(stop);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidDataException)
        {
            // The client went away or broke the protocol, or the listener is stopping.
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"SQL Server stand-in: connection ended by {e}");
        }
        finally
        {
            client.Dispose();
            try
            {
                session?.Dispose();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"SQL Server stand-in: session {session?.SessionId} failed to close: {e}");
            }
        }
    }

    async Task<bool> LoginAsync(CancellationToken stop)
    {
        if ((await ReadAsync(stop))?.Type != PreLogin)
            return false;
        await SendAsync(PreLoginResponse(), stop);
        if (await ReadAsync(stop) is not { Type: Login7 } login)
            return false;
        var response = Login(login.Payload, out int negotiatedSize);
        await SendAsync(response, stop);
        packetSize = negotiatedSize;
        return session is not null;
    }

    /// <summary>PRELOGIN reply: version, ENCRYPT_NOT_SUP (no TLS at all), no instance, no thread id, MARS off.</summary>
    static byte[] PreLoginResponse()
    {
        byte[][] options = [[VersionMajor, VersionMinor, VersionBuild >> 8, VersionBuild & 0xFF, 0, 0], [2], [0], [], [0]];
        var header = new List<byte>();
        var data = new List<byte>();
        for (int i = 0; i < options.Length; i++)
        {
            int offset = options.Length * 5 + 1 + data.Count;
            header.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            data.AddRange(options[i]);
        }
        return [.. header, 0xFF, .. data];
    }

    /// <summary>Checks the LOGIN7 credentials, opens the session and builds the reply; on failure the
    /// reply carries the errors and <see cref="session"/> stays null.</summary>
    byte[] Login(byte[] p, out int negotiatedSize)
    {
        string Field(int at) =>
            Encoding.Unicode.GetString(p, BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2)) * 2);

        var response = new TdsResponse(packetSize);
        string user = Field(40);
        int requested = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        negotiatedSize = requested is >= 512 and <= 32767 ? requested : InitialPacketSize;
        try
        {
            if ((p[25] & 0x80) != 0) // fIntSecurity
                throw new SqlErrorException(18452, 14, 1,
                    "Login failed. The SQL Server stand-in accepts SQL Server logins only, not integrated (Windows) authentication.");
            if (!string.Equals(user, host.Login, StringComparison.OrdinalIgnoreCase) || Password(p) != host.Password)
                throw new SqlErrorException(18456, 14, 1, $"Login failed for user '{user}'.");
            string database = Field(68);
            session = host.Engine.OpenSession(new SqlLogin(user, database.Length == 0 ? null : database, Field(36), Field(48), Field(60)));
        }
        catch (SqlErrorException e)
        {
            response.Message(new SqlMessage(e.Number, e.Severity, e.State, e.Message));
            if (e.Number is not (18456 or 18452))
                response.Message(new SqlMessage(18456, 14, 1, $"Login failed for user '{user}'."));
            response.DoneToken(TdsResponse.Done, TdsResponse.DoneError);
            return response.Finish(TdsResponse.Done);
        }
        reportedDatabase = session.Database;
        response.EnvChange(TdsResponse.EnvDatabase, session.Database, "");
        response.EnvChange(TdsResponse.EnvCollation, TdsTypes.Collation, []);
        response.EnvChange(TdsResponse.EnvLanguage, "us_english", "");
        response.LoginAck(VersionMajor, VersionMinor, VersionBuild);
        response.EnvChange(TdsResponse.EnvPacketSize, negotiatedSize.ToString(), InitialPacketSize.ToString());
        return response.Finish(TdsResponse.Done);
    }

    /// <summary>The LOGIN7 password: each byte XORed with 0xA5 after swapping its nibbles ([MS-TDS] 2.2.6.4).</summary>
    static string Password(byte[] p)
    {
        var bytes = p.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(44)), BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(46)) * 2).ToArray();
        for (int i = 0; i < bytes.Length; i++)
        {
            int b = bytes[i] ^ 0xA5;
            bytes[i] = (byte)((b << 4) | (b >> 4));
        }
        return Encoding.Unicode.GetString(bytes);
    }

    /// <summary>Runs requests one at a time while reading on, so that an attention can cancel the running one.</summary>
    async Task ServeAsync(CancellationToken stop)
    {
        var next = ReadAsync(stop);
        while (await next is { } request)
        {
            next = ReadAsync(stop);
            if ((request.Status & IgnoreMessage) != 0)
                continue;
            if (request.Type == Attention)
            {
                // Arrived after the request it meant had already been answered.
                await SendAsync(AttentionReply(), stop);
                continue;
            }
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop);
            var work = Task.Run(() => Execute(request, cancel.Token), CancellationToken.None);
            bool attention = false;
            byte[] response;
            try
            {
                while (await Task.WhenAny(work, next) != work)
                {
                    // Without MARS the only message a client sends during a request is an attention.
                    if (await next is not { Type: Attention })
                        return;
                    attention = true;
                    cancel.Cancel();
                    next = ReadAsync(stop);
                }
                if (attention)
                    await Settle(work);
                response = attention ? AttentionReply() : await work;
            }
            finally
            {
                cancel.Cancel();
                await Settle(work);
            }
            await SendAsync(response, stop);
        }
    }

    static async Task Settle(Task task)
    {
        try
        {
            await task;
        }
        catch
        {
            // Cancelled or failed on purpose: what it would have answered is not sent.
        }
    }

    byte[] AttentionReply()
    {
        var response = new TdsResponse(packetSize);
        ReportChanges(response, TdsResponse.EnvRollbackTransaction);
        response.DoneToken(TdsResponse.Done, TdsResponse.DoneAttention);
        return response.Finish(TdsResponse.Done);
    }

    byte[] Execute(Message request, CancellationToken cancellationToken)
    {
        var s = session!;
        var response = new TdsResponse(packetSize);
        byte end = request.Type == Rpc ? TdsResponse.DoneProc : TdsResponse.Done;
        byte ended = TdsResponse.EnvCommitTransaction;
        try
        {
            if ((request.Status & (ResetConnection | ResetConnectionSkipTran)) != 0)
            {
                s.Reset();
                response.EnvChange(TdsResponse.EnvResetAck, [], []);
            }
            var reader = new BinaryReader(new MemoryStream(request.Payload));
            reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS: the transaction descriptor names the one session transaction
            switch (request.Type)
            {
                case SqlBatch:
                    int at = (int)reader.BaseStream.Position;
                    var outputs = s.ExecuteBatch(Encoding.Unicode.GetString(request.Payload, at, request.Payload.Length - at), cancellationToken);
                    Write(response, outputs, TdsResponse.Done, []);
                    break;
                case Rpc:
                    ExecuteRpc(reader, response, cancellationToken);
                    break;
                case TransactionManager:
                    ended = Transaction(reader, response);
                    break;
                default:
                    throw new SqlErrorException(40000, 16, 1, $"TDS message type {request.Type} is not supported by the SQL Server stand-in.");
            }
        }
        catch (SqlErrorException e)
        {
            response.Message(new SqlMessage(e.Number, e.Severity, e.State, e.Message));
            response.DoneToken(end, TdsResponse.DoneError);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.Error.WriteLine($"SQL Server stand-in: request failed: {e}");
            response.Message(new SqlMessage(50000, 16, 1, $"The SQL Server stand-in failed: {e.Message}"));
            response.DoneToken(end, TdsResponse.DoneError);
        }
        ReportChanges(response, response.HasError ? TdsResponse.EnvRollbackTransaction : ended);
        return response.Finish(end);
    }

    static string ReadUnicode(BinaryReader reader, int characters) => Encoding.Unicode.GetString(reader.ReadBytes(characters * 2));

    /// <summary>One or more RPC requests ([MS-TDS] 2.2.6.6), each answered with its outputs, RETURNSTATUS,
    /// RETURNVALUE tokens and DONEPROC.</summary>
    void ExecuteRpc(BinaryReader reader, TdsResponse response, CancellationToken cancellationToken)
    {
        var stream = reader.BaseStream;
        do
        {
            int nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? WellKnownProcedures.ElementAtOrDefault(reader.ReadUInt16()) ?? "" : ReadUnicode(reader, nameLength);
            reader.ReadUInt16(); // option flags: recompile and metadata hints change nothing here
            var parameters = new List<SqlParameterValue>();
            while (stream.Position < stream.Length)
            {
                byte length = reader.ReadByte();
                if (length is 0xFF or 0xFE) // BatchFlag or NoExecFlag: another request follows
                    break;
                string name = ReadUnicode(reader, length);
                byte status = reader.ReadByte();
                var type = TdsTypes.ReadTypeInfo(reader, out var format);
                parameters.Add(new SqlParameterValue(name, type, TdsTypes.ReadValue(reader, type, format), (status & 1) != 0));
            }
            var returns = new List<SqlReturnValue>();
            Write(response, session!.ExecuteRpc(procedure, parameters, cancellationToken), TdsResponse.DoneInProc, returns);
            // The RETURNSTATUS token is always 0 in this stub, whereas SQL Server sends the value
            // the procedure returned.
            response.ReturnStatus(0);
            foreach (var value in returns)
            {
                string name = "@" + value.Name.TrimStart('@');
                int ordinal = parameters.FindIndex(p => string.Equals(p.Name.TrimStart('@'), name[1..], StringComparison.OrdinalIgnoreCase));
                response.ReturnValue((ushort)Math.Max(ordinal, 0), name, value.Type, value.Value);
            }
            response.DoneToken(TdsResponse.DoneProc, response.HasError ? TdsResponse.DoneError : (ushort)0);
        }
        while (stream.Position < stream.Length);
    }

    static void Write(TdsResponse response, IReadOnlyList<SqlOutput> outputs, byte done, List<SqlReturnValue> returns)
    {
        foreach (var output in outputs)
        {
            switch (output)
            {
                case SqlResultSet set:
                    response.ResultSet(set);
                    response.DoneToken(done, TdsResponse.DoneCount, TdsResponse.SelectCommand, set.Rows.Count);
                    break;
                case SqlRowCount count:
                    // Every row count is tagged with the INSERT command code, whatever statement
                    // produced it, whereas SQL Server puts the code of the statement that ran,
                    // such as UPDATE or DELETE, in the DONE token.
                    response.DoneToken(done, TdsResponse.DoneCount, TdsResponse.InsertCommand, count.Count);
                    break;
                case SqlMessage message:
                    response.Message(message);
                    if (message.Severity > 10)
                        response.DoneToken(done, TdsResponse.DoneError);
                    break;
                case SqlReturnValue value:
                    returns.Add(value);
                    break;
            }
        }
    }

    /// <summary>Transaction manager request ([MS-TDS] 2.2.6.9): begin, commit or roll back the session's
    /// transaction, optionally beginning the next. Returns how a transaction that ended is reported.</summary>
    byte Transaction(BinaryReader reader, TdsResponse response)
    {
        var s = session!;
        byte ended = TdsResponse.EnvCommitTransaction;
        ushort kind = reader.ReadUInt16();
        if (kind == 5) // TM_BEGIN_XACT; isolation level and name follow and are not used
            s.BeginTransaction();
        else if (kind is 7 or 8 && ReadUnicode(reader, reader.ReadByte()).Length == 0) // TM_COMMIT_XACT, TM_ROLLBACK_XACT
        {
            if (kind == 7)
                s.CommitTransaction();
            else
                s.RollbackTransaction();
            ended = kind == 7 ? TdsResponse.EnvCommitTransaction : TdsResponse.EnvRollbackTransaction;
            if ((reader.ReadByte() & 1) != 0) // fBeginXact: begin the next one
            {
                ReportChanges(response, ended);
                s.BeginTransaction();
            }
        }
        else // a savepoint name, TM_SAVE_XACT or a distributed transaction request
            throw new SqlErrorException(8501, 16, 1,
                "Distributed transactions and savepoints are not supported by the SQL Server stand-in.");
        response.DoneToken(TdsResponse.Done, 0);
        return ended;
    }

    /// <summary>ENVCHANGE tokens for what a request changed: the database (USE, reset) and the transaction
    /// (BEGIN/COMMIT/ROLLBACK in a batch or a transaction manager request).</summary>
    void ReportChanges(TdsResponse response, byte ended)
    {
        var s = session!;
        if (s.Database != reportedDatabase)
        {
            response.EnvChange(TdsResponse.EnvDatabase, s.Database, reportedDatabase);
            reportedDatabase = s.Database;
        }
        long transaction = s.TransactionDescriptor;
        if (transaction == reportedTransaction)
            return;
        if (reportedTransaction != 0)
            response.EnvChange(ended, [], BitConverter.GetBytes(reportedTransaction));
        if (transaction != 0)
            response.EnvChange(TdsResponse.EnvBeginTransaction, BitConverter.GetBytes(transaction), []);
        reportedTransaction = transaction;
    }

    /// <summary>Reads one message, reassembling its packets; null when the client has closed the connection.</summary>
    async Task<Message?> ReadAsync(CancellationToken stop)
    {
        var header = new byte[8];
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        try
        {
            for (bool first = true; ; first = false)
            {
                await stream.ReadExactlyAsync(header, stop);
                int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (length < header.Length)
                    throw new InvalidDataException("TDS packet shorter than its header.");
                var body = new byte[length - header.Length];
                await stream.ReadExactlyAsync(body, stop);
                payload.Write(body);
                if (first)
                    (type, status) = (header[0], header[1]);
                if ((header[1] & EndOfMessage) != 0)
                    return new Message(type, (byte)(status | header[1]), payload.ToArray());
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException)
        {
            return null;
        }
    }

    /// <summary>Sends a message cut into packets of the negotiated size.</summary>
    async Task SendAsync(byte[] message, CancellationToken stop)
    {
        int chunk = packetSize - 8;
        var packet = new byte[packetSize];
        for (int at = 0, id = 1; at < message.Length || id == 1; at += chunk, id++)
        {
            int size = Math.Min(chunk, message.Length - at);
            packet[0] = Reply;
            packet[1] = at + size == message.Length ? EndOfMessage : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(size + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)(session?.SessionId ?? 0));
            packet[6] = (byte)id;
            message.AsSpan(at, size).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet.AsMemory(0, size + 8), stop);
        }
    }
}
