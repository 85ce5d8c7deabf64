// Stand-in for SQL Server: data types of the T-SQL engine: names, precedence, and the conversions SQL Server makes.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

internal static partial class SqlTypes
{
    public static readonly SqlType Int = new(SqlKind.Int);
    public static readonly SqlType BigInt = new(SqlKind.BigInt);
    public static readonly SqlType Bit = new(SqlKind.Bit);
    public static readonly SqlType TinyInt = new(SqlKind.TinyInt);
    public static readonly SqlType Float = new(SqlKind.Float);
    public static readonly SqlType DateTime = new(SqlKind.DateTime);
    public static readonly SqlType DateTime2 = new(SqlKind.DateTime2, Scale: 7);
    public static readonly SqlType DateTimeOffset = new(SqlKind.DateTimeOffset, Scale: 7);
    public static readonly SqlType Date = new(SqlKind.Date);
    public static readonly SqlType UniqueIdentifier = new(SqlKind.UniqueIdentifier);
    public static readonly SqlType NVarCharMax = new(SqlKind.NVarChar, SqlType.Max);
    public static readonly SqlType SysName = new(SqlKind.NVarChar, 128);

    public static SqlType NVarChar(int length) => new(SqlKind.NVarChar, length);
    public static SqlType Decimal(int precision, int scale) => new(SqlKind.Decimal, 0, (byte)precision, (byte)scale);

    public static bool IsString(SqlKind k) => k is SqlKind.Char or SqlKind.VarChar or SqlKind.NChar or SqlKind.NVarChar or SqlKind.Xml;
    public static bool IsUnicode(SqlKind k) => k is SqlKind.NChar or SqlKind.NVarChar or SqlKind.Xml;
    public static bool IsInteger(SqlKind k) => k is SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int or SqlKind.BigInt;
    public static bool IsExactNumeric(SqlKind k) => IsInteger(k) || k is SqlKind.Decimal or SqlKind.Money or SqlKind.SmallMoney;
    public static bool IsNumeric(SqlKind k) => IsExactNumeric(k) || k is SqlKind.Float or SqlKind.Real;
    public static bool IsDateTime(SqlKind k) => k is SqlKind.Date or SqlKind.Time or SqlKind.DateTime or SqlKind.SmallDateTime or SqlKind.DateTime2 or SqlKind.DateTimeOffset;

    /// <summary>SQL Server's data type precedence: the higher wins an implicit conversion.</summary>
    public static int Precedence(SqlKind k) => k switch
    {
        SqlKind.SqlVariant => 27, SqlKind.Xml => 26, SqlKind.DateTimeOffset => 25, SqlKind.DateTime2 => 24,
        SqlKind.DateTime => 23, SqlKind.SmallDateTime => 22, SqlKind.Date => 21, SqlKind.Time => 20,
        SqlKind.Float => 19, SqlKind.Real => 18, SqlKind.Decimal => 17, SqlKind.Money => 16, SqlKind.SmallMoney => 15,
        SqlKind.BigInt => 14, SqlKind.Int => 13, SqlKind.SmallInt => 12, SqlKind.TinyInt => 11, SqlKind.Bit => 10,
        SqlKind.UniqueIdentifier => 9, SqlKind.NVarChar => 8, SqlKind.NChar => 7, SqlKind.VarChar => 6, SqlKind.Char => 5,
        SqlKind.VarBinary => 4, SqlKind.Binary => 3, _ => 0,
    };

    /// <summary>The lower-case name SQL Server uses in messages.</summary>
    public static string Name(SqlKind k) => k switch
    {
        SqlKind.Decimal => "numeric",
        SqlKind.SqlVariant => "sql_variant",
        _ => k.ToString().ToLowerInvariant(),
    };


    public static SqlType Higher(SqlType a, SqlType b) => Precedence(b.Kind) > Precedence(a.Kind) ? b : a;

    /// <summary>The type SQL Server gives a CLR value that carries no declared type.</summary>
    public static SqlType OfValue(object? v) => v switch
    {
        null => Int,
        bool => Bit,
        byte => TinyInt,
        short => new SqlType(SqlKind.SmallInt),
        int => Int,
        long => BigInt,
        float => new SqlType(SqlKind.Real),
        double => Float,
        decimal d => Decimal(38, d.Scale),
        string s => s.Length > 4000 ? NVarCharMax : NVarChar(Math.Max(1, s.Length)),
        byte[] b => new SqlType(SqlKind.VarBinary, b.Length > 8000 ? SqlType.Max : Math.Max(1, b.Length)),
        System.DateTime => DateTime2,
        TimeSpan => new SqlType(SqlKind.Time, Scale: 7),
        System.DateTimeOffset => DateTimeOffset,
        Guid => UniqueIdentifier,
        _ => new SqlType(SqlKind.SqlVariant),
    };

