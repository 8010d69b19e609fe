// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: TDS tokens and type encodings.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using static SqlServerStandIn.SqlKind;

namespace SqlServerStandIn;

// TYPE_INFO of one column or parameter: TDS type byte, max length, precision, scale; Fixed = no length byte before values.
readonly record struct Ti(byte Tds, int Len, byte Prec = 0, byte Scale = 0, bool Fixed = false)
{
    /// <summary>
    /// Every character column and parameter is described with this one collation, whatever
    /// collation it was declared with, whereas SQL Server sends each column's own.
    /// </summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS

    /// <summary>
    /// Char, varchar and nchar columns are all sent as nvarchar here, while SQL Server sends each
    /// column's declared type.
    /// </summary>
    public static Ti From(SqlType t) => t.Kind switch
    {
        Bit => new(0x68, 1), TinyInt => new(0x26, 1), SmallInt => new(0x26, 2), Int => new(0x26, 4), BigInt => new(0x26, 8),
        SqlKind.Decimal => new(0x6A, 17, t.Precision, t.Scale), Float => new(0x6D, 8), Real => new(0x6D, 4),
        Money => new(0x6E, 8), SqlKind.DateTime => new(0x6F, 8), DateTime2 => new(0x2A, 0, 0, t.Scale), Date => new(0x28, 3),
        Time => new(0x29, 0, 0, t.Scale), SqlKind.DateTimeOffset => new(0x2B, 0, 0, t.Scale), UniqueIdentifier => new(0x24, 16),
        VarBinary => new(0xA5, t.Length < 0 ? 0xFFFF : t.Length),
        _ => new(0xE7, t.Length < 0 ? 0xFFFF : 2 * t.Length),
    };

    public SqlType Type => Tds switch
    {
        0x26 => new(Len switch { 1 => TinyInt, 2 => SmallInt, 4 => Int, _ => BigInt }),
        0x68 => new(Bit), 0x6A => new(SqlKind.Decimal, -1, Prec, Scale), 0x6D => new(Len == 4 ? Real : Float), 0x6E => new(Money),
        0x6F => new(SqlKind.DateTime), 0x28 => new(Date), 0x29 => new(Time, -1, 0, Scale), 0x2A => new(DateTime2, -1, 0, Scale),
        0x2B => new(SqlKind.DateTimeOffset, -1, 0, Scale), 0x24 => new(UniqueIdentifier),
        0xA5 or 0xAD => new(VarBinary, Len == 0xFFFF ? -1 : Len),
        0xE7 or 0xEF => new(Tds == 0xE7 ? NVarChar : NChar, Len == 0xFFFF ? -1 : Len / 2),
        _ => new(Tds == 0xA7 ? VarChar : SqlKind.Char, Len == 0xFFFF ? -1 : Len),
    };

    // The type sent for a result column: sizes the engine left open are taken from the values.
    public static SqlType Fit(SqlType t, List<object?[]> rows, int c) => t.Kind switch
    {
        SqlKind.Decimal when t.Precision == 0 => t with { Precision = 38, Scale = t.Scale > 0 ? t.Scale
            : (byte)rows.Select(r => r[c] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max() },
        DateTime2 or Time or SqlKind.DateTimeOffset when t.Scale == 0 => t with { Scale = 7 },
        VarBinary when t.Length is <= 0 or > 8000 || rows.Any(r => r[c] is byte[] { Length: > 8000 }) => t with { Length = -1 },
        NVarChar or VarChar or NChar or SqlKind.Char when t.Length is <= 0 or > 4000 || rows.Any(r => r[c] is string { Length: > 4000 }) => t with { Length = -1 },
        _ => t,
    };

    public static int TimeLen(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
    public static long Pow10(int n) { long v = 1; while (n-- > 0) v *= 10; return v; }
}

sealed class TdsReader(byte[] d, int pos)
{
    public bool More => pos < d.Length;
    public byte Peek => d[pos];
    public byte U8() => d[pos++];
    public int U16() { pos += 2; return BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(pos - 2)); }
    public int I32() { pos += 4; return BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(pos - 4)); }
    public long I64() { pos += 8; return BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(pos - 8)); }
    public ReadOnlySpan<byte> Bytes(int n) { pos += n; return d.AsSpan(pos - n, n); }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(2 * n));
    public string BVarChar() => Chars(U8());

    public Ti TypeInfo()
    {
        byte t = U8();
        switch (t)
        {
            case 0x30 or 0x34 or 0x38 or 0x7F: return new(0x26, t switch { 0x30 => 1, 0x34 => 2, 0x38 => 4, _ => 8 }, Fixed: true);
            case 0x32: return new(0x68, 1, Fixed: true);
            case 0x3B or 0x3E: return new(0x6D, t == 0x3B ? 4 : 8, Fixed: true);
            case 0x3C or 0x7A: return new(0x6E, t == 0x3C ? 8 : 4, Fixed: true);
            case 0x3D or 0x3A: return new(0x6F, t == 0x3D ? 8 : 4, Fixed: true);
            case 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F: return new(t, U8());
            case 0x6A or 0x6C: return new(0x6A, U8(), U8(), U8());
            case 0x28: return new(t, 3);
            case 0x29 or 0x2A or 0x2B: return new(t, 0, 0, U8());
            case 0xA5 or 0xAD: return new(t, U16());
            case 0xA7 or 0xAF or 0xE7 or 0xEF: var ti = new Ti(t, U16()); pos += Ti.Collation.Length; return ti;
            // Types not listed in this switch, such as xml, sql_variant, text, ntext, image or
            // table-valued parameters, are rejected here, though SQL Server accepts them.
            default: throw new SqlServerError(8009, $"The stand-in does not support TDS type 0x{t:X2}.");
        }
    }

    public object? Value(Ti t)
    {
        if (t.Tds is 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF)
        {
            byte[]? b = null;
            if (t.Len == 0xFFFF)
            {
                if (I64() == -1) return null;
                var ms = new MemoryStream();
                for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
                b = ms.ToArray();
            }
            else if (U16() is var n and not 0xFFFF) b = Bytes(n).ToArray();
            // Single-byte text is decoded as ISO-8859-1 whatever collation the client sent, while
            // SQL Server uses the collation's code page, so some characters can come out
            // differently.
            return b == null ? null : t.Tds is 0xA5 or 0xAD ? b : Encoding.GetEncoding(t.Tds is 0xE7 or 0xEF ? 1200 : 28591).GetString(b);
        }
        int len = t.Fixed ? t.Len : U8();
        if (len == 0) return null;
        switch (t.Tds)
        {
            case 0x26: return len switch { 1 => U8(), 2 => (short)U16(), 4 => I32(), _ => (object)I64() };
            case 0x68: return U8() != 0;
            case 0x6D: return len == 4 ? (object)BinaryPrimitives.ReadSingleLittleEndian(Bytes(4)) : BinaryPrimitives.ReadDoubleLittleEndian(Bytes(8));
            case 0x6E: return len == 4 ? I32() / 10000m : (((long)I32() << 32) | (uint)I32()) / 10000m;
            case 0x6F:
                if (len == 4) return new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16());
                return new DateTime(1900, 1, 1).AddDays(I32()).AddMilliseconds((int)(I32() * 10 / 3.0 + 0.5));
            case 0x6A:
                bool neg = U8() == 0; Span<byte> m = stackalloc byte[16]; Bytes(len - 1).CopyTo(m);
                return new decimal(BitConverter.ToInt32(m), BitConverter.ToInt32(m[4..]), BitConverter.ToInt32(m[8..]), neg, t.Scale);
            case 0x24: return new Guid(Bytes(16));
            case 0x28: return Date();
            case 0x29: return new TimeSpan(Time(len, t.Scale));
            case 0x2A: { long tm = Time(len - 3, t.Scale); return Date().AddTicks(tm); }
            default: { long tm = Time(len - 5, t.Scale); var utc = Date().AddTicks(tm); var off = TimeSpan.FromMinutes((short)U16());
                       return new DateTimeOffset(utc.Ticks, TimeSpan.Zero).ToOffset(off); }
        }
    }

    long Time(int n, int scale) { long v = 0; for (int i = 0; i < n; i++) v |= (long)U8() << 8 * i; return v * Ti.Pow10(7 - scale); }
    DateTime Date() => new((U8() | U8() << 8 | U8() << 16) * TimeSpan.TicksPerDay);
}

