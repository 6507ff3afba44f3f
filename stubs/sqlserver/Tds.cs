// Stand-in for SQL Server, used because no SQL Server can be had here.
// TDS 7.4 encoding: packets, the tokens the server sends, and the TYPE_INFO / value formats
// shared by RPC parameters, bulk load rows and result rows (see MS-TDS).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A result column as sent in COLMETADATA.</summary>
public sealed record ColumnInfo(string Name, SqlType Type, bool Nullable = true, bool Identity = false);

/// <summary>TYPE_INFO as read from the client (RPC parameters, bulk load metadata).</summary>
public sealed record TypeInfo(byte Tds, int MaxLen, byte Precision, byte Scale, SqlType Type);

public static class Tds
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7, TransMgr = 14, Login7 = 16, PreLogin = 18;
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    /// <summary>Reads one whole message (packets up to EOM). Returns null when the client closed.</summary>
    public static (byte type, byte status, byte[] data)? ReadMessage(NetworkStream s)
    {
        var ms = new MemoryStream();
        var head = new byte[8];
        byte type = 0, status = 0, first = 0;
        bool firstPacket = true;
        while (true)
        {
            if (!ReadFull(s, head, 8)) return null;
            type = head[0];
            if (firstPacket) { first = head[1]; firstPacket = false; }
            status = head[1];
            int len = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2));
            var body = new byte[len - 8];
            if (!ReadFull(s, body, body.Length)) return null;
            ms.Write(body);
            if ((status & 1) != 0) break;
        }
        return (type, first, ms.ToArray());
    }

    static bool ReadFull(NetworkStream s, byte[] buf, int n)
    {
        int off = 0;
        while (off < n)
        {
            int r = s.Read(buf, off, n - off);
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }

    /// <summary>Sends data as packets of the given type no larger than packetSize.</summary>
    public static void WriteMessage(NetworkStream s, byte type, byte[] data, int packetSize)
    {
        int chunk = packetSize - 8, off = 0;
        byte id = 1;
        var buf = new byte[packetSize];
        do
        {
            int n = Math.Min(chunk, data.Length - off);
            buf[0] = type; buf[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(2), (ushort)(n + 8));
            // The SPID bytes are always 0 here. SQL Server puts the connection's session id in the
            // SPID field of the packets it sends.
            buf[4] = 0; buf[5] = 0; buf[6] = id++; buf[7] = 0;
            Array.Copy(data, off, buf, 8, n);
            s.Write(buf, 0, n + 8);
            off += n;
        } while (off < data.Length);
        s.Flush();
    }
}

/// <summary>Reads little-endian TDS fields from a message.</summary>
public sealed class TdsReader
{
    static readonly DateTime Day1 = new(1, 1, 1);
    readonly byte[] _b;
    public int Pos;
    public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
    public bool End => Pos >= _b.Length;
    public byte U8() => _b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public uint U32() => (uint)I32();
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var r = _b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Chars(int n) { var r = Encoding.Unicode.GetString(_b, Pos, n * 2); Pos += n * 2; return r; }
    public string BVarChar() => Chars(U8());
    public string UsVarChar() => Chars(U16());