    /// <summary>The type a ScriptDom data type reference names. Lengths left out take the CAST defaults (30) when
    /// <paramref name="castDefaults"/> is set and 1 otherwise, as SQL Server does.</summary>
    public static SqlType FromReference(DataTypeReference reference, bool castDefaults = false)
    {
        if (reference is SqlDataTypeReference sql)
        {
            var p = sql.Parameters;
            int Arg(int i, int fallback) => p.Count > i ? (p[i] is MaxLiteral ? SqlType.Max : int.Parse(p[i].Value, CultureInfo.InvariantCulture)) : fallback;
            var defaultLength = castDefaults ? 30 : 1;
            // text, ntext and image come back as varchar(max), nvarchar(max) and varbinary(max),
            // and rowversion or timestamp as binary(8). In SQL Server these stay types of their
            // own, with their own limits on use and, for rowversion, a value the server fills in.
            return sql.SqlDataTypeOption switch
            {
                SqlDataTypeOption.BigInt => BigInt,
                SqlDataTypeOption.Int => Int,
                SqlDataTypeOption.SmallInt => new SqlType(SqlKind.SmallInt),
                SqlDataTypeOption.TinyInt => TinyInt,
                SqlDataTypeOption.Bit => Bit,
                SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => Decimal(Arg(0, 18), Arg(1, 0)),
                SqlDataTypeOption.Money => new SqlType(SqlKind.Money, 0, 19, 4),
                SqlDataTypeOption.SmallMoney => new SqlType(SqlKind.SmallMoney, 0, 10, 4),
                SqlDataTypeOption.Float => Arg(0, 53) <= 24 ? new SqlType(SqlKind.Real) : Float,
                SqlDataTypeOption.Real => new SqlType(SqlKind.Real),
                SqlDataTypeOption.Char => new SqlType(SqlKind.Char, Arg(0, defaultLength)),
                SqlDataTypeOption.VarChar => new SqlType(SqlKind.VarChar, Arg(0, defaultLength)),
                SqlDataTypeOption.Text => new SqlType(SqlKind.VarChar, SqlType.Max),
                SqlDataTypeOption.NChar => new SqlType(SqlKind.NChar, Arg(0, defaultLength)),
                SqlDataTypeOption.NVarChar => new SqlType(SqlKind.NVarChar, Arg(0, defaultLength)),
                SqlDataTypeOption.NText => NVarCharMax,
                SqlDataTypeOption.Binary => new SqlType(SqlKind.Binary, Arg(0, defaultLength)),
                SqlDataTypeOption.VarBinary => new SqlType(SqlKind.VarBinary, Arg(0, defaultLength)),
                SqlDataTypeOption.Image => new SqlType(SqlKind.VarBinary, SqlType.Max),
                SqlDataTypeOption.Date => Date,
                SqlDataTypeOption.Time => new SqlType(SqlKind.Time, Scale: (byte)Arg(0, 7)),
                SqlDataTypeOption.DateTime => DateTime,
                SqlDataTypeOption.SmallDateTime => new SqlType(SqlKind.SmallDateTime),
                SqlDataTypeOption.DateTime2 => new SqlType(SqlKind.DateTime2, Scale: (byte)Arg(0, 7)),
                SqlDataTypeOption.DateTimeOffset => new SqlType(SqlKind.DateTimeOffset, Scale: (byte)Arg(0, 7)),
                SqlDataTypeOption.UniqueIdentifier => UniqueIdentifier,
                SqlDataTypeOption.Sql_Variant => new SqlType(SqlKind.SqlVariant),
                SqlDataTypeOption.Rowversion or SqlDataTypeOption.Timestamp => new SqlType(SqlKind.Binary, 8),
                _ => throw new SqlError(2715, 16, $"Column, parameter, or variable #1: Cannot find data type {sql.SqlDataTypeOption}.", ErrorScope.Batch, 6),
            };
        }
        if (reference is XmlDataTypeReference) return new SqlType(SqlKind.Xml, SqlType.Max);
        var name = reference.Name.BaseIdentifier.Value;
        if (name.Equals("sysname", StringComparison.OrdinalIgnoreCase)) return SysName;
        throw new SqlError(2715, 16, $"Column, parameter, or variable #1: Cannot find data type {name}.", ErrorScope.Batch, 6);
    }

