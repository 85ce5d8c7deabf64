// Stand-in for SQL Server: TYPE_INFO and values on the wire for every SqlKind ([MS-TDS] 2.2.5.4 to 2.2.5.5).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>How the length of a value is given on the wire.</summary>
internal enum TdsValueFormat { ByteLength, UShortLength, LongLength, Plp, Variant }

internal static class TdsTypes
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case, kana and width; sort id 52.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
    static readonly DateTime SqlBaseDate = new(1900, 1, 1);
    const int MaxShortBytes = 8000;

    /// <summary>TDS data type codes: the nullable forms this listener writes and reads, the fixed forms
    /// found inside sql_variant, and the long forms SqlClient uses for long statements.</summary>
    static class Code
    {
        public const byte Guid = 0x24, IntN = 0x26, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
            BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Xml = 0xF1, Variant = 0x62, Image = 0x22, Text = 0x23, NText = 0x63,
            Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTime4 = 0x3A, Flt4 = 0x3B, Money8 = 0x3C,
            DateTime8 = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F;
    }

    static bool IsText(SqlKind kind) => kind is SqlKind.Char or SqlKind.VarChar or SqlKind.NChar or SqlKind.NVarChar;

    static bool IsShort(SqlKind kind) => IsText(kind) || kind is SqlKind.Binary or SqlKind.VarBinary;

    static bool HasScale(SqlKind kind) => kind is SqlKind.Time or SqlKind.DateTime2 or SqlKind.DateTimeOffset;

    static int Unit(SqlKind kind) => kind is SqlKind.NChar or SqlKind.NVarChar ? 2 : 1;

    static SqlKind Variable(SqlKind kind) => kind switch
    {
        SqlKind.Char => SqlKind.VarChar, SqlKind.NChar => SqlKind.NVarChar, SqlKind.Binary => SqlKind.VarBinary, _ => kind,
    };

    static bool IsPlp(SqlType type) => type.Kind == SqlKind.Xml || (type.Length == SqlType.Max && IsShort(type.Kind));

    static TdsValueFormat FormatOf(SqlType type) =>
        IsPlp(type) ? TdsValueFormat.Plp
        : IsShort(type.Kind) ? TdsValueFormat.UShortLength
        : type.Kind == SqlKind.SqlVariant ? TdsValueFormat.Variant
        : TdsValueFormat.ByteLength;

    static byte FixedSize(SqlKind kind) => kind switch
    {
        SqlKind.Bit or SqlKind.TinyInt => 1,
        SqlKind.SmallInt => 2,
        SqlKind.Int or SqlKind.Real or SqlKind.SmallMoney or SqlKind.SmallDateTime => 4,
        SqlKind.UniqueIdentifier => 16,
        _ => 8,
    };

    static byte DecimalSize(byte precision) => precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

    static int TimeSize(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    static byte NullableCode(SqlKind kind) => kind switch
    {
        SqlKind.Bit => Code.BitN,
        SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int or SqlKind.BigInt => Code.IntN,
        SqlKind.Real or SqlKind.Float => Code.FltN,
        SqlKind.Money or SqlKind.SmallMoney => Code.MoneyN,
        SqlKind.DateTime or SqlKind.SmallDateTime => Code.DateTimeN,
        SqlKind.UniqueIdentifier => Code.Guid,
        SqlKind.Decimal => Code.DecimalN,
        SqlKind.Date => Code.DateN,
        SqlKind.Time => Code.TimeN,
        SqlKind.DateTime2 => Code.DateTime2N,
        SqlKind.DateTimeOffset => Code.DateTimeOffsetN,
        SqlKind.Char => Code.BigChar,
        SqlKind.VarChar => Code.BigVarChar,
        SqlKind.NChar => Code.NChar,
        SqlKind.NVarChar => Code.NVarChar,
        SqlKind.Binary => Code.BigBinary,
        SqlKind.VarBinary => Code.BigVarBinary,
        SqlKind.Xml => Code.Xml,
        _ => Code.Variant,
    };

    /// <summary>The base type code of a value inside sql_variant: fixed-length forms where SQL Server uses them.</summary>
    static byte VariantCode(SqlKind kind) => kind switch
    {
        SqlKind.Bit => Code.Bit,
        SqlKind.TinyInt => Code.Int1,
        SqlKind.SmallInt => Code.Int2,
        SqlKind.Int => Code.Int4,
        SqlKind.BigInt => Code.Int8,
        SqlKind.Real => Code.Flt4,
        SqlKind.Float => Code.Flt8,
        SqlKind.Money => Code.Money8,
        SqlKind.SmallMoney => Code.Money4,
        SqlKind.DateTime => Code.DateTime8,
        SqlKind.SmallDateTime => Code.DateTime4,
        _ => NullableCode(kind),
    };

    static SqlKind KindOf(byte code, int size) => code switch
    {
        Code.IntN => size switch { 1 => SqlKind.TinyInt, 2 => SqlKind.SmallInt, 4 => SqlKind.Int, _ => SqlKind.BigInt },
        Code.Int1 => SqlKind.TinyInt,
        Code.Int2 => SqlKind.SmallInt,
        Code.Int4 => SqlKind.Int,
        Code.Int8 => SqlKind.BigInt,
        Code.BitN or Code.Bit => SqlKind.Bit,
        Code.FltN => size == 4 ? SqlKind.Real : SqlKind.Float,
        Code.Flt4 => SqlKind.Real,
        Code.Flt8 => SqlKind.Float,
        Code.MoneyN => size == 4 ? SqlKind.SmallMoney : SqlKind.Money,
        Code.Money4 => SqlKind.SmallMoney,
        Code.Money8 => SqlKind.Money,
        Code.DateTimeN => size == 4 ? SqlKind.SmallDateTime : SqlKind.DateTime,
        Code.DateTime4 => SqlKind.SmallDateTime,
        Code.DateTime8 => SqlKind.DateTime,
        Code.Guid => SqlKind.UniqueIdentifier,
        Code.DecimalN or Code.NumericN => SqlKind.Decimal,
        Code.DateN => SqlKind.Date,
        Code.TimeN => SqlKind.Time,
        Code.DateTime2N => SqlKind.DateTime2,
        Code.DateTimeOffsetN => SqlKind.DateTimeOffset,
        Code.BigChar => SqlKind.Char,
        Code.BigVarChar or Code.Text => SqlKind.VarChar,
        Code.NChar => SqlKind.NChar,
        Code.NVarChar or Code.NText => SqlKind.NVarChar,
        Code.BigBinary => SqlKind.Binary,
        Code.BigVarBinary or Code.Image => SqlKind.VarBinary,
        Code.Xml => SqlKind.Xml,
        Code.Variant => SqlKind.SqlVariant,
        _ => throw new NotSupportedException($"TDS data type 0x{code:X2} is not supported by the SQL Server stand-in."),
    };

    /// <summary>The type a column or output parameter is described with: character and binary lengths grown
    /// to the longest value and made (max) past 8000 bytes, precision and scale within SQL Server's bounds.</summary>
    public static SqlType Describe(SqlType type, IEnumerable<object?> values)
    {
        if (type.Kind == SqlKind.Decimal)
        {
            byte precision = type.Precision is 0 or > 38 ? (byte)38 : type.Precision;
            return type with { Precision = precision, Scale = Math.Min(type.Scale, precision) };
        }
        if (HasScale(type.Kind))
            return type.Scale > 7 ? type with { Scale = 7 } : type;
        if (!IsShort(type.Kind))
            return type;
        if (type.Length == SqlType.Max)
            return type with { Kind = Variable(type.Kind) };
        int unit = Unit(type.Kind);
        long bytes = Math.Max((long)type.Length * unit, values.Select(v => ByteCount(v, unit)).DefaultIfEmpty(0).Max());
        if (bytes > MaxShortBytes)
            return type with { Kind = Variable(type.Kind), Length = SqlType.Max };
        return type with { Length = (int)Math.Max(bytes / unit, 1) };
    }

    static long ByteCount(object? value, int unit) => value switch
    {
        null or DBNull => 0,
        byte[] bytes => bytes.Length,
        _ => (long)Text(value).Length * unit,
    };

    /// <summary>Whether a NOT NULL column of this kind is sent in its fixed-length form, as SQL Server does;
    /// SqlClient reads a column flagged NOT NULL as that form.</summary>
    public static bool HasFixedForm(SqlKind kind) => kind is SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int
        or SqlKind.BigInt or SqlKind.Real or SqlKind.Float or SqlKind.Money or SqlKind.SmallMoney or SqlKind.DateTime or SqlKind.SmallDateTime;

    public static void WriteTypeInfo(BinaryWriter w, SqlType type, bool fixedForm = false)
    {
        if (fixedForm)
        {
            w.Write(VariantCode(type.Kind));
            return;
        }
        w.Write(NullableCode(type.Kind));
        if (type.Kind == SqlKind.Decimal)
        {
            w.Write(DecimalSize(type.Precision));
            w.Write(type.Precision);
            w.Write(type.Scale);
        }
        else if (HasScale(type.Kind))
            w.Write(type.Scale);
        else if (IsShort(type.Kind))
        {
            w.Write((ushort)(type.Length == SqlType.Max ? 0xFFFF : type.Length * Unit(type.Kind)));
            // Every character column and parameter is described here with the one fixed Latin1
            // collation, while SQL Server describes each column with its own collation.
            if (IsText(type.Kind))
                w.Write(Collation);
        }
        else if (type.Kind == SqlKind.Xml)
            w.Write((byte)0); // no schema collection
        else if (type.Kind == SqlKind.SqlVariant)
            w.Write(8016);
        else if (type.Kind != SqlKind.Date)
            w.Write(FixedSize(type.Kind));
    }

    /// <param name="packetData">The data bytes a packet holds: PLP chunks end where packets end.</param>
    public static void WriteValue(BinaryWriter w, SqlType type, object? value, int packetData, bool fixedForm = false)
    {
        if (fixedForm)
        {
            w.Write(Encode(type, value!));
            return;
        }
        var format = FormatOf(type);
        if (value is null or DBNull)
        {
            switch (format)
            {
                case TdsValueFormat.Plp: w.Write(ulong.MaxValue); break;
                case TdsValueFormat.UShortLength: w.Write(ushort.MaxValue); break;
                case TdsValueFormat.Variant: w.Write(0); break;
                default: w.Write((byte)0); break;
            }
            return;
        }
        var data = type.Kind == SqlKind.SqlVariant ? EncodeVariant(value) : Encode(type, value);
        switch (format)
        {
            case TdsValueFormat.Plp:
                w.Write((ulong)data.Length);
                WritePlpChunks(w, data, packetData);
                return;
            case TdsValueFormat.UShortLength: w.Write((ushort)data.Length); break;
            case TdsValueFormat.Variant: w.Write(data.Length); break;
            default: w.Write((byte)data.Length); break;
        }
        w.Write(data);
    }

    /// <summary>Writes PLP data in chunks that each end at or before the end of the packet they start in, then
    /// the terminator. SqlClient 6.1 reads the characters of a chunk in one copy from its receive buffer
    /// without heeding packet headers, so a chunk running on into the next packet is misread whenever that
    /// packet's start has already arrived (as it does without TLS).</summary>
    static void WritePlpChunks(BinaryWriter w, byte[] data, int packetData)
    {
        for (int at = 0; at < data.Length;)
        {
            long start = w.BaseStream.Position + 4;
            int room = packetData - (int)(start % packetData);
            int size = Math.Min(data.Length - at, room);
            if (size < data.Length - at && size > 1)
                size &= ~1; // whole characters where the packet allows
            w.Write(size);
            w.Write(data, at, size);
            at += size;
        }
        w.Write(0);
    }

    /// <summary>Reads the TYPE_INFO of an RPC parameter as SqlClient sends it.</summary>
    public static SqlType ReadTypeInfo(BinaryReader r, out TdsValueFormat format)
    {
        byte code = r.ReadByte();
        format = TdsValueFormat.ByteLength;
        switch (code)
        {
            case Code.DecimalN or Code.NumericN:
                r.ReadByte();
                return new SqlType(SqlKind.Decimal, 0, r.ReadByte(), r.ReadByte());
            case Code.DateN:
                return new SqlType(SqlKind.Date);
            case Code.TimeN or Code.DateTime2N or Code.DateTimeOffsetN:
                return new SqlType(KindOf(code, 0), Scale: r.ReadByte());
            case Code.IntN or Code.BitN or Code.FltN or Code.MoneyN or Code.DateTimeN or Code.Guid:
                return new SqlType(KindOf(code, r.ReadByte()));
            case Code.BigChar or Code.BigVarChar or Code.NChar or Code.NVarChar or Code.BigBinary or Code.BigVarBinary:
                var kind = KindOf(code, 0);
                int max = r.ReadUInt16();
                if (IsText(kind))
                    r.ReadBytes(Collation.Length);
                format = max == 0xFFFF ? TdsValueFormat.Plp : TdsValueFormat.UShortLength;
                return new SqlType(kind, max == 0xFFFF ? SqlType.Max : max / Unit(kind));
            case Code.Text or Code.NText or Code.Image:
                r.ReadInt32();
                if (code != Code.Image)
                    r.ReadBytes(Collation.Length);
                format = TdsValueFormat.LongLength;
                return new SqlType(KindOf(code, 0), SqlType.Max);
            case Code.Xml:
                if (r.ReadByte() != 0)
                {
                    r.ReadBytes(r.ReadByte() * 2); // database
                    r.ReadBytes(r.ReadByte() * 2); // owning schema
                    r.ReadBytes(r.ReadUInt16() * 2); // schema collection
                }
                format = TdsValueFormat.Plp;
                return new SqlType(SqlKind.Xml, SqlType.Max);
            case Code.Variant:
                r.ReadInt32();
                format = TdsValueFormat.Variant;
                return new SqlType(SqlKind.SqlVariant);
            default:
                // Other type codes, such as those of table-valued parameters and CLR user-defined
                // types, make this stub throw, while SQL Server accepts them.
                throw new NotSupportedException($"TDS data type 0x{code:X2} is not supported by the SQL Server stand-in.");
        }
    }

    public static object? ReadValue(BinaryReader r, SqlType type, TdsValueFormat format)
    {
        byte[]? data;
        switch (format)
        {
            case TdsValueFormat.ByteLength:
                int size = r.ReadByte();
                data = size == 0 ? null : r.ReadBytes(size);
                break;
            case TdsValueFormat.UShortLength:
                int length = r.ReadUInt16();
                data = length == 0xFFFF ? null : r.ReadBytes(length);
                break;
            case TdsValueFormat.LongLength:
                int longLength = r.ReadInt32();
                data = longLength < 0 ? null : r.ReadBytes(longLength);
                break;
            case TdsValueFormat.Variant:
                int variantLength = r.ReadInt32();
                data = variantLength == 0 ? null : r.ReadBytes(variantLength);
                break;
            default:
                data = ReadPlp(r);
                break;
        }
        return data is null ? null : type.Kind == SqlKind.SqlVariant ? DecodeVariant(data) : Decode(type, data);
    }

    static byte[]? ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
            return null;
        var data = new MemoryStream();
        for (int chunk; (chunk = r.ReadInt32()) != 0;)
            data.Write(r.ReadBytes(chunk));
        return data.ToArray();
    }

    static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    static DateTime AsDateTime(object value) => value switch
    {
        DateTime dateTime => dateTime,
        DateTimeOffset offset => offset.DateTime,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
    };

    static byte[] Le(long value, int size)
    {
        var bytes = new byte[size];
        for (int i = 0; i < size; i++)
            bytes[i] = (byte)(value >> (8 * i));
        return bytes;
    }

    static long ReadLe(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        for (int i = bytes.Length - 1; i >= 0; i--)
            value = (value << 8) | bytes[i];
        return value;
    }

    static byte[] Date(DateTime value) => Le(value.Ticks / TimeSpan.TicksPerDay, 3);

    static byte[] Time(long ticks, byte scale) => Le(ticks / (long)Math.Pow(10, 7 - scale), TimeSize(scale));

    static DateTime ReadDate(ReadOnlySpan<byte> bytes) => new(ReadLe(bytes) * TimeSpan.TicksPerDay);

    static long ReadTime(ReadOnlySpan<byte> bytes, byte scale) => ReadLe(bytes) * (long)Math.Pow(10, 7 - scale);

    /// <summary>The bytes of a non-NULL value, without its length.</summary>
    static byte[] Encode(SqlType type, object value)
    {
        switch (type.Kind)
        {
            case SqlKind.Bit: return [Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? (byte)1 : (byte)0];
            case SqlKind.TinyInt: return [Convert.ToByte(value, CultureInfo.InvariantCulture)];
            case SqlKind.SmallInt: return BitConverter.GetBytes(Convert.ToInt16(value, CultureInfo.InvariantCulture));
            case SqlKind.Int: return BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture));
            case SqlKind.BigInt: return BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            case SqlKind.Real: return BitConverter.GetBytes(Convert.ToSingle(value, CultureInfo.InvariantCulture));
            case SqlKind.Float: return BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            case SqlKind.Decimal: return EncodeDecimal(Convert.ToDecimal(value, CultureInfo.InvariantCulture), type.Precision, type.Scale);
            case SqlKind.Money or SqlKind.SmallMoney:
                long money = (long)decimal.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10000m, MidpointRounding.AwayFromZero);
                return type.Kind == SqlKind.SmallMoney ? BitConverter.GetBytes((int)money) : [.. BitConverter.GetBytes((int)(money >> 32)), .. BitConverter.GetBytes((uint)money)];
            case SqlKind.Char or SqlKind.VarChar:
                return Ansi.GetBytes(type.Kind == SqlKind.Char ? Text(value).PadRight(type.Length) : Text(value));
            case SqlKind.NChar or SqlKind.NVarChar or SqlKind.Xml:
                return Encoding.Unicode.GetBytes(type.Kind == SqlKind.NChar ? Text(value).PadRight(type.Length) : Text(value));
            case SqlKind.Binary or SqlKind.VarBinary:
                var bytes = (byte[])value;
                return type.Kind == SqlKind.Binary && bytes.Length < type.Length ? [.. bytes, .. new byte[type.Length - bytes.Length]] : bytes;
            case SqlKind.Date: return Date(AsDateTime(value));
            case SqlKind.Time: return Time(((TimeSpan)value).Ticks, type.Scale);
            case SqlKind.DateTime: return EncodeDateTime(AsDateTime(value));
            case SqlKind.SmallDateTime:
                var rounded = AsDateTime(value).AddSeconds(30);
                return [.. Le((rounded.Date - SqlBaseDate).Days, 2), .. Le((int)rounded.TimeOfDay.TotalMinutes, 2)];
            case SqlKind.DateTime2:
                var dateTime = AsDateTime(value);
                return [.. Time(dateTime.TimeOfDay.Ticks, type.Scale), .. Date(dateTime)];
            case SqlKind.DateTimeOffset:
                var offset = value is DateTimeOffset o ? o : new DateTimeOffset(AsDateTime(value), TimeSpan.Zero);
                var utc = offset.UtcDateTime;
                return [.. Time(utc.TimeOfDay.Ticks, type.Scale), .. Date(utc), .. Le((long)offset.Offset.TotalMinutes, 2)];
            case SqlKind.UniqueIdentifier:
                return (value is Guid guid ? guid : Guid.Parse(Text(value))).ToByteArray();
            default:
                return EncodeVariant(value);
        }
    }

    static object Decode(SqlType type, byte[] b) => type.Kind switch
    {
        SqlKind.Bit => b[0] != 0,
        SqlKind.TinyInt => b[0],
        SqlKind.SmallInt => BinaryPrimitives.ReadInt16LittleEndian(b),
        SqlKind.Int => BinaryPrimitives.ReadInt32LittleEndian(b),
        SqlKind.BigInt => BinaryPrimitives.ReadInt64LittleEndian(b),
        SqlKind.Real => BinaryPrimitives.ReadSingleLittleEndian(b),
        SqlKind.Float => BinaryPrimitives.ReadDoubleLittleEndian(b),
        SqlKind.Decimal => DecodeDecimal(b, type.Scale),
        SqlKind.Money => (((long)BinaryPrimitives.ReadInt32LittleEndian(b) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4))) / 10000m,
        SqlKind.SmallMoney => BinaryPrimitives.ReadInt32LittleEndian(b) / 10000m,
        SqlKind.Char or SqlKind.VarChar => Ansi.GetString(b),
        SqlKind.NChar or SqlKind.NVarChar => Encoding.Unicode.GetString(b),
        SqlKind.Xml => Encoding.Unicode.GetString(b).TrimStart('\uFEFF'), // SqlClient sends XML with a byte order mark
        SqlKind.Binary or SqlKind.VarBinary => b,
        SqlKind.Date => ReadDate(b),
        SqlKind.Time => new TimeSpan(ReadTime(b, type.Scale)),
        SqlKind.DateTime => SqlBaseDate.AddDays(BinaryPrimitives.ReadInt32LittleEndian(b))
            .AddTicks((long)(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond),
        SqlKind.SmallDateTime => SqlBaseDate.AddDays(ReadLe(b.AsSpan(0, 2))).AddMinutes(ReadLe(b.AsSpan(2, 2))),
        SqlKind.DateTime2 => ReadDate(b.AsSpan(b.Length - 3)).AddTicks(ReadTime(b.AsSpan(0, b.Length - 3), type.Scale)),
        SqlKind.DateTimeOffset => DecodeDateTimeOffset(b, type.Scale),
        SqlKind.UniqueIdentifier => new Guid(b),
        _ => DecodeVariant(b),
    };

    static byte[] EncodeDateTime(DateTime value)
    {
        int days = (value.Date - SqlBaseDate).Days;
        // 1/300 second units, rounded as SqlDateTime does.
        long time = (long)(value.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
        if (time >= 24 * 60 * 60 * 300)
        {
            days++;
            time = 0;
        }
        return [.. BitConverter.GetBytes(days), .. BitConverter.GetBytes((uint)time)];
    }

    static DateTimeOffset DecodeDateTimeOffset(byte[] b, byte scale)
    {
        var utc = ReadDate(b.AsSpan(b.Length - 5, 3)).AddTicks(ReadTime(b.AsSpan(0, b.Length - 5), scale));
        var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(b.Length - 2)));
        return new DateTimeOffset(utc + offset, offset);
    }

    /// <summary>Sign byte (1 positive) and the unsigned mantissa scaled to the column's scale, little-endian.</summary>
    static byte[] EncodeDecimal(decimal value, byte precision, byte scale)
    {
        value = decimal.Round(value, Math.Min((int)scale, 28), MidpointRounding.AwayFromZero);
        int[] bits = decimal.GetBits(value);
        var mantissa = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        mantissa *= BigInteger.Pow(10, scale - value.Scale);
        var bytes = new byte[DecimalSize(precision)];
        bytes[0] = value < 0 ? (byte)0 : (byte)1;
        if (!mantissa.TryWriteBytes(bytes.AsSpan(1), out _, isUnsigned: true))
            throw new OverflowException($"{value} does not fit decimal({precision},{scale}).");
        return bytes;
    }

    static decimal DecodeDecimal(byte[] b, byte scale)
    {
        var mantissa = new BigInteger(b.AsSpan(1), isUnsigned: true);
        // When the mantissa passes 96 bits or the scale passes 28, trailing digits are dropped
        // until the value fits a .NET decimal, while SQL Server keeps every digit of a decimal(38)
        // value.
        for (; scale > 28 || mantissa >= BigInteger.One << 96; scale--)
            mantissa /= 10;
        var magnitude = mantissa.ToByteArray(isUnsigned: true);
        Array.Resize(ref magnitude, 12);
        return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), b[0] == 0, scale);
    }

    /// <summary>sql_variant value: base type, property bytes, properties, data ([MS-TDS] 2.2.5.5.4).</summary>
    static byte[] EncodeVariant(object value)
    {
        var type = value switch
        {
            bool => new SqlType(SqlKind.Bit),
            byte => new SqlType(SqlKind.TinyInt),
            short => new SqlType(SqlKind.SmallInt),
            int => new SqlType(SqlKind.Int),
            long => new SqlType(SqlKind.BigInt),
            float => new SqlType(SqlKind.Real),
            double => new SqlType(SqlKind.Float),
            decimal d => new SqlType(SqlKind.Decimal, 0, 38, d.Scale),
            byte[] b => new SqlType(SqlKind.VarBinary, Math.Max(b.Length, 1)),
            DateTime => new SqlType(SqlKind.DateTime2, Scale: 7),
            DateTimeOffset => new SqlType(SqlKind.DateTimeOffset, Scale: 7),
            TimeSpan => new SqlType(SqlKind.Time, Scale: 7),
            Guid => new SqlType(SqlKind.UniqueIdentifier),
            _ => new SqlType(SqlKind.NVarChar, Math.Max(Text(value).Length, 1)),
        };
        byte[] properties = type.Kind switch
        {
            SqlKind.Decimal => [type.Precision, type.Scale],
            SqlKind.DateTime2 or SqlKind.DateTimeOffset or SqlKind.Time => [type.Scale],
            SqlKind.NVarChar => [.. Collation, .. Le(type.Length * 2, 2)],
            SqlKind.VarBinary => Le(type.Length, 2),
            _ => [],
        };
        return [VariantCode(type.Kind), (byte)properties.Length, .. properties, .. Encode(type, value)];
    }

    static object DecodeVariant(byte[] b)
    {
        byte code = b[0];
        int start = 2 + b[1];
        var kind = KindOf(code, b.Length - start);
        byte scale = kind == SqlKind.Decimal ? b[3] : HasScale(kind) ? b[2] : (byte)0;
        return Decode(new SqlType(kind, Scale: scale), b[start..]);
    }
}