    /// <summary>Skips ALL_HEADERS (present before SQL batch, RPC and transaction manager requests).</summary>
    public void SkipAllHeaders()
    {
        int total = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos));
        if (total >= 4 && Pos + total <= _b.Length) Pos += total;
    }

    public TypeInfo ReadTypeInfo()
    {
        byte t = U8();
        switch (t)
        {
            case 0x30: return new(t, 1, 0, 0, new("tinyint"));
            case 0x32: return new(t, 1, 0, 0, SqlType.Bit);
            case 0x34: return new(t, 2, 0, 0, new("smallint"));
            case 0x38: return new(t, 4, 0, 0, SqlType.Int);
            case 0x7F: return new(t, 8, 0, 0, SqlType.BigInt);
            case 0x3B: return new(t, 4, 0, 0, new("real"));
            case 0x3E: return new(t, 8, 0, 0, SqlType.Float);
            case 0x3D: return new(t, 8, 0, 0, SqlType.DateTime);
            case 0x3A: return new(t, 4, 0, 0, new("smalldatetime"));
            case 0x3C: return new(t, 8, 0, 0, new("money"));
            case 0x7A: return new(t, 4, 0, 0, new("smallmoney"));
            case 0x1F: return new(t, 0, 0, 0, SqlType.Int);
            case 0x28: return new(t, 3, 0, 0, new("date"));
            case 0x29: case 0x2A: case 0x2B:
                {
                    byte sc = U8();
                    return new(t, 0, 0, sc, new(t == 0x29 ? "time" : t == 0x2A ? "datetime2" : "datetimeoffset", 0, 0, sc));
                }
        }
        if (t is 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x6A or 0x6C or 0x37 or 0x3F)
        {
            int len = U8();
            if (t is 0x6A or 0x6C or 0x37 or 0x3F)
            {
                byte p = U8(), s = U8();
                return new(t, len, p, s, new("decimal", 0, p, s));
            }
            SqlType st = t switch
            {
                0x24 => SqlType.Guid,
                0x26 => len switch { 1 => new("tinyint"), 2 => new("smallint"), 4 => SqlType.Int, _ => SqlType.BigInt },
                0x68 => SqlType.Bit,
                0x6D => len == 4 ? new("real") : SqlType.Float,
                0x6E => len == 4 ? new("smallmoney") : new("money"),
                _ => len == 4 ? new("smalldatetime") : SqlType.DateTime,
            };
            return new(t, len, 0, 0, st);
        }
        if (t is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
        {
            int len = U16();
            if (t is 0xA7 or 0xAF or 0xE7 or 0xEF) Pos += 5;
            string name = t switch { 0xA5 => "varbinary", 0xA7 => "varchar", 0xAD => "binary", 0xAF => "char", 0xE7 => "nvarchar", _ => "nchar" };
            int chars = len == 0xFFFF ? -1 : t is 0xE7 or 0xEF ? len / 2 : len;
            return new(t, len, 0, 0, new(name, chars));
        }
        if (t is 0x22 or 0x23 or 0x63)
        {
            int len = I32();
            if (t != 0x22) Pos += 5;
            return new(t, len, 0, 0, new(t == 0x22 ? "image" : t == 0x23 ? "text" : "ntext", -1));
        }
        throw new SqlError(8009, $"The incoming tabular data stream (TDS) has an unsupported data type 0x{t:X2}.");
    }

    /// <summary>Reads one value of the given TYPE_INFO and returns a stand-in value.</summary>
    public object? ReadValue(TypeInfo ti)
    {
        byte t = ti.Tds;
        switch (t)
        {
            case 0x1F: return null;
            case 0x30: return (long)U8();
            case 0x32: return U8() != 0 ? 1L : 0L;
            case 0x34: return (long)(short)U16();
            case 0x38: return (long)I32();
            case 0x7F: return I64();
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(I32());
            case 0x3E: return BitConverter.Int64BitsToDouble(I64());
            case 0x3D: return DateTimeValue(8, ti.Type);
            case 0x3A: return DateTimeValue(4, ti.Type);
            case 0x3C: return MoneyValue(8);
            case 0x7A: return MoneyValue(4);
        }
        if (t is 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x6A or 0x6C or 0x37 or 0x3F or 0x28 or 0x29 or 0x2A or 0x2B)
        {
            int len = U8();
            if (len == 0) return null;
            switch (t)
            {
                case 0x24: return new Guid(Bytes(16)).ToString("D");
                case 0x26: return len switch { 1 => (long)U8(), 2 => (long)(short)U16(), 4 => (long)I32(), _ => I64() };
                case 0x68: return U8() != 0 ? 1L : 0L;
                case 0x6D: return len == 4 ? (double)BitConverter.Int32BitsToSingle(I32()) : BitConverter.Int64BitsToDouble(I64());
                case 0x6E: return MoneyValue(len);
                case 0x6F: return DateTimeValue(len, ti.Type);
                case 0x28: return Conv.FormatDate(Day1.AddDays(Int24()), ti.Type);
                case 0x29: return Conv.FormatDate(Day1.AddTicks(TimeTicks(len, ti.Scale)), ti.Type);
                case 0x2A: { long ticks = TimeTicks(len - 3, ti.Scale); return Conv.FormatDate(Day1.AddDays(Int24()).AddTicks(ticks), ti.Type); }
                case 0x2B:
                    {
                        long ticks = TimeTicks(len - 5, ti.Scale); var d = Day1.AddDays(Int24()).AddTicks(ticks); short off = (short)U16();
                        return new DateTimeOffset(d.AddMinutes(off), TimeSpan.FromMinutes(off)).ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Conv.Inv);
                    }
                default:
                    {
                        bool pos = U8() == 1;
                        var mag = Bytes(len - 1);
                        var big = new System.Numerics.BigInteger(mag, isUnsigned: true);
                        if (!pos) big = -big;
                        if (ti.Scale == 0 && big >= long.MinValue && big <= long.MaxValue) return (long)big;
                        // A decimal with a scale comes back as a double, so digits beyond double
                        // precision are rounded away. SQL Server keeps decimal values exact.
                        return (double)big / Math.Pow(10, ti.Scale);
                    }
            }
        }
        if (t is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
        {
            byte[]? raw;
            if (ti.MaxLen == 0xFFFF) raw = ReadPlp();
            else { int len = U16(); raw = len == 0xFFFF ? null : Bytes(len); }
            if (raw == null) return null;
            return t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : t is 0xA7 or 0xAF ? Encoding.Latin1.GetString(raw) : raw;
        }
        if (t is 0x22 or 0x23 or 0x63)
        {
            int len = I32();
            if (len == -1) return null;
            var raw = Bytes(len);
            return t == 0x63 ? Encoding.Unicode.GetString(raw) : t == 0x23 ? Encoding.Latin1.GetString(raw) : raw;
        }
        throw new SqlError(8009, $"Unsupported value type 0x{t:X2}.");
    }

    int Int24() { int v = _b[Pos] | _b[Pos + 1] << 8 | _b[Pos + 2] << 16; Pos += 3; return v; }

    long TimeTicks(int len, int scale)
    {
        long v = 0;
        for (int i = 0; i < len; i++) v |= (long)_b[Pos + i] << (8 * i);
        Pos += len;
        for (int i = scale; i < 7; i++) v *= 10;
        return v;
    }

    object DateTimeValue(int len, SqlType t)
    {
        if (len == 4) { int days = U16(); int mins = U16(); return Conv.FormatDate(new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins), t); }
        int d = I32(); uint ticks = U32();
        return Conv.FormatDate(new DateTime(1900, 1, 1).AddDays(d).AddTicks((long)Math.Round(ticks * (10_000_000.0 / 300))), t);
    }

    object MoneyValue(int len)
    {
        long v = len == 4 ? I32() : ((long)I32() << 32) | U32();
        // money comes back as a whole long or as a double, not as the exact four-place decimal
        // that SQL Server keeps.
        return v % 10000 == 0 ? v / 10000 : v / 10000.0;
    }

    public byte[]? ReadPlp()
    {
        ulong total = (ulong)I64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = I32();
            if (n == 0) break;
            ms.Write(_b, Pos, n);
            Pos += n;
        }
        return ms.ToArray();
    }
}