    /// <summary>Converts a value to a type as CAST does (<paramref name="forStore"/> false: strings are cut to the length)
    /// or as storing into a column does (true: a string or binary value too long raises 8152).</summary>
    public static object? Convert(object? value, SqlType to, bool forStore = false)
    {
        if (value is null) return null;
        var from = OfValue(value);
        switch (to.Kind)
        {
            case SqlKind.Bit:
                return value switch
                {
                    bool b => b,
                    string s => ParseBit(s, from),
                    Guid or System.DateTime or System.DateTimeOffset or TimeSpan or byte[] => throw NotAllowed(from, to),
                    _ => ToDouble(value) != 0,
                };
            case SqlKind.TinyInt: return (byte)ToIntegerChecked(value, from, to, byte.MinValue, byte.MaxValue);
            case SqlKind.SmallInt: return (short)ToIntegerChecked(value, from, to, short.MinValue, short.MaxValue);
            case SqlKind.Int: return (int)ToIntegerChecked(value, from, to, int.MinValue, int.MaxValue);
            case SqlKind.BigInt: return ToIntegerChecked(value, from, to, long.MinValue, long.MaxValue);
            case SqlKind.Decimal:
            case SqlKind.Money:
            case SqlKind.SmallMoney:
                return ToDecimalChecked(value, from, to);
            case SqlKind.Float:
                return ToFloat(value, from, to);
            case SqlKind.Real:
                return (float)ToFloat(value, from, to);
            case SqlKind.Char:
            case SqlKind.VarChar:
            case SqlKind.NChar:
            case SqlKind.NVarChar:
            case SqlKind.Xml:
                {
                    var s = value as string ?? Format(value, from);
                    if (to.Length != SqlType.Max && to.Kind != SqlKind.Xml && s.Length > to.Length)
                    {
                        if (forStore && s.AsSpan(to.Length).Trim(' ').Length > 0) throw SqlError.Truncation();
                        s = s[..to.Length];
                    }
                    // Fixed-length char and nchar targets are padded only when storing, so
                    // CAST('a' AS char(5)) gives 'a' here, where SQL Server gives 'a' followed by
                    // four spaces.
                    if (forStore && to.Kind is SqlKind.Char or SqlKind.NChar && s.Length < to.Length) s = s.PadRight(to.Length);
                    return s;
                }
            case SqlKind.Binary:
            case SqlKind.VarBinary:
                {
                    // Only byte arrays, strings, GUIDs, int and long convert here. bit, tinyint,
                    // smallint, decimal and the other types throw 529, though SQL Server converts
                    // them. Non-Unicode text is encoded as Latin-1, where SQL Server uses the
                    // collation's code page.
                    var b = value switch
                    {
                        byte[] bytes => bytes,
                        string s => IsUnicode(from.Kind) ? Encoding.Unicode.GetBytes(s) : Encoding.Latin1.GetBytes(s),
                        Guid g => g.ToByteArray(),
                        int i => BigEndian(BitConverter.GetBytes(i)),
                        long l => BigEndian(BitConverter.GetBytes(l)),
                        _ => throw NotAllowed(from, to),
                    };
                    // Values longer than the target are cut on the right, and shorter ones are
                    // never padded. SQL Server cuts and pads numbers on the left and pads
                    // binary(n) with zero bytes, so CAST(257 AS binary(1)) gives 0x00 here and
                    // 0x01 there.
                    if (to.Length != SqlType.Max && b.Length > to.Length)
                    {
                        if (forStore) throw SqlError.Truncation();
                        b = b[..to.Length];
                    }
                    return b;
                }
            case SqlKind.Date:
                return ToDateTime(value, from, to).Date;
            case SqlKind.DateTime2:
                return RoundTicks(ToDateTime(value, from, to), to.Scale);
            case SqlKind.DateTime:
                return RoundToDateTime(ToDateTime(value, from, to));
            case SqlKind.SmallDateTime:
                {
                    var d = ToDateTime(value, from, to);
                    return new System.DateTime((d.Ticks + TimeSpan.TicksPerMinute / 2) / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute);
                }
            case SqlKind.DateTimeOffset:
                return value switch
                {
                    System.DateTimeOffset o => new System.DateTimeOffset(RoundTicks(o.DateTime, to.Scale), o.Offset),
                    string s => ParseDateTimeOffset(s, to.Scale),
                    _ => new System.DateTimeOffset(RoundTicks(ToDateTime(value, from, to), to.Scale), TimeSpan.Zero),
                };
            case SqlKind.Time:
                return value switch
                {
                    TimeSpan t => t,
                    System.DateTime d => d.TimeOfDay,
                    System.DateTimeOffset o => o.TimeOfDay,
                    string s => (ParseDate(s) ?? throw SqlError.DateConversion()).TimeOfDay,
                    _ => throw NotAllowed(from, to),
                };
            case SqlKind.UniqueIdentifier:
                return value switch
                {
                    Guid g => g,
                    string s => Guid.TryParse(s.Trim().Trim('{', '}'), out var g) ? g
                        : throw new SqlError(8169, 16, "Conversion failed when converting from a character string to uniqueidentifier.", ErrorScope.Batch, 2),
                    byte[] { Length: 16 } b => new Guid(b),
                    _ => throw NotAllowed(from, to),
                };
            default:
                return value;
        }
    }