sealed class TdsWriter
{
    readonly MemoryStream m = new();
    public int Payload = int.MaxValue; // packet size less header: each PLP chunk is kept inside one packet
    public readonly List<int> Breaks = []; // where a packet ends early
    long packetStart;
    public byte[] ToArray() => m.ToArray();
    public void U8(int v) => m.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void I32(int v) { U16(v); U16(v >> 16); }
    public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    public void Bytes(ReadOnlySpan<byte> b) => m.Write(b);
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(int type, string nv, string ov) { U8(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); U8(type); BVarChar(nv); BVarChar(ov); }
    public void EnvChange(int type, byte[] nv, byte[] ov) { U8(0xE3); U16(3 + nv.Length + ov.Length); U8(type); U8(nv.Length); Bytes(nv); U8(ov.Length); Bytes(ov); }
    public void Message(int token, int number, int state, int cls, string text)
    {
        if (text.Length > 4000) text = text[..4000];
        // The server name and procedure name are always empty and the line number is always 1,
        // where SQL Server reports the real ones.
        U8(token); U16(14 + 2 * text.Length); I32(number); U8(state); U8(cls); U16(text.Length); Bytes(Encoding.Unicode.GetBytes(text));
        U8(0); U8(0); I32(1);
    }
    public void Done(int token, int status, int cmd, long count) { U8(token); U16(status); U16(cmd); I64(count); }