/// <summary>Builds the server's token stream.</summary>
public sealed class TdsWriter
{
    readonly MemoryStream _m = new();
    public int Length => (int)_m.Length;
    public byte[] ToArray() => _m.ToArray();
    public void Clear() => _m.SetLength(0);
    public void U8(int v) => _m.WriteByte((byte)v);
    public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _m.Write(s); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _m.Write(s); }
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void Chars(string s) => _m.Write(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { U8(s.Length); Chars(s); }
    public void UsVarChar(string s) { U16(s.Length); Chars(s); }

    /// <summary>Writes a token whose body starts with a 2-byte length.</summary>
    void Sized(byte token, Action<TdsWriter> body)
    {
        var w = new TdsWriter();
        body(w);
        U8(token); U16(w.Length); Bytes(w.ToArray());
    }

    public void Done(byte token, int status, int curCmd, long rows) { U8(token); U16(status); U16(curCmd); I64(rows); }

    public void Message(bool error, int number, byte state, byte cls, string msg, string server, string proc, int line) => Sized(error ? (byte)0xAA : (byte)0xAB, w =>
    {
        w.I32(number); w.U8(state); w.U8(cls); w.UsVarChar(msg); w.BVarChar(server); w.BVarChar(proc); w.I32(line);
    });

    public void EnvString(int type, string nv, string ov) => Sized(0xE3, w => { w.U8(type); w.BVarChar(nv); w.BVarChar(ov); });
    public void EnvBytes(int type, byte[] nv, byte[] ov) => Sized(0xE3, w => { w.U8(type); w.U8(nv.Length); w.Bytes(nv); w.U8(ov.Length); w.Bytes(ov); });

    public void LoginAck(string progName) => Sized(0xAD, w =>
    {
        w.U8(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.BVarChar(progName); w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
    });

    public void ReturnStatus(int v) { U8(0x79); I32(v); }

    public void ColMetadata(IReadOnlyList<ColumnInfo> cols)
    {
        U8(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            I32(0);
            // Always flagged nullable: SqlClient then reads every value with its length prefix (as written here).
            U16(1 | (c.Identity ? 0x10 : 0) | 0x08);
            TypeInfo(c.Type);
            BVarChar(c.Name);
        }
    }

    public void TypeInfo(SqlType t)
    {
        switch (t.Name)
        {
            case "tinyint": U8(0x26); U8(1); return;
            case "smallint": U8(0x26); U8(2); return;
            case "int": U8(0x26); U8(4); return;
            case "bigint": U8(0x26); U8(8); return;
            case "bit": U8(0x68); U8(1); return;
            case "float": U8(0x6D); U8(8); return;
            case "real": U8(0x6D); U8(4); return;
            case "uniqueidentifier": U8(0x24); U8(16); return;
            // smalldatetime is described as an 8-byte datetime. SQL Server sends it as a 4-byte
            // DATETIMN value.
            case "datetime": case "smalldatetime": U8(0x6F); U8(8); return;
            case "date": U8(0x28); return;
            case "time": U8(0x29); U8(t.Scale); return;
            case "datetime2": U8(0x2A); U8(t.Scale); return;
            case "datetimeoffset": U8(0x2B); U8(t.Scale); return;
            case "decimal": case "numeric": case "money": case "smallmoney":
                // decimal and numeric always go out with length 17, whatever their precision, and
                // money and smallmoney go out as decimal(19,4). SQL Server sizes each decimal by
                // its precision and sends money columns with the MONEYN type.
                U8(0x6A); U8(17); U8(t.Name.Contains("money") ? 19 : t.Precision == 0 ? 18 : t.Precision); U8(t.Name.Contains("money") ? 4 : t.Scale); return;
            case "varbinary": case "binary": case "image": case "timestamp":
                // image and timestamp are described as varbinary here. SQL Server uses the IMAGE
                // type for image and binary(8) for timestamp.
                U8(0xA5); U16(t.Length is -1 or > 8000 or 0 ? 0xFFFF : t.Length); return;
            case "varchar": case "char": case "text":
                // text is described as varchar here, not with SQL Server's TEXT type.
                U8(0xA7); U16(t.Length is -1 or > 8000 or 0 ? 0xFFFF : t.Length); Bytes(Tds.Collation); return;
            default:
                // Every other type name, including nchar, ntext and sql_variant, goes out as
                // nvarchar. SQL Server sends each of these with its own TDS type.
                U8(0xE7); U16(t.Length is -1 or > 4000 or 0 ? 0xFFFF : t.Length * 2); Bytes(Tds.Collation); return;
        }
    }

    static bool IsPlp(SqlType t) => t.IsBinary ? t.Length is -1 or > 8000 or 0 : t.IsString && !t.IsUnicode ? t.Length is -1 or > 8000 or 0
        : t.IsString || t.IsVariant ? t.Length is -1 or > 4000 or 0 : false;

    /// <summary>Writes one value of a result column (also used for RETURNVALUE).</summary>
    public void Value(SqlType t, object? v)
    {
        if (t.IsString || t.IsVariant || t.IsBinary)
        {
            byte[]? raw = v == null ? null : t.IsBinary ? (v as byte[] ?? Encoding.Unicode.GetBytes(Conv.ToText(v)))
                : t.IsString && !t.IsUnicode ? Encoding.Latin1.GetBytes(Conv.ToText(v)) : Encoding.Unicode.GetBytes(Conv.ToText(v));
            if (IsPlp(t))
            {
                if (raw == null) { I64(-1); return; }
                I64(raw.Length);
                if (raw.Length > 0) { I32(raw.Length); Bytes(raw); }
                I32(0);
            }
            else if (raw == null) U16(0xFFFF);
            else { U16(raw.Length); Bytes(raw); }
            return;
        }
        if (v == null) { U8(0); return; }
        switch (t.Name)
        {
            case "tinyint": U8(1); U8((int)ToLong(v)); return;
            case "smallint": U8(2); U16((int)ToLong(v)); return;
            case "int": U8(4); I32((int)ToLong(v)); return;
            case "bigint": U8(8); I64(ToLong(v)); return;
            case "bit": U8(1); U8(Conv.IsTrue(Conv.To(v, SqlType.Bit)) ? 1 : 0); return;
            case "float": U8(8); I64(BitConverter.DoubleToInt64Bits(ToDouble(v))); return;
            case "real": U8(4); I32(BitConverter.SingleToInt32Bits((float)ToDouble(v))); return;
            case "uniqueidentifier": U8(16); Bytes(Guid.Parse(Conv.ToText(v)).ToByteArray()); return;
            case "datetime": case "smalldatetime":
                {
                    var d = ToDate(v);
                    var days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    U8(8); I32(days); I32((int)Math.Round((d - d.Date).Ticks / (10_000_000.0 / 300))); return;
                }
            case "date": { var d = ToDate(v); U8(3); Int24((int)(d.Date - DateTime.MinValue).TotalDays); return; }
            case "time": case "datetime2": case "datetimeoffset":
                {
                    DateTime d; short off = 0;
                    if (t.Name == "datetimeoffset")
                    {
                        var o = v is string s ? DateTimeOffset.Parse(s, Conv.Inv) : new DateTimeOffset(ToDate(v));
                        d = o.UtcDateTime; off = (short)o.Offset.TotalMinutes;
                    }
                    else d = ToDate(v);
                    int tlen = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                    long ticks = (d - d.Date).Ticks;
                    for (int i = t.Scale; i < 7; i++) ticks /= 10;
                    U8(tlen + (t.Name == "time" ? 0 : 3) + (t.Name == "datetimeoffset" ? 2 : 0));
                    for (int i = 0; i < tlen; i++) U8((int)(ticks >> (8 * i)));
                    if (t.Name != "time") Int24((int)(d.Date - DateTime.MinValue).TotalDays);
                    if (t.Name == "datetimeoffset") U16(off);
                    return;
                }
            default:
                {
                    int scale = t.Name.Contains("money") ? 4 : t.Scale;
                    decimal m = v is long l ? l : v is double db ? (decimal)db : decimal.Parse(Conv.ToText(v), Conv.Inv);
                    m = Math.Round(m, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
                    var big = new System.Numerics.BigInteger(Math.Abs(m) * Pow10(scale));
                    U8(17); U8(m < 0 ? 0 : 1);
                    var bytes = big.ToByteArray(isUnsigned: true);
                    var fixedBytes = new byte[16];
                    Array.Copy(bytes, fixedBytes, Math.Min(16, bytes.Length));
                    Bytes(fixedBytes);
                    return;
                }
        }
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    void Int24(int v) { U8(v); U8(v >> 8); U8(v >> 16); }
    static long ToLong(object v) => v is long l ? l : v is double d ? (long)d : (long)Conv.To(v, SqlType.BigInt)!;
    static double ToDouble(object v) => v is double d ? d : v is long l ? l : (double)Conv.To(v, SqlType.Float)!;
    static DateTime ToDate(object v) => v is string s ? Conv.ParseDate(s) : v is long l ? new DateTime(1900, 1, 1).AddDays(l) : new DateTime(1900, 1, 1).AddDays((double)v);
}
