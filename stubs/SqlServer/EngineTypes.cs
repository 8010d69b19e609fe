// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: SQL Server types, storage and conversion.
using System.Globalization;
namespace SqlServerStandIn;

static class Types
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DtFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public static readonly SqlType Int = new(SqlKind.Int), BigInt = new(SqlKind.BigInt), Bit = new(SqlKind.Bit), Float = new(SqlKind.Float),
        NVarMax = new(SqlKind.NVarChar), Sysname = new(SqlKind.NVarChar, 128), TinyInt = new(SqlKind.TinyInt), SmallInt = new(SqlKind.SmallInt);

    // T-SQL type name (+ arguments) to SqlType; null when the name is not a type
    public static SqlType? FromName(string name, int? a = null, int? b = null, bool max = false)
    {
        int len = max ? -1 : a ?? 1;
        return name.ToLowerInvariant() switch
        {
            "bit" => Bit, "tinyint" => TinyInt, "smallint" => SmallInt, "int" or "integer" => Int, "bigint" => BigInt,
            "decimal" or "numeric" or "dec" => new SqlType(SqlKind.Decimal, -1, (byte)(a ?? 18), (byte)(b ?? 0)),
            "money" or "smallmoney" => new SqlType(SqlKind.Money, -1, 19, 4),
            "float" => a is > 0 and <= 24 ? new SqlType(SqlKind.Real) : Float, "real" => new SqlType(SqlKind.Real), "double" => Float,
            "nvarchar" or "sysname" or "ntext" or "xml" => new SqlType(SqlKind.NVarChar, name.Equals("sysname", StringComparison.OrdinalIgnoreCase) ? 128 : name is "ntext" or "xml" ? -1 : len),
            "varchar" or "text" => new SqlType(SqlKind.VarChar, name.Equals("text", StringComparison.OrdinalIgnoreCase) ? -1 : len),
            "nchar" => new SqlType(SqlKind.NChar, len), "char" => new SqlType(SqlKind.Char, len),
            "datetime" or "smalldatetime" => new SqlType(SqlKind.DateTime), "datetime2" => new SqlType(SqlKind.DateTime2, -1, 0, (byte)(a ?? 7)),
            "date" => new SqlType(SqlKind.Date), "time" => new SqlType(SqlKind.Time, -1, 0, (byte)(a ?? 7)),
            "datetimeoffset" => new SqlType(SqlKind.DateTimeOffset, -1, 0, (byte)(a ?? 7)),
            "uniqueidentifier" => new SqlType(SqlKind.UniqueIdentifier),
            "varbinary" or "binary" or "image" or "rowversion" or "timestamp" => new SqlType(SqlKind.VarBinary, name is "image" ? -1 : name is "rowversion" or "timestamp" ? 8 : len),
            _ => null
        };
    }

    public static string Name(SqlType t) => t.Kind switch
    {
        SqlKind.DateTime2 => "datetime2", SqlKind.DateTimeOffset => "datetimeoffset", SqlKind.UniqueIdentifier => "uniqueidentifier",
        _ => t.Kind.ToString().ToLowerInvariant()
    };

    public static string Text(SqlType t) => Name(t) + (t.Kind switch
    {
        SqlKind.NVarChar or SqlKind.VarChar or SqlKind.NChar or SqlKind.Char or SqlKind.VarBinary => t.Length < 0 ? "(max)" : $"({t.Length})",
        SqlKind.Decimal => $"({t.Precision},{t.Scale})", _ => ""
    });

    public static SqlType Parse(string text)
    {
        var ts = Lexer.Lex(text); int i = 0; return ReadType(ts, ref i) ?? NVarMax;
    }

    // reads "name [(a[,b]|max)]" at ts[i]
    public static SqlType? ReadType(List<Tok> ts, ref int i)
    {
        if (i >= ts.Count || (ts[i].K != TK.Word && ts[i].K != TK.Name)) return null;
        var name = ts[i].T; if (name.Equals("double", StringComparison.OrdinalIgnoreCase) && i + 1 < ts.Count && ts[i + 1].Is("PRECISION")) i++;
        int? a = null, b = null; bool max = false; int j = i + 1;
        if (j < ts.Count && ts[j].IsOp("("))
        {
            j++;
            if (ts[j].Is("MAX")) { max = true; j++; } else if (ts[j].K == TK.Num) { a = int.Parse(ts[j].T, Inv); j++; }
            if (ts[j].IsOp(",")) { b = int.Parse(ts[j + 1].T, Inv); j += 2; }
            j++;
        }
        var t = FromName(name, a, b, max); if (t != null) i = j; return t;
    }

    public static bool IsText(SqlKind k) => k is SqlKind.NVarChar or SqlKind.VarChar or SqlKind.NChar or SqlKind.Char;
    public static bool IsDate(SqlKind k) => k is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.Date or SqlKind.DateTimeOffset or SqlKind.Time;
    public static bool IsInt(SqlKind k) => k is SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int or SqlKind.BigInt;

    // SQLite column declaration for a SQL Server type
    public static string Storage(SqlType t) => IsInt(t.Kind) ? "INTEGER" : t.Kind is SqlKind.Decimal or SqlKind.Float or SqlKind.Real or SqlKind.Money ? "REAL"
        : t.Kind == SqlKind.VarBinary ? "BLOB" : "TEXT COLLATE NOCASE";

    // data type precedence (higher wins in CASE, arithmetic, ISNULL...)
    public static int Rank(SqlKind k) => k switch
    {
        SqlKind.DateTimeOffset => 20, SqlKind.DateTime2 => 19, SqlKind.DateTime => 18, SqlKind.Date => 17, SqlKind.Time => 16, SqlKind.Float => 15, SqlKind.Real => 14,
        SqlKind.Decimal => 13, SqlKind.Money => 12, SqlKind.BigInt => 11, SqlKind.Int => 10, SqlKind.SmallInt => 9, SqlKind.TinyInt => 8, SqlKind.Bit => 7,
        SqlKind.NVarChar => 6, SqlKind.NChar => 5, SqlKind.VarChar => 4, SqlKind.Char => 3, SqlKind.UniqueIdentifier => 2, _ => 1
    };

    public static SqlType? Higher(SqlType? a, SqlType? b)
    {
        if (a == null) return b; if (b == null) return a;
        if (a.Kind == SqlKind.Decimal && b.Kind == SqlKind.Decimal) return new SqlType(SqlKind.Decimal, -1, Math.Max(a.Precision, b.Precision), Math.Max(a.Scale, b.Scale));
        if (IsText(a.Kind) && IsText(b.Kind)) return new SqlType(Rank(a.Kind) >= Rank(b.Kind) ? a.Kind : b.Kind, a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
        return Rank(a.Kind) >= Rank(b.Kind) ? a : b;
    }

    // .NET parameter value to what SQLite stores
    public static object ToStore(object? v, SqlType? t)
    {
        switch (v)
        {
            case null or DBNull: return DBNull.Value;
            case bool b: return b ? 1L : 0L;
            case byte or short or int or long or sbyte or ushort or uint: return Convert.ToInt64(v, Inv);
            // decimal parameters are stored as double, so digits beyond double precision are lost.
            // SQL Server keeps exact decimals up to 38 digits.
            case decimal d: return (double)d;
            case float f: return (double)f;
            case double: return v;
            // Values keep seven fractional digits for datetime columns too, without SQL Server's
            // rounding of datetime to steps of about 3 ms.
            case DateTime dt: return (t?.Kind == SqlKind.Date ? dt.Date : dt).ToString(DtFormat, Inv);
            case DateTimeOffset o: return o.ToString(DtFormat + " zzz", Inv);
            case TimeSpan ts: return ts.ToString("hh\\:mm\\:ss\\.fffffff", Inv);
            case Guid g: return g.ToString().ToUpperInvariant();
            case byte[]: return v;
            case string s when t != null && IsDate(t.Kind) && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var pd) && t.Kind != SqlKind.DateTimeOffset: return pd.ToString(DtFormat, Inv);
            default: return v.ToString() ?? "";
        }
    }

    // SQLite value to the exact .NET type of the column's kind
    public static object? FromStore(object? v, SqlType t)
    {
        if (v == null || v is DBNull) return null;
        try
        {
            switch (t.Kind)
            {
                case SqlKind.Bit: return v is string s ? s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, Inv) != 0;
                case SqlKind.TinyInt: return Convert.ToByte(Num(v), Inv);
                case SqlKind.SmallInt: return Convert.ToInt16(Num(v), Inv);
                case SqlKind.Int: return v is double d ? (int)Math.Truncate(d) : Convert.ToInt32(Num(v), Inv);
                case SqlKind.BigInt: return v is double d2 ? (long)Math.Truncate(d2) : Convert.ToInt64(Num(v), Inv);
                case SqlKind.Decimal or SqlKind.Money:
                    var m = v is string ds ? decimal.Parse(ds, NumberStyles.Float, Inv) : v is double dd ? (decimal)dd : Convert.ToDecimal(v, Inv);
                    return Math.Round(m, t.Kind == SqlKind.Money ? 4 : t.Scale, MidpointRounding.AwayFromZero);
                case SqlKind.Float: return Convert.ToDouble(Num(v), Inv);
                case SqlKind.Real: return Convert.ToSingle(Num(v), Inv);
                case SqlKind.DateTime or SqlKind.DateTime2: return DateTime.SpecifyKind(ParseDate(v), DateTimeKind.Unspecified);
                case SqlKind.Date: return ParseDate(v).Date;
                case SqlKind.Time: return v is string ts ? TimeSpan.Parse(ts.Length > 16 && ts[10] == ' ' ? ts[11..] : ts, Inv) : TimeSpan.Zero;
                case SqlKind.DateTimeOffset: return DateTimeOffset.Parse((string)v, Inv, DateTimeStyles.AssumeUniversal);
                case SqlKind.UniqueIdentifier: return v is byte[] gb ? new Guid(gb) : Guid.Parse((string)v);
                case SqlKind.VarBinary: return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv) ?? "");
                default: return v is double db ? db.ToString("R", Inv) : v is byte[] bb ? Convert.ToHexString(bb) : Convert.ToString(v, Inv);
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            // Overflow is also reported as error 245 here, where SQL Server raises an arithmetic
            // overflow error.
            throw new SqlServerError(245, $"Conversion failed when converting the value '{v}' to data type {Name(t)}.");
        }
    }

    static object Num(object v) => v is string s ? (s.Contains('.') || s.Contains('E') || s.Contains('e') ? double.Parse(s, Inv) : long.Parse(s.Trim(), Inv)) : v is double d && d == Math.Floor(d) && Math.Abs(d) < 9e18 ? (long)d : v;

    public static DateTime ParseDate(object v) => v is string s
        ? DateTime.Parse(s, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
        : v is double jd ? DateTime.FromOADate(jd) : throw new FormatException();

    // type of a column of unknown source from the values SQLite returned
    public static SqlType Guess(IEnumerable<object?> vals)
    {
        SqlType? t = null;
        foreach (var v in vals)
        {
            var g = v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt, double => Float, byte[] => new SqlType(SqlKind.VarBinary), string => NVarMax, _ => null
            };
            if (g == null) continue;
            if (t == null || (g.Kind == SqlKind.BigInt && t.Kind == SqlKind.Int) || (g.Kind == SqlKind.Float && IsInt(t.Kind))) t = g;
            else if (g.Kind != t.Kind && !(IsInt(g.Kind) && t.Kind == SqlKind.Float)) t = NVarMax;
        }
        return t ?? Int;
    }

    // numeric precision / scale / char length as INFORMATION_SCHEMA shows them
    public static (int? len, int? prec, int? scale) Info(SqlType t) => t.Kind switch
    {
        SqlKind.NVarChar or SqlKind.VarChar or SqlKind.NChar or SqlKind.Char or SqlKind.VarBinary => (t.Length, null, null),
        SqlKind.TinyInt => (null, 3, 0), SqlKind.SmallInt => (null, 5, 0), SqlKind.Int => (null, 10, 0), SqlKind.BigInt => (null, 19, 0),
        SqlKind.Decimal => (null, t.Precision, t.Scale), SqlKind.Money => (null, 19, 4), SqlKind.Float => (null, 53, null), SqlKind.Real => (null, 24, null),
        _ => (null, null, null)
    };
}
