// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: T-SQL to SQLite text, and SQL Server typing of result columns.
using System.Globalization;
using System.Text;
namespace SqlServerStandIn;

sealed class Ctx
{
    public Dictionary<string, TableInfo> Alias = new(StringComparer.OrdinalIgnoreCase);
    public TableInfo? Target;
}

public sealed partial class Session
{
    Dictionary<string, Param> _ps = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _used = [];
    /// <summary>
    /// The current time is formatted to milliseconds and padded with zeros to seven fractional
    /// digits, so SYSDATETIME and SYSUTCDATETIME are less precise here than SQL Server's
    /// 100-nanosecond values.
    /// </summary>
    const string NowUtc = "strftime('%Y-%m-%d %H:%M:%f0000','now')", NowLocal = "strftime('%Y-%m-%d %H:%M:%f0000','now','localtime')";
    static readonly HashSet<string> RefWords = new(StringComparer.OrdinalIgnoreCase) { "FROM", "JOIN", "INTO", "UPDATE", "MERGE", "TABLE", "DELETE", "APPLY" };
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) { "NOLOCK", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "READPAST",
        "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "XLOCK", "NOWAIT", "READUNCOMMITTED", "INDEX", "FORCESEEK", "READCOMMITTEDLOCK" };

    internal static int Match(List<Tok> ts, int i)
    {
        int d = 0;
        for (int j = i; j < ts.Count; j++) { if (ts[j].IsOp("(")) d++; else if (ts[j].IsOp(")") && --d == 0) return j; }
        throw new SqlServerError(102, "Incorrect syntax: missing ')'.");
    }

    // [a,b) split at depth-0 occurrences of the separator
    internal static List<(int a, int b)> Split(List<Tok> ts, int a, int b, string sep = ",")
    {
        var r = new List<(int, int)>(); int d = 0, s = a;
        for (int i = a; i < b; i++)
        {
            if (ts[i].IsOp("(")) d++; else if (ts[i].IsOp(")")) d--;
            else if (d == 0 && ts[i].IsOp(sep)) { r.Add((s, i)); s = i + 1; }
        }
        if (b > s) r.Add((s, b));
        return r;
    }

    // first depth-0 (and outside CASE) token in [a,b) that is one of the words; -1 if none
    internal static int Find(List<Tok> ts, int a, int b, params string[] words)
    {
        int d = 0, cs = 0;
        for (int i = a; i < b; i++)
        {
            var t = ts[i];
            if (t.IsOp("(")) d++; else if (t.IsOp(")")) d--;
            else if (d == 0)
            {
                if (t.Is("CASE")) cs++; else if (t.Is("END") && cs > 0) cs--;
                else if (cs == 0 && t.K == TK.Word && words.Any(w => t.Is(w))) return i;
            }
        }
        return -1;
    }

    static string? AliasAt(List<Tok> ts, int j)
    {
        if (j < ts.Count && ts[j].Is("AS")) j++;
        if (j >= ts.Count) return null;
        var t = ts[j];
        return (t.K == TK.Name && t.Parts.Length == 1) || (t.K == TK.Word && !Lexer.Keywords.Contains(t.T)) ? t.T : null;
    }

    Ctx BuildCtx(List<Tok> ts)
    {
        var ctx = new Ctx(); var derived = new List<(int open, int close, string alias, int depth)>(); int depth = 0;
        for (int i = 0; i < ts.Count; i++)
        {
            var t = ts[i]; var prev = i > 0 ? ts[i - 1] : null;
            bool refPos = prev != null && (RefWords.Contains(prev.T) && prev.K == TK.Word || prev.IsOp(","));
            if (t.IsOp("(")) { if (refPos && i + 1 < ts.Count && ts[i + 1].Is("SELECT")) { int m = Match(ts, i); var al = AliasAt(ts, m + 1); if (al != null) derived.Add((i, m, al, depth)); } depth++; continue; }
            if (t.IsOp(")")) { depth--; continue; }
            if (prev != null && (prev.Is("WITH") || prev.IsOp(",")) && i + 3 < ts.Count && ts[i + 1].Is("AS") && ts[i + 2].IsOp("(") && ts[i + 3].Is("SELECT")) derived.Add((i + 2, Match(ts, i + 2), t.T, depth));
            if (!refPos || !(t.K == TK.Name || (t.K == TK.Word && !Lexer.Keywords.Contains(t.T)))) continue;
            var ti = Table(t.Parts); if (ti == null) continue;
            ctx.Target ??= ti; ctx.Alias[ti.Name] = ti;
            var alias = AliasAt(ts, i + 1); if (alias != null) ctx.Alias[alias] = ti;
        }
        foreach (var d in derived.OrderByDescending(x => x.depth))
        {
            var cols = AnalyzeSelect(ts, d.open + 1, d.close, ctx); var ti = new TableInfo(0, "", d.alias);
            if (cols != null) ti.Cols.AddRange(cols.Select(c => new ColInfo(c.Name, c.Type ?? Types.NVarMax, true, false, 0, null)));
            ctx.Alias[d.alias] = ti;
        }
        if (ctx.Target != null) { ctx.Alias["inserted"] = ctx.Target; ctx.Alias["deleted"] = ctx.Target; }
        return ctx;
    }

    // tables named at depth 0 of a FROM clause in [a,b), in order (for * expansion)
    List<TableInfo> LocalTables(List<Tok> ts, int a, int b, Ctx ctx)
    {
        var r = new List<TableInfo>(); int d = 0;
        for (int i = a; i < b; i++)
        {
            var t = ts[i]; var prev = i > a ? ts[i - 1] : null;
            bool refPos = prev != null && (prev.Is("FROM") || prev.Is("JOIN") || prev.Is("APPLY") || prev.IsOp(","));
            if (t.IsOp("(")) { if (d == 0 && refPos) { int m = Match(ts, i); var al = AliasAt(ts, m + 1); if (al != null && ctx.Alias.TryGetValue(al, out var dt)) r.Add(dt); i = m; continue; } d++; continue; }
            if (t.IsOp(")")) { d--; continue; }
            if (d == 0 && refPos && (t.K == TK.Name || t.K == TK.Word) && Table(t.Parts) is { } ti) r.Add(ti);
        }
        return r;
    }

    // output columns (name, type) of the SELECT at ts[a] ending before b
    List<(string Name, SqlType? Type)>? AnalyzeSelect(List<Tok> ts, int a, int b, Ctx ctx)
    {
        int i = a + 1;
        while (i < b && (ts[i].Is("DISTINCT") || ts[i].Is("ALL"))) i++;
        if (i < b && ts[i].Is("TOP"))
        {
            i++; i = ts[i].IsOp("(") ? Match(ts, i) + 1 : i + 1;
            if (i < b && ts[i].Is("PERCENT")) i++;
            if (i < b && ts[i].Is("WITH")) i += 2;
        }
        int e = Find(ts, i, b, "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO", "OPTION", "FOR");
        if (e < 0) e = b;
        return Items(ts, i, e, ctx, () => LocalTables(ts, e, b, ctx));
    }

    List<(string Name, SqlType? Type)>? Items(List<Tok> ts, int a, int b, Ctx ctx, Func<List<TableInfo>>? star = null)
    {
        var r = new List<(string, SqlType?)>();
        foreach (var (x0, y) in Split(ts, a, b))
        {
            int x = x0;
            if (y - x == 1 && ts[x].IsOp("*"))
            {
                var tabs = star?.Invoke(); if (tabs == null || tabs.Count == 0) return null;
                foreach (var t in tabs) r.AddRange(t.Cols.Select(c => (c.Name, (SqlType?)c.Type)));
                continue;
            }
            if (y - x == 1 && ts[x].K == TK.Name && ts[x].Parts[^1] == "*")
            {
                var p = ts[x].Parts; var t = p.Length == 2 && ctx.Alias.TryGetValue(p[0], out var at) ? at : Table(p[..^1]);
                if (t == null) return null; r.AddRange(t.Cols.Select(c => (c.Name, (SqlType?)c.Type))); continue;
            }
            string? alias = null; int ee = y;
            if (y - x >= 2 && ts[y - 2].Is("AS")) { alias = ts[y - 1].T; ee = y - 2; }
            else if (y - x >= 2 && ((ts[y - 1].K == TK.Name && ts[y - 1].Parts.Length == 1) || (ts[y - 1].K == TK.Word && !Lexer.Keywords.Contains(ts[y - 1].T)))
                     && (ts[y - 2].K is TK.Name or TK.Num or TK.Str or TK.Param || ts[y - 2].IsOp(")") || ts[y - 2].Is("END") || (ts[y - 2].K == TK.Word && !Lexer.Keywords.Contains(ts[y - 2].T))))
            { alias = ts[y - 1].T; ee = y - 1; }
            else if (y - x >= 3 && ts[x + 1].IsOp("=") && (ts[x].K == TK.Name && ts[x].Parts.Length == 1 || ts[x].K == TK.Word)) { alias = ts[x].T; x += 2; }
            var name = alias ?? (ee - x == 1 && ts[x].K is TK.Name or TK.Word && !ts[x].Is("NULL") ? ts[x].Parts[^1] : "");
            r.Add((name, TypeOf(ts, x, ee, ctx)));
        }
        return r;
    }

    SqlType? ColType(string[] p, Ctx ctx)
    {
        if (p.Length == 1)
        {
            foreach (var t in ctx.Alias.Values.Distinct()) if (t.Col(p[0]) is { } c) return c.Type;
            return _ps.TryGetValue(p[0], out var pp) ? pp.Type : null;
        }
        var tab = p.Length == 2 && ctx.Alias.TryGetValue(p[0], out var at) ? at : ctx.Alias.GetValueOrDefault(p[^2]) ?? Table(p[..^1]);
        return tab?.Col(p[^1])?.Type;
    }

    static bool OperandEnd(Tok t) => t.K is TK.Name or TK.Num or TK.Str or TK.Param or TK.GlobalVar || t.IsOp(")") || t.Is("END") || (t.K == TK.Word && !Lexer.Keywords.Contains(t.T));

    SqlType? TypeOf(List<Tok> ts, int a, int b, Ctx ctx)
    {
        if (a >= b) return null;
        while (ts[a].IsOp("(") && Match(ts, a) == b - 1)
        {
            if (ts[a + 1].Is("SELECT")) return AnalyzeSelect(ts, a + 1, b - 1, ctx)?.FirstOrDefault().Type;
            a++; b--;
        }
        // binary arithmetic at depth 0
        var ops = new List<int>(); int d = 0, cs = 0;
        for (int i = a; i < b; i++)
        {
            var t = ts[i];
            if (t.IsOp("(")) d++; else if (t.IsOp(")")) d--;
            else if (d == 0) { if (t.Is("CASE")) cs++; else if (t.Is("END")) cs--; else if (cs == 0 && t.K == TK.Op && "+-*/%".Contains(t.T) && i > a && OperandEnd(ts[i - 1])) ops.Add(i); }
        }
        if (ops.Count > 0)
        {
            SqlType? r = null; int s = a; bool plus = ops.Any(o => ts[o].T == "+"), text = true;
            foreach (var o in ops.Append(b))
            {
                var ot = TypeOf(ts, s, o, ctx); s = o + 1;
                if (ot != null && !Types.IsText(ot.Kind)) text = false;
                if (ot != null && ot.Kind == SqlKind.Decimal && r?.Kind == SqlKind.Decimal) r = new SqlType(SqlKind.Decimal, -1, 38, Math.Max(r.Scale, ot.Scale));
                else r = Types.Higher(r, ot);
            }
            return text && plus ? Types.NVarMax : r;
        }
        var f = ts[a];
        if (f.IsOp("-") || f.IsOp("+") || f.IsOp("~")) return TypeOf(ts, a + 1, b, ctx);
        switch (f.K)
        {
            case TK.Str: return new SqlType(f.N ? SqlKind.NVarChar : SqlKind.VarChar, Math.Max(1, f.T.Length));
            case TK.Num:
                if (f.T.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return new SqlType(SqlKind.VarBinary, Math.Max(1, (f.T.Length - 2) / 2));
                if (f.T.Contains('e') || f.T.Contains('E')) return Types.Float;
                if (f.T.Contains('.')) { var sc = f.T.Length - f.T.IndexOf('.') - 1; var p = f.T.Replace(".", "").TrimStart('0').Length; return new SqlType(SqlKind.Decimal, -1, (byte)Math.Max(Math.Max(p, sc), 1), (byte)sc); }
                return long.TryParse(f.T, out var lv) && lv <= int.MaxValue ? Types.Int : new SqlType(SqlKind.Decimal, -1, (byte)Math.Min(38, f.T.Length), 0);
            case TK.Param: return _ps.TryGetValue(f.T, out var pp) ? pp.Type : null;
            case TK.GlobalVar: return f.T.ToUpperInvariant() is "@@IDENTITY" ? new SqlType(SqlKind.Decimal, -1, 38, 0) : f.T.ToUpperInvariant() is "@@VERSION" ? Types.NVarMax : Types.Int;
            case TK.Name: return ColType(f.Parts, ctx);
        }
        if (f.Is("NULL")) return null;
        if (f.Is("CASE"))
        {
            SqlType? r = null; d = 0; cs = 0;
            for (int i = a + 1; i < b; i++)
            {
                var t = ts[i];
                if (t.IsOp("(")) d++; else if (t.IsOp(")")) d--;
                else if (d == 0) { if (t.Is("CASE")) cs++; else if (t.Is("END")) cs--; else if (cs == 0 && (t.Is("THEN") || t.Is("ELSE"))) { int e = Find(ts, i + 1, b, "WHEN", "ELSE", "END"); r = Types.Higher(r, TypeOf(ts, i + 1, e < 0 ? b : e, ctx)); } }
            }
            return r;
        }
        if (f.Is("NEXT") && a + 3 < b) { var p = ts[a + 3].Parts; var ty = Scalar("SELECT type FROM __sequences WHERE schema_name = @s AND name = @n", ("@s", p.Length > 1 ? p[^2] : "dbo"), ("@n", p[^1])); return ty == null ? Types.BigInt : Types.Parse((string)ty); }
        if (f.Is("CURRENT_TIMESTAMP")) return new SqlType(SqlKind.DateTime);
        if (f.K == TK.Word && a + 1 < b && ts[a + 1].IsOp("(")) return FuncType(ts, a, Match(ts, a + 1), ctx);
        if (f.K == TK.Word && b - a == 1) return ColType(f.Parts, ctx);
        return null;
    }

    SqlType? FuncType(List<Tok> ts, int a, int m, Ctx ctx)
    {
        var args = Split(ts, a + 2, m);
        SqlType? Arg(int k) { if (k >= args.Count) return null; var (x, y) = args[k]; if (x < y && (ts[x].Is("DISTINCT") || ts[x].Is("ALL"))) x++; return TypeOf(ts, x, y, ctx); }
        switch (ts[a].U)
        {
            case "COUNT": return Types.Int;
            case "COUNT_BIG" or "ROW_NUMBER" or "RANK" or "DENSE_RANK": return Types.BigInt;
            case "SUM":
                var s = Arg(0);
                return s?.Kind switch
                {
                    SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int => Types.Int, SqlKind.Decimal => new SqlType(SqlKind.Decimal, -1, 38, s.Scale),
                    SqlKind.Real => Types.Float, _ => s
                };
            case "AVG":
                var v = Arg(0);
                return v?.Kind switch
                {
                    SqlKind.Bit or SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int => Types.Int, SqlKind.Decimal => new SqlType(SqlKind.Decimal, -1, 38, Math.Max((byte)6, v.Scale)),
                    SqlKind.Real => Types.Float, _ => v
                };
            case "MIN" or "MAX" or "ABS" or "ROUND" or "NULLIF" or "SIGN": return Arg(0);
            case "ISNULL": return Arg(0) ?? Arg(1);
            case "COALESCE": { SqlType? r = null; for (int k = 0; k < args.Count; k++) r = Types.Higher(r, Arg(k)); return r; }
            case "IIF": return Types.Higher(Arg(1), Arg(2));
            case "CAST" or "TRY_CAST":
                { int asI = LastAs(ts, a + 2, m); int j = asI + 1; return asI < 0 ? null : Types.ReadType(ts, ref j); }
            case "CONVERT" or "TRY_CONVERT": { int j = a + 2; return Types.ReadType(ts, ref j); }
            case "GETDATE" or "GETUTCDATE": return new SqlType(SqlKind.DateTime);
            case "SYSDATETIME" or "SYSUTCDATETIME": return new SqlType(SqlKind.DateTime2, -1, 0, 7);
            case "SYSDATETIMEOFFSET": return new SqlType(SqlKind.DateTimeOffset, -1, 0, 7);
            case "DATEADD": return Arg(2);
            case "EOMONTH": return new SqlType(SqlKind.Date);
            // These are typed int even for max-length arguments, for which SQL Server returns
            // bigint from LEN, CHARINDEX and DATALENGTH.
            case "LEN" or "CHARINDEX" or "DATALENGTH" or "OBJECT_ID" or "SCHEMA_ID" or "PATINDEX" or "ASCII" or "UNICODE": return Types.Int;
            case "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "TRIM" or "REPLACE" or "SUBSTRING" or "LEFT" or "RIGHT" or "REVERSE" or "STUFF" or "REPLICATE":
                var st = Arg(0); return st != null && Types.IsText(st.Kind) ? st with { Length = -1 } : Types.NVarMax;
            case "CONCAT" or "STRING_AGG" or "FORMAT" or "DATENAME" or "DB_NAME" or "SCHEMA_NAME" or "OBJECT_NAME" or "CHAR" or "NCHAR" or "QUOTENAME": return Types.NVarMax;
            case "LOG" or "LOG10" or "EXP" or "RAND" or "PI": return Types.Float;
            case "NEWID": return new SqlType(SqlKind.UniqueIdentifier);
            case "SCOPE_IDENTITY" or "IDENT_CURRENT": return new SqlType(SqlKind.Decimal, -1, 38, 0);
        }
        return null;
    }

    static int LastAs(List<Tok> ts, int a, int b) { int r = -1, d = 0; for (int i = a; i < b; i++) { if (ts[i].IsOp("(")) d++; else if (ts[i].IsOp(")")) d--; else if (d == 0 && ts[i].Is("AS")) r = i; } return r; }

    // ---- emission ----
    string Emit(List<Tok> ts, int a, int b, Ctx ctx) { var sb = new StringBuilder(); EmitScope(ts, a, b, ctx, sb); return sb.ToString().Trim(); }
    string Emit(List<Tok> ts, Ctx ctx) => Emit(ts, 0, ts.Count, ctx);

    void EmitScope(List<Tok> ts, int a, int b, Ctx ctx, StringBuilder sb)
    {
        string? limit = null;
        for (int i = a; i < b; i++)
        {
            var t = ts[i]; var prev = i > a ? ts[i - 1] : null;
            switch (t.K)
            {
                case TK.Op when t.T == "(":
                    {
                        int m = Match(ts, i);
                        sb.Append(" ("); EmitScope(ts, i + 1, m, ctx, sb); sb.Append(')'); i = m; break;
                    }
                case TK.Op when t.T == "+":
                    {
                        var (l, r) = (OperandType(ts, i - 1, true, a, ctx), OperandType(ts, i + 1, false, b, ctx));
                        bool lt = l != null && Types.IsText(l.Kind), rt = r != null && Types.IsText(r.Kind);
                        sb.Append((lt && (r == null || rt)) || (rt && l == null) ? " ||" : " +"); break;
                    }
                case TK.Op: sb.Append(' ').Append(t.T == "!=" ? "<>" : t.T); break;
                case TK.Str: sb.Append(' ').Append(Implicit(ts, i, a, b, ctx, "'" + t.T.Replace("'", "''") + "'")); break;
                case TK.Num: sb.Append(' ').Append(t.T.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "X'" + t.T[2..] + "'" : t.T); break;
                case TK.Param:
                    if (!_ps.TryGetValue(t.T, out var p)) throw new SqlServerError(137, $"Must declare the scalar variable \"{t.T}\".");
                    _used.Add(p.Name); sb.Append(' ').Append(Types.IsText(p.Type.Kind) ? Implicit(ts, i, a, b, ctx, p.Name) : p.Name); break;
                case TK.GlobalVar:
                    // Global variables other than the four named become 0, including @@ERROR and
                    // @@SPID, which SQL Server fills in; @@IDENTITY maps to SQLite's
                    // last_insert_rowid(), which also changes on inserts into tables with no
                    // identity column.
                    sb.Append(' ').Append(t.T.ToUpperInvariant() switch
                    {
                        "@@TRANCOUNT" => _tran.ToString(CultureInfo.InvariantCulture), "@@ROWCOUNT" => _rowcount.ToString(CultureInfo.InvariantCulture), "@@IDENTITY" => "last_insert_rowid()",
                        "@@VERSION" => "'Microsoft SQL Server 2022 (SQL Server stand-in on SQLite)'", _ => "0"
                    }); break;
                case TK.Name: EmitName(ts, i, sb); break;
                default: // Word
                    var u = t.U;
                    if (u == "TOP" && prev != null && (prev.Is("SELECT") || prev.Is("DISTINCT") || prev.Is("ALL")))
                    {
                        int j = i + 1;
                        if (ts[j].IsOp("(")) { int m = Match(ts, j); limit = Emit(ts, j + 1, m, ctx); i = m; } else { limit = Emit(ts, j, j + 1, ctx); i = j; }
                        if (i + 1 < b && ts[i + 1].Is("PERCENT")) i++;
                        // PERCENT is dropped, so the number is taken as a row count, and WITH TIES
                        // is dropped, so tied rows are not added as in SQL Server.
                        if (i + 2 < b && ts[i + 1].Is("WITH") && ts[i + 2].Is("TIES")) i += 2;
                        break;
                    }
                    // TOP in UPDATE or DELETE is dropped, so every matching row is changed,
                    // whereas SQL Server stops at the given count.
                    if (u == "TOP" && prev != null && (prev.Is("UPDATE") || prev.Is("DELETE"))) { i = ts[i + 1].IsOp("(") ? Match(ts, i + 1) : i + 1; break; }
                    if (u == "OFFSET")
                    {
                        int r = Find(ts, i + 1, b, "ROWS", "ROW"); var off = Emit(ts, i + 1, r, ctx); var lim = "-1"; int k = r + 1;
                        if (k < b && ts[k].Is("FETCH")) { int r2 = Find(ts, k + 2, b, "ROWS", "ROW"); lim = Emit(ts, k + 2, r2, ctx); k = r2 + 1; if (k < b && ts[k].Is("ONLY")) k++; }
                        sb.Append(" LIMIT ").Append(lim).Append(" OFFSET ").Append(off); i = k - 1; limit = null; break;
                    }
                    if (u == "NEXT" && i + 3 < b && ts[i + 1].Is("VALUE") && ts[i + 2].Is("FOR")) { sb.Append(' ').Append(NextVal(ts[i + 3].Parts)); i += 3; break; }
                    // Table hints are removed, so the locking and index choices they request in
                    // SQL Server do not happen here.
                    if (u == "WITH" && i + 2 < b && ts[i + 1].IsOp("(") && Hints.Contains(ts[i + 2].T)) { i = Match(ts, i + 1); break; }
                    // Only the COLLATE keyword and the collation name after it are dropped, so the
                    // expression keeps its default comparison instead of the named collation.
                    if (u == "COLLATE") { i++; break; }
                    // OPTION query hints are removed and have no effect.
                    if (u == "OPTION" && i + 1 < b && ts[i + 1].IsOp("(")) { i = Match(ts, i + 1); break; }
                    if (u == "CURRENT_TIMESTAMP") { sb.Append(' ').Append(NowLocal); break; }
                    // WITHIN GROUP is removed, so STRING_AGG joins values in whatever order SQLite
                    // yields rather than the requested order.
                    if (u == "WITHIN" && i + 2 < b && ts[i + 1].Is("GROUP")) { i = Match(ts, i + 2); break; }
                    if (i + 1 < b && ts[i + 1].IsOp("(") && !(prev != null && (prev.Is("INTO") || prev.Is("TABLE")))) { i = EmitFunc(ts, i, ctx, sb); break; }
                    sb.Append(' ').Append(t.T); break;
            }
        }
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
    }

    SqlType? OperandType(List<Tok> ts, int k, bool left, int bound, Ctx ctx)
    {
        if (left ? k < bound : k >= bound) return null;
        SqlType? ty;
        if (left)
        {
            if (ts[k].IsOp(")"))
            {
                int d = 0, o = k; for (; o >= bound; o--) { if (ts[o].IsOp(")")) d++; else if (ts[o].IsOp("(") && --d == 0) break; }
                ty = o > bound && ts[o - 1].K == TK.Word ? TypeOf(ts, o - 1, k + 1, ctx) : TypeOf(ts, o, k + 1, ctx);
            }
            else ty = TypeOf(ts, k, k + 1, ctx);
        }
        else
        {
            if (ts[k].K == TK.Word && k + 1 < bound && ts[k + 1].IsOp("(")) ty = TypeOf(ts, k, Match(ts, k + 1) + 1, ctx);
            else if (ts[k].IsOp("(")) ty = TypeOf(ts, k, Match(ts, k) + 1, ctx);
            else ty = TypeOf(ts, k, k + 1, ctx);
        }
        return ty;
    }

    // SQL Server converts a text literal or parameter compared with (or set to, or IN a list for) a bit or date column to that type; SQLite would compare the text as it is
    string Implicit(List<Tok> ts, int i, int a, int b, Ctx ctx, string e)
    {
        static bool Cmp(Tok t) => t.K == TK.Op && t.T is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=";
        SqlType? o = null;
        if (i > a && Cmp(ts[i - 1])) o = OperandType(ts, i - 2, true, a, ctx);
        else if (i + 1 < b && Cmp(ts[i + 1])) o = OperandType(ts, i + 2, false, b, ctx);
        else if (i > 0 && (ts[i - 1].IsOp("(") || ts[i - 1].IsOp(",")) && i + 1 < ts.Count && (ts[i + 1].IsOp(")") || ts[i + 1].IsOp(",")))
        {
            int d = 0, lp = i - 1;
            for (; lp >= 0; lp--) { if (ts[lp].IsOp(")")) d++; else if (ts[lp].IsOp("(") && d-- == 0) break; }
            if (lp > 1 && ts[lp - 1].Is("IN")) o = OperandType(ts, ts[lp - 2].Is("NOT") ? lp - 3 : lp - 2, true, 0, ctx);
        }
        return o?.Kind switch { SqlKind.Bit => $"__bit({e})", SqlKind.Date => $"__date({e})", SqlKind.DateTime or SqlKind.DateTime2 => $"__dt({e})", _ => e };
    }

    void EmitName(List<Tok> ts, int i, StringBuilder sb)
    {
        var p = ts[i].Parts; sb.Append(' ');
        if (p.Length == 2 && (p[0].Equals("inserted", StringComparison.OrdinalIgnoreCase) || p[0].Equals("deleted", StringComparison.OrdinalIgnoreCase))) { sb.Append(p[1] == "*" ? "*" : Q(p[1])); return; }
        int s = p.Length >= 2 && IsSchema(p[0]) ? 0 : p.Length >= 3 && (IsSchema(p[1]) || p[1] == "") ? 1 : p.Length >= 4 && (IsSchema(p[2]) || p[2] == "") ? 2 : -1;
        if (s < 0) { sb.Append(string.Join(".", p.Select(x => x == "*" ? "*" : Q(x)))); return; }
        var schema = p[s] == "" ? "dbo" : p[s]; var name = p[s + 1]; bool dbo = schema.Equals("dbo", StringComparison.OrdinalIgnoreCase);
        if (p.Length > s + 2) { sb.Append(Q(name)).Append('.').Append(string.Join(".", p[(s + 2)..].Select(x => x == "*" ? "*" : Q(x)))); return; }
        sb.Append(Q(dbo ? name : schema + "." + name));
        var prev = i > 0 ? ts[i - 1] : null;
        if (!dbo && prev != null && (prev.Is("FROM") || prev.Is("JOIN") || prev.IsOp(",")) && AliasAt(ts, i + 1) == null) sb.Append(" AS ").Append(Q(name));
    }

    int EmitFunc(List<Tok> ts, int i, Ctx ctx, StringBuilder sb)
    {
        int m = Match(ts, i + 1); var args = Split(ts, i + 2, m);
        string A(int k) => k < args.Count ? Emit(ts, args[k].a, args[k].b, ctx) : "NULL";
        string Part() => args.Count > 0 ? "'" + ts[args[0].a].T.Trim('\'') + "'" : "'day'";
        sb.Append(' ');
        switch (ts[i].U)
        {
            case "ISNULL": sb.Append($"ifnull({A(0)}, {A(1)})"); break;
            case "LEN": sb.Append($"length(rtrim({A(0)}))"); break;
            case "DATALENGTH": sb.Append($"length(CAST({A(0)} AS BLOB))"); break;
            case "GETDATE" or "SYSDATETIME": sb.Append(NowLocal); break;
            case "GETUTCDATE" or "SYSUTCDATETIME": sb.Append(NowUtc); break;
            // The offset is always +00:00 with the time in UTC, while SQL Server returns local
            // time with the server's offset.
            case "SYSDATETIMEOFFSET": sb.Append("strftime('%Y-%m-%d %H:%M:%f0000 +00:00','now')"); break;
            case "DATEADD": sb.Append($"__dateadd({Part()}, {A(1)}, {A(2)})"); break;
            // The optional month-offset argument of EOMONTH is ignored.
            case "EOMONTH": sb.Append($"__date(date({A(0)}, 'start of month', '+1 month', '-1 day'))"); break;
            // TRY_CAST and TRY_CONVERT are emitted like CAST and CONVERT, and SQLite's CAST does
            // not fail, so a value that cannot convert gives SQLite's result (0 for 'abc' as
            // INTEGER) rather than NULL as in SQL Server.
            case "CAST" or "TRY_CAST":
                { int asI = LastAs(ts, i + 2, m); int j = asI + 1; var ty = Types.ReadType(ts, ref j) ?? throw new SqlServerError(243, "Type is not a defined system type."); sb.Append(Cast(Emit(ts, i + 2, asI, ctx), ty, ts, i + 2, asI)); break; }
            // The style argument of CONVERT is ignored, so date and number formats chosen by a
            // style code do not apply.
            case "CONVERT" or "TRY_CONVERT":
                { int j = args[0].a; var ty = Types.ReadType(ts, ref j) ?? throw new SqlServerError(243, "Type is not a defined system type."); sb.Append(Cast(A(1), ty, ts, args[1].a, args[1].b)); break; }
            // A third, start-position argument of CHARINDEX is dropped.
            case "CHARINDEX": sb.Append($"instr({A(1)}, {A(0)})"); break;
            case "SUBSTRING": sb.Append($"substr({A(0)}, {A(1)}, {A(2)})"); break;
            case "LEFT": sb.Append($"substr({A(0)}, 1, {A(1)})"); break;
            case "RIGHT": sb.Append($"substr({A(0)}, -({A(1)}))"); break;
            case "CONCAT": sb.Append('(').Append(string.Join(" || ", args.Select((_, k) => $"ifnull({A(k)}, '')"))).Append(')'); break;
            case "STRING_AGG": sb.Append($"group_concat({A(0)}, {A(1)})"); break;
            case "COUNT_BIG": sb.Append("count(").Append(Emit(ts, i + 2, m, ctx)).Append(')'); break;
            case "NEWID": sb.Append("__newid()"); break;
            // A second, object-type argument of OBJECT_ID is not used.
            case "OBJECT_ID": sb.Append($"(SELECT id FROM __tables WHERE schema_name || '.' || name = __objname({A(0)}) COLLATE NOCASE)"); break;
            case "SCHEMA_ID": sb.Append(args.Count == 0 ? "1" : $"(SELECT id FROM __schemas WHERE name = {A(0)})"); break;
            case "SCHEMA_NAME": sb.Append(args.Count == 0 ? "'dbo'" : $"(SELECT name FROM __schemas WHERE id = {A(0)})"); break;
            case "OBJECT_NAME": sb.Append($"(SELECT name FROM __tables WHERE id = {A(0)})"); break;
            case "DB_NAME": sb.Append('\'').Append(_db.Replace("'", "''")).Append('\''); break;
            case "SCOPE_IDENTITY": sb.Append("last_insert_rowid()"); break;
            default: sb.Append(ts[i].T).Append('('); EmitScope(ts, i + 2, m, ctx, sb); sb.Append(')'); break;
        }
        return m;
    }

    static string Cast(string e, SqlType ty, List<Tok> ts, int a, int b) => ty.Kind switch
    {
        SqlKind.Bit => b - a == 1 && ts[a].K == TK.Num ? (ts[a].T == "0" ? "0" : "1") : $"(CAST({e} AS INTEGER) <> 0)",
        SqlKind.TinyInt or SqlKind.SmallInt or SqlKind.Int or SqlKind.BigInt => $"CAST({e} AS INTEGER)",
        SqlKind.Decimal => $"round(CAST({e} AS REAL), {ty.Scale})", SqlKind.Money => $"round(CAST({e} AS REAL), 4)",
        SqlKind.Float or SqlKind.Real => $"CAST({e} AS REAL)",
        SqlKind.Date => $"__date({e})", SqlKind.DateTime or SqlKind.DateTime2 => $"__dt({e})",
        SqlKind.UniqueIdentifier => $"upper({e})", SqlKind.VarBinary => $"CAST({e} AS BLOB)",
        SqlKind.DateTimeOffset or SqlKind.Time => e,
        _ => $"CAST({e} AS TEXT)"
    };

    string NextVal(string[] p)
    {
        var s = p.Length > 1 && p[^2] != "" ? p[^2] : "dbo";
        var v = Scalar("UPDATE __sequences SET next = next + inc WHERE schema_name = @s AND name = @n RETURNING next - inc", ("@s", s), ("@n", p[^1]))
            ?? throw new SqlServerError(208, $"Invalid object name '{string.Join(".", p)}'.");
        return Convert.ToString(v, CultureInfo.InvariantCulture)!;
    }
}
