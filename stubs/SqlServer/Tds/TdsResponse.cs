// Stand-in for SQL Server: the tokens of one server response ([MS-TDS] 2.2.7), before they are cut into packets.
using System.Text;

namespace SqlServerStandIn.Tds;

internal sealed class TdsResponse
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort SelectCommand = 0xC1, InsertCommand = 0xC3;
    public const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7,
        EnvBeginTransaction = 8, EnvCommitTransaction = 9, EnvRollbackTransaction = 10, EnvResetAck = 18;

    static readonly string ServerName = Environment.MachineName;

    readonly MemoryStream buffer = new();
    readonly BinaryWriter w;

    /// <summary>The DONE token of the last statement, held back until it is known whether more follows.</summary>
    (byte Token, ushort Status, ushort Command, long Count)? pending;

    readonly int packetData;

    /// <param name="packetSize">The negotiated packet size the response will be cut into.</param>
    public TdsResponse(int packetSize)
    {
        w = new BinaryWriter(buffer);
        packetData = packetSize - 8;
    }

    /// <summary>Whether an ERROR token was written.</summary>
    public bool HasError { get; private set; }

    public void DoneToken(byte token, ushort status, ushort command = 0, long count = 0)
    {
        FlushDone();
        pending = (token, status, command, count);
    }

    /// <summary>Writes the held DONE token with DONE_MORE: something follows it.</summary>
    public void FlushDone()
    {
        if (pending is not { } done)
            return;
        WriteDone(done.Token, (ushort)(done.Status | DoneMore), done.Command, done.Count);
        pending = null;
    }

    /// <summary>The whole response: the held DONE token (or a plain one of the given kind) ends it, without DONE_MORE.</summary>
    public byte[] Finish(byte token)
    {
        var done = pending ?? (token, (ushort)0, (ushort)0, 0L);
        WriteDone(done.Token, (ushort)(done.Status & ~DoneMore), done.Command, done.Count);
        pending = null;
        w.Flush();
        return buffer.ToArray();
    }

    void WriteDone(byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    /// <summary>A token whose body is preceded by its length in two bytes.</summary>
    void Token(byte token, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        using (var writer = new BinaryWriter(content, Encoding.Unicode, leaveOpen: true))
            body(writer);
        w.Write(token);
        w.Write((ushort)content.Length);
        w.Write(content.GetBuffer(), 0, (int)content.Length);
    }

    static void BVarChar(BinaryWriter writer, string text)
    {
        text = text.Length > 255 ? text[..255] : text;
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Token(0xE3, b =>
    {
        b.Write(type);
        BVarChar(b, newValue);
        BVarChar(b, oldValue);
    });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, b =>
    {
        b.Write(type);
        b.Write((byte)newValue.Length);
        b.Write(newValue);
        b.Write((byte)oldValue.Length);
        b.Write(oldValue);
    });

    /// <summary>LOGINACK: SQL interface, TDS 7.4, program name and server version.</summary>
    public void LoginAck(byte major, byte minor, ushort build) => Token(0xAD, b =>
    {
        b.Write((byte)1);
        b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(b, "Microsoft SQL Server");
        b.Write(new[] { major, minor, (byte)(build >> 8), (byte)build });
    });

    /// <summary>ERROR (severity above 10) or INFO token.</summary>
    public void Message(SqlMessage message)
    {
        FlushDone();
        HasError |= message.Severity > 10;
        string text = message.Text.Length > 4000 ? message.Text[..4000] : message.Text;
        Token(message.Severity > 10 ? (byte)0xAA : (byte)0xAB, b =>
        {
            b.Write(message.Number);
            b.Write(message.State);
            b.Write(message.Severity);
            b.Write((ushort)text.Length);
            b.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(b, ServerName);
            BVarChar(b, message.Procedure ?? "");
            b.Write(message.LineNumber);
        });
    }

    /// <summary>COLMETADATA and one ROW token a row.</summary>
    public void ResultSet(SqlResultSet set)
    {
        FlushDone();
        if (set.Columns.Count == 0)
            return;
        var types = set.Columns.Select((c, i) => TdsTypes.Describe(c.Type, set.Rows.Select(row => row[i]))).ToArray();
        var nullable = set.Columns.Select((c, i) => c.Nullable || set.Rows.Any(row => row[i] is null or DBNull)).ToArray();
        var fixedForm = types.Select((t, i) => !nullable[i] && TdsTypes.HasFixedForm(t.Kind)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.Write(0u); // user type
            w.Write(nullable[i] ? (ushort)1 : (ushort)0);
            TdsTypes.WriteTypeInfo(w, types[i], fixedForm[i]);
            BVarChar(w, set.Columns[i].Name);
        }
        foreach (var row in set.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
                TdsTypes.WriteValue(w, types[i], row[i], packetData, fixedForm[i]);
        }
    }

    public void ReturnStatus(int status)
    {
        FlushDone();
        w.Write((byte)0x79);
        w.Write(status);
    }

    /// <summary>RETURNVALUE of an output parameter.</summary>
    public void ReturnValue(ushort ordinal, string name, SqlType type, object? value)
    {
        FlushDone();
        type = TdsTypes.Describe(type, [value]);
        w.Write((byte)0xAC);
        w.Write(ordinal);
        BVarChar(w, name);
        w.Write((byte)1); // output parameter
        w.Write(0u); // user type
        w.Write((ushort)1); // nullable
        TdsTypes.WriteTypeInfo(w, type);
        TdsTypes.WriteValue(w, type, value, packetData);
    }
}
