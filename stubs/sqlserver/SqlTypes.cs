// Stand-in for SQL Server, used because no SQL Server can be had here.
// T-SQL data types and the conversions between them. Values inside the stand-in are kept as
// SQLite stores them: long, double, string, byte[] or null. Dates are text in the form
// 'yyyy-MM-dd HH:mm:ss.fffffff', GUIDs lowercase text, bits 0/1.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>An error that goes back to the client as a TDS ERROR token.</summary>
public sealed class SqlError : Exception
{
    public int Number { get; }
    public byte Class { get; }
    public byte State { get; }
    public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message)
    {
        Number = number; Class = cls; State = state;
    }
}

/// <summary>A T-SQL type: name in lower case, length in characters or bytes (-1 for max), precision, scale.</summary>
public sealed record SqlType(string Name, int Length = 0, int Precision = 0, int Scale = 0)
{
    public static readonly SqlType Int = new("int"), BigInt = new("bigint"), Bit = new("bit"), Float = new("float"),
        NVarMax = new("nvarchar", -1), VarMax = new("varchar", -1), Guid = new("uniqueidentifier"),
        DateTime2 = new("datetime2", 0, 0, 7), DateTime = new("datetime"), Variant = new("sql_variant"),
        Sysname = new("nvarchar", 128), VarBinMax = new("varbinary", -1), Decimal38 = new("decimal", 0, 38, 0);

    public bool IsString => Name is "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "xml";
    public bool IsUnicode => Name is "nvarchar" or "nchar" or "ntext" or "xml";
    public bool IsInteger => Name is "int" or "bigint" or "smallint" or "tinyint";
    public bool IsExact => IsInteger || Name is "decimal" or "numeric" or "money" or "smallmoney";
    public bool IsNumeric => IsExact || Name is "float" or "real" || Name == "bit";
    public bool IsDate => Name is "datetime2" or "datetime" or "smalldatetime" or "date" or "time" or "datetimeoffset";
    public bool IsBinary => Name is "varbinary" or "binary" or "image" or "timestamp" or "rowversion";
    public bool IsVariant => Name == "sql_variant";

    /// <summary>SQL Server's data type precedence: higher wins when two types meet.</summary>
    public int Precedence => Name switch
    {
        "sql_variant" => 27, "xml" => 26, "datetimeoffset" => 25, "datetime2" => 24, "datetime" => 23,
        "smalldatetime" => 22, "date" => 21, "time" => 20, "float" => 19, "real" => 18, "decimal" or "numeric" => 17,
        "money" => 16, "smallmoney" => 15, "bigint" => 14, "int" => 13, "smallint" => 12, "tinyint" => 11,
        "bit" => 10, "ntext" => 9, "text" => 8, "image" => 7, "uniqueidentifier" => 5, "nvarchar" => 4,
        "nchar" => 3, "varchar" => 2, "char" => 1, _ => 0,
    };

    /// <summary>
    /// timestamp ranks 0 in Precedence here, below char, whereas SQL Server ranks it above
    /// uniqueidentifier.
    /// </summary>
    public static SqlType Higher(SqlType a, SqlType b) => b.Precedence > a.Precedence ? b : a;

    public override string ToString() => Name switch
    {
        _ when IsString || IsBinary && Name != "image" => Length == -1 ? $"{Name}(max)" : Length > 0 ? $"{Name}({Length})" : Name,
        "decimal" or "numeric" => $"{Name}({Precision},{Scale})",
        "datetime2" or "time" or "datetimeoffset" => $"{Name}({Scale})",
        _ => Name,
    };

    /// <summary>Builds a type from its name and the numbers written after it, e.g. nvarchar(50), decimal(9,1).</summary>
    public static SqlType From(string name, string? a = null, string? b = null)
    {
        name = name.ToLowerInvariant();
        if (name == "sysname") return Sysname;
        if (name == "integer") name = "int";
        if (name is "character varying") name = "varchar";
        if (name is "dec") name = "decimal";
        if (name == "rowversion") name = "timestamp";
        int n(string? s, int d) => s == null ? d : s.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(s, CultureInfo.InvariantCulture);
        // A var type written with no length gets 30 here in every context, whereas SQL Server
        // gives 1 in a declaration and 30 only in CAST and CONVERT; char, nchar and binary get 1
        // here.
        return name switch
        {
            "nvarchar" or "varchar" or "nchar" or "char" or "varbinary" or "binary" => new(name, n(a, name.Contains("var") && a == null ? 30 : 1)),
            "ntext" or "text" or "xml" or "image" => new(name, -1),
            "decimal" or "numeric" => new(name, 0, n(a, 18), n(b, 0)),
            "datetime2" or "time" or "datetimeoffset" => new(name, 0, 0, n(a, 7)),
            "float" => n(a, 53) <= 24 ? new("real") : new("float"),
            _ => new(name),
        };
    }
}