    /// <summary>Converts for a comparison or an operator: the value goes to the higher-precedence type of the pair.</summary>
    public static object? ConvertImplicit(object? value, SqlType to)
    {
        if (value is null) return null;
        if (IsString(to.Kind)) return value as string ?? Format(value, OfValue(value));
        if (to.Kind is SqlKind.DateTime2 or SqlKind.Date or SqlKind.DateTime or SqlKind.SmallDateTime)
            return value is System.DateTime d ? d : ToDateTime(value, OfValue(value), to);
        return Convert(value, to);
    }

    private static SqlError NotAllowed(SqlType from, SqlType to) => SqlError.ExplicitConversion(Name(from.Kind), Name(to.Kind));

    private static byte[] BigEndian(byte[] b)
    {
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return b;
    }

    private static bool ParseBit(string s, SqlType from)
    {
        var t = s.Trim();
        if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)) return n != 0;
        throw SqlError.ConversionFailed(Name(from.Kind), s, "bit");
    }

    private static long ToIntegerChecked(object value, SqlType from, SqlType to, long min, long max)
    {
        long n;
        switch (value)
        {
            case bool b: n = b ? 1 : 0; break;
            case byte b: n = b; break;
            case short s: n = s; break;
            case int i: n = i; break;
            case long l: n = l; break;
            case decimal d:
                d = decimal.Truncate(d);
                if (d < min || d > max) throw SqlError.NumericOverflow(Name(from.Kind), Name(to.Kind));
                return (long)d;
            case double or float:
                {
                    var f = Math.Truncate(ToDouble(value));
                    if (f < min || f > max) throw SqlError.Overflow(Name(to.Kind));
                    return (long)f;
                }
            case string s:
                {
                    var t = s.Trim();
                    if (t.Length == 0) return 0;
                    if (!long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                        throw to.Kind == SqlKind.BigInt ? SqlError.ConvertError(Name(from.Kind), Name(to.Kind)) : SqlError.ConversionFailed(Name(from.Kind), s, Name(to.Kind));
                    if (n < min || n > max)
                        throw new SqlError(248, 16, $"The conversion of the {Name(from.Kind)} value '{s}' overflowed an {Name(to.Kind)} column. Use a larger integer column.", ErrorScope.Batch);
                    return n;
                }
            case System.DateTime when to.Kind != SqlKind.BigInt && from.Kind == SqlKind.DateTime:
                n = (long)Math.Floor(((System.DateTime)value - new System.DateTime(1900, 1, 1)).TotalDays + 0.5);
                break;
            default:
                throw NotAllowed(from, to);
        }
        if (n < min || n > max) throw SqlError.Overflow(Name(to.Kind));
        return n;
    }

    private static decimal ToDecimalChecked(object value, SqlType from, SqlType to)
    {
        decimal d;
        try
        {
            // NumberStyles.Float lets a string with an exponent, such as '1e2', become 100 here,
            // where SQL Server fails that conversion to decimal with error 8114.
            d = value switch
            {
                bool b => b ? 1 : 0,
                byte or short or int or long => System.Convert.ToDecimal(value, CultureInfo.InvariantCulture),
                decimal m => m,
                double or float => (decimal)ToDouble(value),
                string s => decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p
                    : throw SqlError.ConvertError(Name(from.Kind), Name(to.Kind)),
                _ => throw NotAllowed(from, to),
            };
        }
        catch (OverflowException)
        {
            throw SqlError.NumericOverflow(Name(from.Kind), Name(to.Kind));
        }
        var precision = to.Precision == 0 ? 18 : to.Precision;
        d = Math.Round(d, Math.Min((int)to.Scale, 28), MidpointRounding.AwayFromZero);
        var limit = (decimal)Math.Pow(10, Math.Min(precision - to.Scale, 28));
        if (Math.Abs(d) >= limit && precision - to.Scale < 29) throw SqlError.NumericOverflow(Name(from.Kind), Name(to.Kind));
        return d;
    }

    /// <summary>
    /// Every DateTime value throws 529 here. SQL Server refuses datetime2 to float but converts
    /// datetime as a day count from 1900-01-01, so noon on 1900-01-02 gives 1.5.
    /// </summary>
    private static double ToFloat(object value, SqlType from, SqlType to) => value switch
    {
        string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
            : throw SqlError.ConvertError(Name(from.Kind), Name(to.Kind)),
        System.DateTime dt when from.Kind == SqlKind.DateTime2 => throw NotAllowed(from, to),
        Guid or byte[] or System.DateTimeOffset or TimeSpan or System.DateTime => throw NotAllowed(from, to),
        _ => ToDouble(value),
    };

    public static double ToDouble(object value) => value switch
    {
        bool b => b ? 1 : 0,
        double d => d,
        float f => f,
        _ => System.Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };

    private static System.DateTime ToDateTime(object value, SqlType from, SqlType to) => value switch
    {
        System.DateTime d => d,
        System.DateTimeOffset o => o.DateTime,
        string s => ParseDate(s) ?? throw SqlError.DateConversion(),
        // Numbers convert to datetime only: days since 1900-01-01.
        int or long or short or byte or decimal or double when to.Kind is SqlKind.DateTime or SqlKind.SmallDateTime =>
            new System.DateTime(1900, 1, 1).AddDays(ToDouble(value)),
        _ => throw NotAllowed(from, to),
    };

    /// <summary>Rounds ticks to a datetime2/datetimeoffset fractional-second scale, as SQL Server rounds (not truncates).</summary>
    public static System.DateTime RoundTicks(System.DateTime d, byte scale)
    {
        if (scale >= 7) return d;
        long unit = (long)Math.Pow(10, 7 - scale);
        var ticks = (d.Ticks + unit / 2) / unit * unit;
        return ticks >= System.DateTime.MaxValue.Ticks ? new System.DateTime(d.Ticks / unit * unit) : new System.DateTime(ticks, d.Kind);
    }

    /// <summary>datetime keeps 1/300 of a second.</summary>
    private static System.DateTime RoundToDateTime(System.DateTime d)
    {
        var day = d.Date;
        var units = Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
        return day.AddTicks((long)Math.Round(units * TimeSpan.TicksPerSecond / 300.0));
    }

    [GeneratedRegex(@"^\s*(\d{4})-?(\d{1,2})-?(\d{1,2})(?:[T ]+(\d{1,2}):(\d{2})(?::(\d{2})(?:\.(\d{0,9}))?)?)?\s*(Z|[+-]\d{1,2}:\d{2})?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IsoDate();

    /// <summary>Parses the date and time strings SQL Server accepts in ISO forms; an offset is read but not applied.</summary>
    public static System.DateTime? ParseDate(string s) => ParseDateParts(s)?.Local;

    private static (System.DateTime Local, TimeSpan Offset)? ParseDateParts(string s)
    {
        // Only ISO-like forms match. Forms such as 'Jan 1 2020' or '01/02/2020', which SQL Server
        // reads, fail here with 241, and SET DATEFORMAT plays no part.
        var m = IsoDate().Match(s);
        if (!m.Success)
        {
            // Time only, such as 10:30:00.
            if (TimeSpan.TryParse(s.Trim(), CultureInfo.InvariantCulture, out var time) && s.Contains(':'))
                return (new System.DateTime(1900, 1, 1).Add(time), TimeSpan.Zero);
            return null;
        }
        int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        try
        {
            var d = new System.DateTime(G(1), G(2), G(3), G(4), G(5), G(6));
            // Up to nine fractional digits are kept whatever the target type, where SQL Server
            // refuses a string with more than three of them when converting to datetime.
            if (m.Groups[7].Success && m.Groups[7].Value.Length > 0)
            {
                var frac = m.Groups[7].Value.PadRight(9, '0');
                // Ticks are 100 ns: the first seven digits; an eighth rounds.
                var ticks = long.Parse(frac[..7], CultureInfo.InvariantCulture);
                if (frac[7] >= '5') ticks++;
                d = d.AddTicks(ticks);
            }
            var offset = TimeSpan.Zero;
            if (m.Groups[8].Success && !m.Groups[8].Value.Equals("Z", StringComparison.OrdinalIgnoreCase))
            {
                var o = m.Groups[8].Value;
                var sign = o[0] == '-' ? -1 : 1;
                var parts = o[1..].Split(':');
                offset = new TimeSpan(sign * int.Parse(parts[0], CultureInfo.InvariantCulture), sign * int.Parse(parts[1], CultureInfo.InvariantCulture), 0);
            }
            return (d, offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static System.DateTimeOffset ParseDateTimeOffset(string s, byte scale)
    {
        var p = ParseDateParts(s) ?? throw SqlError.DateConversion();
        return new System.DateTimeOffset(RoundTicks(p.Local, scale), p.Offset);
    }

    /// <summary>The text CAST gives a value, in SQL Server's default style.</summary>
    public static string Format(object value, SqlType type) => value switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        decimal d => type.Kind == SqlKind.Decimal && type.Scale > 0 ? d.ToString("F" + type.Scale, CultureInfo.InvariantCulture) : d.ToString(CultureInfo.InvariantCulture),
        double d => FormatFloat(d),
        float f => FormatFloat(f),
        System.DateTime d => type.Kind switch
        {
            SqlKind.Date => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            SqlKind.DateTime or SqlKind.SmallDateTime => d.ToString("MMM dd yyyy h:mmtt", CultureInfo.InvariantCulture).Replace(" 0", "  "),
            _ => d.ToString(type.Scale == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss." + new string('f', type.Scale == 0 ? 7 : type.Scale), CultureInfo.InvariantCulture),
        },
        System.DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture),
        Guid g => g.ToString("D").ToUpperInvariant(),
        byte[] b => Encoding.Latin1.GetString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string FormatFloat(double d)
    {
        // Style 0 gives at most six significant digits and switches to scientific notation for large values.
        if (d == Math.Floor(d) && Math.Abs(d) < 1e6) return d.ToString("0", CultureInfo.InvariantCulture);
        // The exponent keeps .NET's two digits, so 1234567 gives 1.23457e+06 here and 1.23457e+006
        // in SQL Server.
        var text = d.ToString("G6", CultureInfo.InvariantCulture);
        return text.Replace("E+", "e+").Replace("E-", "e-");
    }

    /// <summary>The length a value of this type may hold, for typing expressions: characters or bytes.</summary>
    public static int LengthOf(SqlType t) => t.Kind switch
    {
        SqlKind.Char or SqlKind.VarChar or SqlKind.NChar or SqlKind.NVarChar or SqlKind.Binary or SqlKind.VarBinary => t.Length,
        SqlKind.Xml => SqlType.Max,
        SqlKind.UniqueIdentifier => 36,
        SqlKind.BigInt => 20,
        SqlKind.Int => 11,
        SqlKind.Decimal => t.Precision + 2,
        SqlKind.Float or SqlKind.Real => 30,
        SqlKind.DateTime2 or SqlKind.DateTimeOffset or SqlKind.DateTime => 34,
        _ => 30,
    };

    /// <summary>A character type of the given length, max past the type's limit (4000 Unicode, 8000 otherwise).</summary>
    public static SqlType StringOf(bool unicode, int length)
    {
        var limit = unicode ? 4000 : 8000;
        var len = length == SqlType.Max || length > limit ? SqlType.Max : Math.Max(1, length);
        return new SqlType(unicode ? SqlKind.NVarChar : SqlKind.VarChar, len);
    }
}