    public void RowSet(RowSet r)
    {
        var tis = r.Columns.Select((c, i) => Ti.From(Ti.Fit(c.Type, r.Rows, i))).ToArray();
        U8(0x81); U16(tis.Length);
        for (int i = 0; i < tis.Length; i++)
        {
            I32(0); U16((r.Columns[i].Nullable ? 1 : 0) | 8); TypeInfo(tis[i]);
            BVarChar(r.Columns[i].Name.Length > 128 ? r.Columns[i].Name[..128] : r.Columns[i].Name);
        }
        foreach (var row in r.Rows) { U8(0xD1); for (int i = 0; i < tis.Length; i++) Value(tis[i], row[i]); }
    }

    void TypeInfo(Ti t)
    {
        U8(t.Tds);
        switch (t.Tds)
        {
            case 0x6A: U8(t.Len); U8(t.Prec); U8(t.Scale); break;
            case 0x29 or 0x2A or 0x2B: U8(t.Scale); break;
            case 0x28: break;
            case 0xA5: U16(t.Len); break;
            case 0xE7: U16(t.Len); Bytes(Ti.Collation); break;
            default: U8(t.Len); break;
        }
    }

    public void ReturnValue(int ordinal, Param p)
    {
        var t = Ti.From(Ti.Fit(p.Type, [[p.Value]], 0));
        U8(0xAC); U16(ordinal); BVarChar(p.Name); U8(1); I32(0); U16(1); TypeInfo(t); Value(t, p.Value);
    }