/// <summary>Conversions between T-SQL types over stand-in values.</summary>
public static class Conv
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DtFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    /// <summary>Turns a .NET value into a stand-in value.</summary>
    public static object? Normalize(object? v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(v, Inv),
        ulong u => (long)u,
        float f => (double)f,
        decimal d => (double)d,
        Guid g => g.ToString("D"),
        DateTime dt => dt.ToString(DtFormat, Inv),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv),
        TimeSpan t => t.ToString("hh\\:mm\\:ss\\.fffffff", Inv),
        char c => c.ToString(),
        _ => v,
    };

    public static string TypeNameOf(object? v) => v switch
    {
        long => "int", double => "float", byte[] => "varbinary", _ => "nvarchar",
    };

    public static SqlType TypeOf(object? v) => v switch
    {
        long l => l is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt,
        double => SqlType.Float, byte[] => SqlType.VarBinMax, null => SqlType.Int, _ => SqlType.NVarMax,
    };

    static SqlError Fail(object v, SqlType t)
    {
        if (t.IsExact && !t.IsInteger || t.Name is "float" or "real")
            return new SqlError(8114, $"Error converting data type {TypeNameOf(v)} to {t.Name}.");
        if (t.IsDate) return new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        if (t.Name == "uniqueidentifier") return new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
        return new SqlError(245, $"Conversion failed when converting the {TypeNameOf(v)} value '{ToText(v)}' to data type {t.Name}.");
    }

    /// <summary>Converts v to type t as CAST does; with tryOnly a failed conversion gives null instead of an error.</summary>
    public static object? To(object? v, SqlType t, bool tryOnly = false, int style = 0)
    {
        v = Normalize(v);
        if (v == null || t.IsVariant) return v;
        try
        {
            var r = ToCore(v, t, style);
            return r;
        }
        catch (Exception e) when (e is not SqlError || tryOnly)
        {
            if (tryOnly) return null;
            throw Fail(v, t);
        }
    }

    static object? ToCore(object v, SqlType t, int style)
    {
        if (t.IsString)
        {
            string s = v is string str ? str : v is byte[] bs ? (t.IsUnicode ? Encoding.Unicode.GetString(bs) : Encoding.Latin1.GetString(bs)) : ToText(v);
            int max = t.Length == 0 ? 30 : t.Length;
            return max > 0 && s.Length > max ? s[..max] : s;
        }
        if (t.IsInteger || t.Name == "bit")
        {
            long l;
            if (v is long x) l = x;
            else if (v is double d) l = (long)Math.Truncate(d);
            else if (v is string s)
            {
                s = s.Trim();
                if (t.Name == "bit" && s.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                if (t.Name == "bit" && s.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
                if (s.Length == 0) l = 0;
                else if (!long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out l))
                {
                    if (t.Name == "bit" && decimal.TryParse(s, NumberStyles.Float, Inv, out var bd)) return bd != 0 ? 1L : 0L;
                    throw new FormatException();
                }
            }
            else throw new FormatException();
            if (t.Name == "bit") return l != 0 ? 1L : 0L;
            var (min, max) = t.Name switch { "tinyint" => (0L, 255L), "smallint" => (-32768L, 32767L), "int" => ((long)int.MinValue, (long)int.MaxValue), _ => (long.MinValue, long.MaxValue) };
            if (l < min || l > max) throw new SqlError(8115, $"Arithmetic overflow error converting expression to data type {t.Name}.");
            return l;
        }
        if (t.IsExact)
        {
            decimal m;
            if (v is long x) m = x;
            else if (v is double d) m = (decimal)d;
            else if (v is string s)
            {
                s = s.Trim();
                if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out m)) throw new FormatException();
            }
            else throw new FormatException();
            int scale = t.Name.Contains("money") ? 4 : t.Scale;
            m = Math.Round(m, scale, MidpointRounding.AwayFromZero);
            int prec = t.Name.Contains("money") ? 19 : t.Precision == 0 ? 18 : t.Precision;
            if (Math.Abs(m) >= Pow10(prec - scale)) throw new SqlError(8115, $"Arithmetic overflow error converting {TypeNameOf(v)} to data type numeric.");
            // Exact results come back as long when whole and as double otherwise, so fractions
            // carry double rounding and digits beyond about 15 are lost, whereas SQL Server keeps
            // decimal values exact up to 38 digits.
            return m == Math.Truncate(m) && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m;
        }
        if (t.Name is "float" or "real")
        {
            if (v is long x) return (double)x;
            if (v is double) return v;
            if (v is string s) { s = s.Trim(); if (s.Length == 0) return 0.0; return double.Parse(s, NumberStyles.Float, Inv); }
            throw new FormatException();
        }
        if (t.IsDate)
        {
            DateTime d = v is string s ? ParseDate(s) : v is long l && t.Name is "datetime" or "smalldatetime" ? new DateTime(1900, 1, 1).AddDays(l)
                : v is double db && t.Name is "datetime" ? new DateTime(1900, 1, 1).AddDays(db) : throw new FormatException();
            return FormatDate(d, t);
        }
        if (t.Name == "uniqueidentifier")
        {
            if (v is byte[] b && b.Length == 16) return new Guid(b).ToString("D");
            if (v is string s) return System.Guid.Parse(s.Trim()).ToString("D");
            throw new FormatException();
        }
        if (t.IsBinary)
        {
            if (v is byte[]) return v;
            // Every string becomes UTF-16 bytes here, so 'abc' gives 6 bytes, whereas SQL Server
            // gives 3 bytes when the value is varchar.
            if (v is string s) return Encoding.Unicode.GetBytes(s);
            if (v is long l) { var b = BitConverter.GetBytes((int)l); Array.Reverse(b); return b; }
            throw new FormatException();
        }
        return v;
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n && i < 28; i++) r *= 10; return n > 28 ? decimal.MaxValue : r; }

    /// <summary>
    /// datetime keeps all seven fraction digits here, whereas SQL Server rounds it to steps of
    /// 1/300 second; smalldatetime drops the seconds here, whereas SQL Server rounds to the nearest
    /// minute.
    /// </summary>
    public static string FormatDate(DateTime d, SqlType t) => t.Name switch
    {
        "date" => d.ToString("yyyy-MM-dd", Inv),
        "time" => d.ToString("HH:mm:ss.fffffff", Inv),
        "smalldatetime" => d.ToString("yyyy-MM-dd HH:mm:00.0000000", Inv),
        _ => d.ToString(DtFormat, Inv),
    };


    public static DateTime ParseDate(string s)
    {
        s = s.Trim();
        string[] formats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss.FFFFFFF",
            "HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss" };
        // A trailing offset (yyyy-MM-ddTHH:mm:ss+01:00) is dropped, as converting to datetime2 does.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.*\d)(Z|[+-]\d\d:\d\d)$");
        if (m.Success && s.Length > 10) s = m.Groups[1].Value;
        if (DateTime.TryParseExact(s, formats, Inv, DateTimeStyles.AllowWhiteSpaces, out var d)) return d;
        return DateTime.Parse(s, Inv);
    }

    /// <summary>Text of a value as CAST(v AS nvarchar) gives it.</summary>
    public static string ToText(object? v) => v switch
    {
        null => "",
        string s => s,
        long l => l.ToString(Inv),
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", Inv) : d.ToString("0.###############", Inv),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, Inv) ?? "",
    };

    /// <summary>Numeric value of a stand-in value, for comparisons with numbers (SQL Server converts text to the number type).</summary>
    public static object? ToNumber(object? v, SqlType t) => v is string ? To(v, t.IsInteger || t.Name == "bit" ? (t.Name == "bit" ? SqlType.Int : t) : t.IsExact ? new SqlType("decimal", 0, 38, 10) : SqlType.Float) : v;

    public static bool IsTrue(object? v) => v switch { long l => l != 0, double d => d != 0, string s => s.Length > 0 && s != "0", _ => false };
}