    void Value(Ti t, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v is DBNull) v = null;
        if (t.Tds is 0xA5 or 0xE7)
        {
            byte[]? b = v == null ? null : t.Tds == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, inv)!);
            if (t.Len != 0xFFFF) { U16(b?.Length ?? 0xFFFF); Bytes(b); }
            else if (b == null) I64(-1);
            else
            {
                I64(b.Length);
                for (int o = 0, n; o < b.Length; o += n)
                {
                    while (m.Position - packetStart >= Payload) packetStart += Payload;
                    if (Payload - (m.Position - packetStart) < 6) { Breaks.Add((int)m.Position); packetStart = m.Position; }
                    n = (int)Math.Min(b.Length - o, (Payload - (m.Position - packetStart) - 4) & ~1); I32(n); Bytes(b.AsSpan(o, n));
                }
                I32(0);
            }
            return;
        }
        if (v == null) { U8(0); return; }
        switch (t.Tds)
        {
            case 0x26: U8(t.Len); long l = Convert.ToInt64(v, inv); for (int i = 0; i < t.Len; i++) U8((int)(l >> 8 * i)); break;
            case 0x68: U8(1); U8(Convert.ToBoolean(v, inv) ? 1 : 0); break;
            case 0x6D:
                U8(t.Len); Span<byte> f = stackalloc byte[8];
                if (t.Len == 4) BinaryPrimitives.WriteSingleLittleEndian(f, Convert.ToSingle(v, inv)); else BinaryPrimitives.WriteDoubleLittleEndian(f, Convert.ToDouble(v, inv));
                Bytes(f[..t.Len]); break;
            case 0x6E: U8(8); long x = (long)decimal.Round(Convert.ToDecimal(v, inv) * 10000); I32((int)(x >> 32)); I32((int)x); break;
            case 0x6F:
                U8(8); var dt = AsDateTime(v); I32((dt.Date - new DateTime(1900, 1, 1)).Days);
                I32((int)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)); break;
            case 0x6A:
                U8(t.Len); var dv = Math.Round(Convert.ToDecimal(v, inv), Math.Min((int)t.Scale, 28)); U8(dv >= 0 ? 1 : 0);
                var bits = decimal.GetBits(dv);
                var mag = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0]) * BigInteger.Pow(10, t.Scale - ((bits[3] >> 16) & 0xFF));
                var mb = new byte[t.Len - 1]; mag.TryWriteBytes(mb, out _, isUnsigned: true); Bytes(mb); break;
            case 0x24: U8(16); Bytes((v is Guid g ? g : v is byte[] gb ? new Guid(gb) : Guid.Parse(v.ToString()!)).ToByteArray()); break;
            case 0x28: U8(3); Date(AsDateTime(v)); break;
            case 0x29: U8(Ti.TimeLen(t.Scale)); Time(v is TimeSpan ts ? ts : v is DateTime tdt ? tdt.TimeOfDay : TimeSpan.Parse(v.ToString()!, inv), t.Scale); break;
            case 0x2A: U8(Ti.TimeLen(t.Scale) + 3); var d2 = AsDateTime(v); Time(d2.TimeOfDay, t.Scale); Date(d2); break;
            default:
                var o = v switch { DateTimeOffset dto => dto, DateTime odt => new System.DateTimeOffset(System.DateTime.SpecifyKind(odt, DateTimeKind.Utc)), _ => System.DateTimeOffset.Parse(v.ToString()!, inv) };
                U8(Ti.TimeLen(t.Scale) + 5); Time(o.UtcDateTime.TimeOfDay, t.Scale); Date(o.UtcDateTime); U16((int)o.Offset.TotalMinutes); break;
        }
    }

    static DateTime AsDateTime(object v) => v switch
    {
        DateTime d => d, DateTimeOffset o => o.DateTime, string s => System.DateTime.Parse(s, CultureInfo.InvariantCulture), _ => Convert.ToDateTime(v, CultureInfo.InvariantCulture),
    };
    void Time(TimeSpan t, int scale) { long v = t.Ticks / Ti.Pow10(7 - scale); for (int i = 0; i < Ti.TimeLen(scale); i++) U8((int)(v >> 8 * i)); }
    void Date(DateTime d) { int days = (int)(d.Ticks / TimeSpan.TicksPerDay); U8(days); U8(days >> 8); U8(days >> 16); }
}
