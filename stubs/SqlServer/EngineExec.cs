// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: running each T-SQL statement of a batch.
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace SqlServerStandIn;

public sealed partial class Session
{
    public partial List<Result> Execute(string sql, IReadOnlyList<Param> parameters)
    {
        var res = new List<Result>();
        try
        {
            Catalog(); _fmtOnly = false;
            _ps = new(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters) { var n = p.Name.StartsWith('@') ? p.Name : "@" + p.Name; _ps[n] = p with { Name = n }; }
            foreach (var st in Lexer.Parse(Lexer.Lex(sql))) Run(st, res);
        }
        catch (SqliteException e) { throw Err(e); }
        catch (Exception e) when (e is not SqlServerError) { Console.Error.WriteLine($"stand-in engine: {e}"); throw new SqlServerError(50000, e.Message); }
        return res;
    }

    void Run(Stmt st, List<Result> res)
    {
        _used.Clear();
        var ts = st.T;
        switch (st.Kind)
        {
            case "IF": if (Cond(st.Cond!)) { if (st.Then != null) Run(st.Then, res); } else if (st.Else != null) Run(st.Else, res); break;
            case "BLOCK": foreach (var s in st.Block!) Run(s, res); break;
            case "SELECT" or "WITH": res.Add(Select(ts)); break;
            case "INSERT" or "UPDATE" or "DELETE": Dml(ts, res); break;
            case "MERGE": Merge(ts, res); break;
            case "SET":
                // Only variable assignment and FMTONLY are acted on. Any other SET option, such as
                // NOCOUNT or XACT_ABORT, is accepted and ignored here, while SQL Server applies
                // it.
                if (ts.Count > 3 && ts[1].K == TK.Param && ts[2].IsOp("=")) SetVar(ts[1].T, ts, 3);
                else if (ts.Count > 2 && ts[1].Is("FMTONLY")) _fmtOnly = ts[2].Is("ON");
                break;
            case "DECLARE": Declare(ts); break;
            case "CREATE": Create(ts); break;
            case "ALTER": Alter(ts); break;
            case "DROP": Drop(ts); break;
            case "TRUNCATE":
                {
                    var t = TableOrThrow(ts[2].Parts); Exec($"DELETE FROM {Q(t.Sq)}");
                    // After this, identity numbering restarts at 1, even for a column declared
                    // with a higher seed. SQL Server's TRUNCATE restarts at the declared seed.
                    if (t.Cols.Any(c => c.Identity)) Exec("DELETE FROM sqlite_sequence WHERE name = @n", ("@n", t.Sq));
                    break;
                }
            case "EXEC" when ts.Count > 1 && (ts[1].IsOp("(") || ts[1].Is("sp_executesql")):
                {
                    var ps = _ps; var inner = ts.Where(t => t.K == TK.Str).Select(t => t.T).FirstOrDefault() ?? "";
                    if (ts[1].IsOp("(")) inner = string.Concat(ts.Skip(2).TakeWhile(t => !t.IsOp(")")).Where(t => t.K == TK.Str).Select(t => t.T));
                    foreach (var s in Lexer.Parse(Lexer.Lex(inner))) Run(s, res);
                    _ps = ps; break;
                }
            case "EXEC": res.Add(ExecProc(ts)); break;
            case "BEGIN": Begin(); break;
            case "COMMIT": Commit(); break;
            // Inside a transaction, any named ROLLBACK is treated as a rollback to a savepoint of
            // that name. SQL Server rolls back the whole transaction when the name is the
            // transaction's own.
            case "ROLLBACK" when ts.Count > 2 && _tran > 0: Raw($"ROLLBACK TO {Q(ts[2].Parts[^1])}"); Catalog(true); break;
            case "ROLLBACK": Rollback(); break;
            // SAVE outside a transaction is silently skipped here, where SQL Server raises an
            // error.
            case "SAVE": if (_tran > 0) Raw($"SAVEPOINT {Q(ts[^1].Parts[^1])}"); break;
            // RETURN does not end the batch here, so later statements still run, unlike SQL
            // Server. PRINT sends no message, and USE does not switch database.
            case "PRINT" or "USE" or "GO" or "RETURN": break;
            default: throw new SqlServerError(102, $"Incorrect syntax near '{ts.FirstOrDefault()}'.");
        }
    }

    bool Cond(List<Tok> c)
    {
        var ctx = BuildCtx(c);
        return Convert.ToInt64(Run1($"SELECT CASE WHEN {Emit(c, ctx)} THEN 1 ELSE 0 END")) == 1;
    }

    object? Run1(string sql) { using var cmd = Cmd(sql); var v = cmd.ExecuteScalar(); return v is DBNull ? null : v; }

    SqliteCommand Cmd(string sql)
    {
        var cmd = _c.CreateCommand(); cmd.CommandText = sql;
        foreach (var n in _used) { var p = _ps[n]; cmd.Parameters.AddWithValue(p.Name, Types.ToStore(p.Value, p.Type)); }
        return cmd;
    }

    RowSet Query(string sql, List<(string Name, SqlType? Type)>? cols)
    {
        using var cmd = Cmd(sql); using var r = cmd.ExecuteReader();
        int n = r.FieldCount; var raw = new List<object?[]>();
        while (r.Read()) { var v = new object?[n]; for (int i = 0; i < n; i++) v[i] = r.IsDBNull(i) ? null : r.GetValue(i); raw.Add(v); }
        bool ok = cols != null && cols.Count == n; var columns = new List<Column>();
        for (int i = 0; i < n; i++)
            columns.Add(new Column(ok ? cols![i].Name : r.GetName(i), (ok ? cols![i].Type : null) ?? Types.Guess(raw.Select(x => x[i]))));
        foreach (var row in raw) for (int i = 0; i < n; i++) row[i] = Types.FromStore(row[i], columns[i].Type);
        _rowcount = raw.Count;
        return new RowSet(columns, raw);
    }

    RowSet Select(List<Tok> ts)
    {
        var ctx = BuildCtx(ts);
        int s = ts[0].Is("SELECT") ? 0 : Find(ts, 1, ts.Count, "SELECT");
        var cols = s >= 0 ? AnalyzeSelect(ts, s, ts.Count, ctx) : null;
        var sql = Emit(ts, ctx);
        // FMTONLY only shapes SELECT results. INSERT, UPDATE, DELETE, MERGE and DDL still run and
        // change data, whereas SQL Server executes no statements while FMTONLY is ON.
        return Query(_fmtOnly ? $"SELECT * FROM ({sql}) LIMIT 0" : sql, cols);
    }

    void Dml(List<Tok> ts, List<Result> res)
    {
        var ctx = BuildCtx(ts); int n = ts.Count;
        if (ts[0].Is("DELETE"))
        {
            int j = ts[1].Is("FROM") ? 2 : 1;
            if (j + 1 < n && ts[j + 1].Is("FROM"))
            {
                var al = ts[j].Parts[^1]; var t = ctx.Alias.GetValueOrDefault(al) ?? TableOrThrow(ts[j].Parts);
                var body = Emit(ts, j + 2, n, ctx);
                res.Add(new Affected(_rowcount = ExecN($"DELETE FROM {Q(t.Sq)} WHERE rowid IN (SELECT {Q(al)}.rowid FROM {body})")));
                return;
            }
        }
        if (ts[0].Is("INSERT")) ts = DateValues(ts, ctx);
        n = ts.Count;
        int o = Find(ts, 0, n, "OUTPUT");
        if (o < 0) { res.Add(new Affected(_rowcount = ExecN(Emit(ts, ctx)))); return; }
        int e = Find(ts, o + 1, n, "VALUES", "SELECT", "WHERE", "FROM", "DEFAULT"); if (e < 0) e = n;
        var cols = Items(ts, o + 1, e, ctx);
        var rest = ts.Take(o).Concat(ts.Skip(e)).ToList();
        res.Add(Query($"{Emit(rest, ctx)} RETURNING {Emit(ts, o + 1, e, ctx)}", cols));
    }

    long ExecN(string sql) { using var cmd = Cmd(sql); return cmd.ExecuteNonQuery(); }

    // INSERT … VALUES into date columns: store literals in the one date format the stand-in compares with
    List<Tok> DateValues(List<Tok> ts, Ctx ctx)
    {
        int v = Find(ts, 0, ts.Count, "VALUES"); var t = ctx.Target;
        if (v < 0 || t == null || !t.Cols.Any(c => Types.IsDate(c.Type.Kind) && c.Type.Kind != SqlKind.DateTimeOffset)) return ts;
        int lp = -1; for (int i = 0; i < v; i++) if (ts[i].IsOp("(")) { lp = i; break; }
        if (lp < 0) return ts;
        var names = Split(ts, lp + 1, Match(ts, lp)).Select(x => ts[x.a].Parts[^1]).ToList();
        var r = ts.Take(v + 1).ToList();
        foreach (var (ga, gb) in Split(ts, v + 1, ts.Count))
        {
            if (r.Count > v + 1) r.Add(new Tok(TK.Op, ","));
            if (!ts[ga].IsOp("(")) { r.AddRange(ts.Skip(ga).Take(gb - ga)); continue; }
            int m = Match(ts, ga); r.Add(ts[ga]); int k = 0;
            foreach (var (x, y) in Split(ts, ga + 1, m))
            {
                if (k > 0) r.Add(new Tok(TK.Op, ","));
                var c = k < names.Count ? t.Col(names[k]) : null; k++;
                bool wrap = c != null && Types.IsDate(c.Type.Kind) && c.Type.Kind != SqlKind.DateTimeOffset && ts[x].K == TK.Str;
                if (wrap) { r.Add(new Tok(TK.Word, c!.Type.Kind == SqlKind.Date ? "__date" : "__dt")); r.Add(new Tok(TK.Op, "(")); }
                r.AddRange(ts.Skip(x).Take(y - x));
                if (wrap) r.Add(new Tok(TK.Op, ")"));
            }
            r.AddRange(ts.Skip(m).Take(gb - m));
        }
        return r;
    }

    // EF's MERGE … USING (VALUES …) AS i (…) ON 1=0 WHEN NOT MATCHED THEN INSERT … OUTPUT …: one INSERT per source row
    void Merge(List<Tok> ts, List<Result> res)
    {
        int n = ts.Count, u = Find(ts, 1, n, "USING");
        if (u < 0 || !ts[u + 1].IsOp("(") || !ts[u + 2].Is("VALUES") || Find(ts, u, n, "MATCHED") is var mt && mt > 0 && !ts[mt - 1].Is("NOT"))
            throw new SqlServerError(102, "Only MERGE … USING (VALUES …) … WHEN NOT MATCHED THEN INSERT is supported by the stand-in.");
        var target = ts.Skip(1).Take(u - 1).Where(t => !t.Is("INTO")).ToList();
        int vm = Match(ts, u + 1); var rows = Split(ts, u + 3, vm).Select(r => Split(ts, r.a + 1, r.b - 1)).ToList();
        int k = vm + 1; if (ts[k].Is("AS")) k++;
        var alias = ts[k].T; var srcCols = Split(ts, k + 2, Match(ts, k + 1)).Select(x => ts[x.a].Parts[^1]).ToList();
        int ins = Find(ts, k, n, "INSERT"); int icEnd = Match(ts, ins + 1);
        int vals = ins + 1 < n ? Find(ts, icEnd + 1, n, "VALUES") : -1; int vEnd = Match(ts, vals + 1);
        int o = Find(ts, vEnd + 1, n, "OUTPUT");
        RowSet? all = null; long count = 0;
        foreach (var row in rows)
        {
            List<Tok> Sub(int a, int b)
            {
                var r = new List<Tok>();
                for (int i = a; i < b; i++)
                {
                    var t = ts[i]; int c;
                    if (t.K == TK.Name && t.Parts.Length == 2 && t.Parts[0].Equals(alias, StringComparison.OrdinalIgnoreCase) && (c = srcCols.FindIndex(s => s.Equals(t.Parts[1], StringComparison.OrdinalIgnoreCase))) >= 0)
                    {
                        var (x, y) = row[c]; bool one = y - x == 1;
                        if (!one) r.Add(new Tok(TK.Op, "(")); r.AddRange(ts.Skip(x).Take(y - x)); if (!one) r.Add(new Tok(TK.Op, ")"));
                    }
                    else r.Add(t);
                }
                return r;
            }
            var stmt = new List<Tok> { new(TK.Word, "INSERT"), new(TK.Word, "INTO") };
            stmt.AddRange(target); stmt.AddRange(ts.Skip(ins + 1).Take(icEnd - ins));
            if (o > 0) { stmt.Add(ts[o]); stmt.AddRange(Sub(o + 1, n)); }
            stmt.Add(ts[vals]); stmt.AddRange(Sub(vals + 1, vEnd + 1));
            var tmp = new List<Result>(); _used.Clear(); Dml(stmt, tmp);
            if (tmp[0] is RowSet rs) { if (all == null) all = rs; else all.Rows.AddRange(rs.Rows); } else if (tmp[0] is Affected af) count += af.Count;
        }
        res.Add(all ?? (Result)new Affected(count));
        _rowcount = all?.Rows.Count ?? count;
    }

    void SetVar(string name, List<Tok> ts, int a)
    {
        if (!_ps.TryGetValue(name, out var p)) throw new SqlServerError(137, $"Must declare the scalar variable \"{name}\".");
        var ctx = BuildCtx(ts); var v = Run1("SELECT " + Emit(ts, a, ts.Count, ctx));
        _ps[name] = p with { Value = Types.FromStore(v, p.Type) };
    }

    void Declare(List<Tok> ts)
    {
        foreach (var (a, b) in Split(ts, 1, ts.Count))
        {
            int j = a + 1; if (ts[j].Is("AS")) j++;
            var ty = Types.ReadType(ts, ref j) ?? throw new SqlServerError(2715, $"Column, parameter, or variable: cannot find data type {ts[j].T}.");
            _ps[ts[a].T] = new Param(ts[a].T, ty, null);
            if (j < b && ts[j].IsOp("=")) { _used.Clear(); SetVar(ts[a].T, ts.Take(b).ToList(), j + 1); }
        }
    }

    RowSet ExecProc(List<Tok> ts)
    {
        var name = ts.Count > 1 ? ts[1].Parts[^1] : "";
        // Only sp_tablecollations_100 exists here. Every other procedure name, including system
        // procedures SQL Server provides, raises error 2812.
        if (!name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase) || ts.Count < 3 || ts[2].K != TK.Str)
            throw new SqlServerError(2812, $"Could not find stored procedure '{name}'.");
        var t = TableOrThrow(Lexer.Lex(ts[2].T).First().Parts);
        var rows = t.Cols.Select((c, i) => new object?[] { i + 1, c.Name, Types.IsText(c.Type.Kind) ? Ti.Collation : null,
            Types.IsText(c.Type.Kind) ? "SQL_Latin1_General_CP1_CI_AS" : null }).ToList();
        return new RowSet([new("colid", Types.Int), new("name", Types.Sysname), new("tds_collation_100", new SqlType(SqlKind.VarBinary, Ti.Collation.Length)), new("collation_100", Types.Sysname)], rows);
    }

    // ---- DDL ----
    void Create(List<Tok> ts)
    {
        int i = 1; bool unique = false;
        if (ts[i].Is("UNIQUE")) { unique = true; i++; }
        // CLUSTERED and NONCLUSTERED are accepted but have no effect on how rows are stored.
        if (ts[i].Is("CLUSTERED") || ts[i].Is("NONCLUSTERED")) i++;
        switch (ts[i].U)
        {
            case "TABLE": CreateTable(ts, i + 1); break;
            case "INDEX":
                {
                    var ix = ts[i + 1].Parts[^1]; int on = i + 2; var t = TableOrThrow(ts[on + 1].Parts); int lp = on + 2;
                    var cols = Split(ts, lp + 1, Match(ts, lp)).Select(x => Q(ts[x.a].Parts[^1]) + (x.b - x.a > 1 && ts[x.a + 1].Is("DESC") ? " DESC" : ""));
                    Exec($"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Q(t.Sq + "." + ix)} ON {Q(t.Sq)} ({string.Join(", ", cols)})");
                    break;
                }
            case "SEQUENCE":
                {
                    var p = ts[i + 1].Parts; var ty = Types.BigInt; long start = 1, inc = 1;
                    for (int j = i + 2; j < ts.Count; j++)
                    {
                        if (ts[j].Is("AS")) { j++; ty = Types.ReadType(ts, ref j) ?? Types.BigInt; j--; }
                        else if (ts[j].Is("START")) { start = SignedNum(ts, j + 2); }
                        else if (ts[j].Is("INCREMENT")) { inc = SignedNum(ts, j + 2); }
                    }
                    Exec("INSERT INTO __sequences(schema_name, name, type, next, inc) VALUES (@s, @n, @t, @v, @i)", ("@s", p.Length > 1 ? p[^2] : "dbo"), ("@n", p[^1]), ("@t", Types.Text(ty)), ("@v", start), ("@i", inc));
                    break;
                }
            case "SCHEMA": Exec("INSERT OR IGNORE INTO __schemas(name) VALUES (@n)", ("@n", ts[i + 1].Parts[^1])); break;
            default: throw new SqlServerError(102, $"CREATE {ts[i].T} is not supported by the SQL Server stand-in.");
        }
        Catalog(true);
    }

    static long SignedNum(List<Tok> ts, int j) => ts[j].IsOp("-") ? -long.Parse(ts[j + 1].T, CultureInfo.InvariantCulture) : long.Parse(ts[j].T, CultureInfo.InvariantCulture);

    void CreateTable(List<Tok> ts, int i)
    {
        if (ts[i].Is("IF")) i += 3;
        var p = ts[i].Parts; var t = new TableInfo(0, p.Length > 1 && p[^2] != "" ? p[^2] : "dbo", p[^1]);
        if (Table(p) != null) throw new SqlServerError(2714, $"There is already an object named '{t.Name}' in the database.");
        int lp = i + 1, rp = Match(ts, lp); var defs = new List<string>(); var pk = new List<string>(); var extra = new List<string>(); var ctx = new Ctx();
        foreach (var (a, b) in Split(ts, lp + 1, rp))
        {
            int j = a; if (ts[j].Is("CONSTRAINT")) j += 2;
            if (ts[j].Is("PRIMARY") || ts[j].Is("UNIQUE") || ts[j].Is("FOREIGN") || ts[j].Is("CHECK"))
            {
                int cp = j; while (cp < b && !ts[cp].IsOp("(")) cp++;
                // Table-level CHECK constraints are dropped without being enforced, so rows SQL
                // Server would reject are accepted.
                if (ts[j].Is("CHECK") || cp >= b) continue;
                var cols = Split(ts, cp + 1, Match(ts, cp)).Select(x => ts[x.a].Parts[^1]).ToList();
                if (ts[j].Is("PRIMARY")) pk.AddRange(cols);
                else if (ts[j].Is("UNIQUE")) extra.Add($"UNIQUE ({string.Join(", ", cols.Select(Q))})");
                else extra.Add(ForeignKey(ts, Match(ts, cp) + 1, b, cols));
                continue;
            }
            var (col, def, colPk, fk) = ColumnDef(ts, a, b, ctx);
            t.Cols.Add(col); defs.Add(def); if (colPk) pk.Add(col.Name); if (fk != null) extra.Add(fk);
        }
        for (int k = 0; k < pk.Count; k++) if (t.Col(pk[k]) is { } pc) pc.Pk = k + 1;
        var idCol = t.Cols.FirstOrDefault(c => c.Identity);
        var sql = new List<string>();
        for (int k = 0; k < t.Cols.Count; k++)
        {
            var c = t.Cols[k];
            sql.Add(c == idCol && pk.Count <= 1 ? $"{Q(c.Name)} INTEGER PRIMARY KEY AUTOINCREMENT{defs[k]}" : $"{Q(c.Name)} {Types.Storage(c.Type)}{(c.Nullable ? "" : " NOT NULL")}{defs[k]}");
        }
        if (pk.Count > 0 && !(idCol != null && pk.Count <= 1)) sql.Add($"PRIMARY KEY ({string.Join(", ", pk.Select(Q))})");
        sql.AddRange(extra);
        Exec($"CREATE TABLE {Q(t.Sq)} ({string.Join(", ", sql)})");
        if (idCol != null && _identitySeed > 1) Exec("INSERT INTO sqlite_sequence(name, seq) VALUES (@n, @s)", ("@n", t.Sq), ("@s", _identitySeed - 1));
        SaveTable(t);
    }

    long _identitySeed;

    string ForeignKey(List<Tok> ts, int r, int b, List<string> cols)
    {
        // REFERENCES t (c) [ON DELETE CASCADE|SET NULL|NO ACTION] [ON UPDATE …]
        var rt = TableOrThrow(ts[r + 1].Parts); int lp = r + 2; var rc = ts[lp].IsOp("(") ? Split(ts, lp + 1, Match(ts, lp)).Select(x => ts[x.a].Parts[^1]).ToList() : rt.Cols.Where(c => c.Pk > 0).Select(c => c.Name).ToList();
        var fk = $"FOREIGN KEY ({string.Join(", ", cols.Select(Q))}) REFERENCES {Q(rt.Sq)} ({string.Join(", ", rc.Select(Q))})";
        // Only ON DELETE CASCADE and ON DELETE SET NULL are carried over. ON UPDATE actions are
        // dropped, though SQL Server honours them.
        for (int j = r; j + 2 < b; j++) if (ts[j].Is("ON") && ts[j + 1].Is("DELETE")) fk += ts[j + 2].Is("CASCADE") ? " ON DELETE CASCADE" : ts[j + 2].Is("SET") ? " ON DELETE SET NULL" : "";
        return fk;
    }

    (ColInfo col, string def, bool pk, string? fk) ColumnDef(List<Tok> ts, int a, int b, Ctx ctx)
    {
        var name = ts[a].Parts[^1]; int j = a + 1;
        var ty = Types.ReadType(ts, ref j) ?? throw new SqlServerError(2715, $"Column, parameter, or variable #{name}: Cannot find data type {ts[j].T}.");
        bool nullable = true, identity = false, pk = false; string def = "", dflt = ""; string? fk = null; _identitySeed = 1;
        while (j < b)
        {
            var t = ts[j];
            if (t.Is("IDENTITY")) { identity = true; nullable = false; if (j + 1 < b && ts[j + 1].IsOp("(")) { _identitySeed = SignedNum(ts, j + 2); j = Match(ts, j + 1); } }
            else if (t.Is("NOT") && j + 1 < b && ts[j + 1].Is("NULL")) { nullable = false; j++; }
            else if (t.Is("NULL")) nullable = true;
            else if (t.Is("PRIMARY")) { pk = true; nullable = false; j++; }
            else if (t.Is("UNIQUE")) def += " UNIQUE";
            else if (t.Is("CONSTRAINT") || t.Is("COLLATE")) j++;
            else if (t.Is("DEFAULT"))
            {
                int e = Find(ts, j + 1, b, "CONSTRAINT", "NOT", "NULL", "PRIMARY", "UNIQUE", "REFERENCES", "CHECK", "IDENTITY", "COLLATE"); if (e < 0) e = b;
                dflt = "(" + string.Join(" ", ts.Skip(j + 1).Take(e - j - 1)) + ")";
                var ex = Emit(ts, j + 1, e, ctx);
                if (Types.IsDate(ty.Kind) && ts[j + 1].K == TK.Str) ex = $"'{Types.ToStore(ts[j + 1].T, ty)}'";
                def += $" DEFAULT ({ex})"; j = e - 1;
            }
            else if (t.Is("REFERENCES")) { int e = Find(ts, j + 1, b, "CONSTRAINT", "NOT", "NULL", "PRIMARY", "UNIQUE", "CHECK", "DEFAULT"); fk = ForeignKey(ts, j, e < 0 ? b : e, [name]); j = (e < 0 ? b : e) - 1; }
            else if (t.Is("CHECK") && j + 1 < b) j = Match(ts, j + 1);
            j++;
        }
        return (new ColInfo(name, ty, nullable, identity, 0, dflt == "" ? null : dflt), def, pk, fk);
    }

    void Alter(List<Tok> ts)
    {
        if (!ts[1].Is("TABLE")) throw new SqlServerError(102, "Only ALTER TABLE is supported by the SQL Server stand-in.");
        var t = TableOrThrow(ts[2].Parts); int i = 3;
        if (ts[i].Is("WITH")) i += 2;
        if (ts[i].Is("ADD") && !(ts[i + 1].Is("CONSTRAINT") || ts[i + 1].Is("PRIMARY") || ts[i + 1].Is("FOREIGN") || ts[i + 1].Is("CHECK") || ts[i + 1].Is("UNIQUE")))
        {
            int ord = t.Cols.Count;
            foreach (var (a, b) in Split(ts, i + 1, ts.Count))
            {
                if (ts[a].Is("COLUMN")) continue;
                var (col, def, _, _) = ColumnDef(ts, a, b, new Ctx());
                Exec($"ALTER TABLE {Q(t.Sq)} ADD COLUMN {Q(col.Name)} {Types.Storage(col.Type)}{(col.Nullable || col.Default == null ? "" : " NOT NULL")}{def}");
                SaveColumn(t, col, ++ord);
            }
        }
        else if (ts[i].Is("ADD") && Find(ts, i, ts.Count, "UNIQUE") is var uq && uq > 0)
        {
            int lp = uq; while (!ts[lp].IsOp("(")) lp++;
            var cols = Split(ts, lp + 1, Match(ts, lp)).Select(x => Q(ts[x.a].Parts[^1]));
            Exec($"CREATE UNIQUE INDEX IF NOT EXISTS {Q(t.Sq + "." + (ts[i + 1].Is("CONSTRAINT") ? ts[i + 2].Parts[^1] : "UQ"))} ON {Q(t.Sq)} ({string.Join(", ", cols)})");
        }
        else if (ts[i].Is("DROP") && ts[i + 1].Is("COLUMN"))
        {
            foreach (var (a, _) in Split(ts, i + 2, ts.Count))
            {
                Exec($"ALTER TABLE {Q(t.Sq)} DROP COLUMN {Q(ts[a].Parts[^1])}");
                Exec("DELETE FROM __columns WHERE table_id = @t AND name = @n", ("@t", t.Id), ("@n", ts[a].Parts[^1]));
            }
            Exec("UPDATE __columns SET ord = (SELECT count(*) FROM __columns c2 WHERE c2.table_id = __columns.table_id AND c2.ord <= __columns.ord) WHERE table_id = @t", ("@t", t.Id));
        }
        else if (ts[i].Is("ALTER") && ts[i + 1].Is("COLUMN"))
        {
            var (col, _, _, _) = ColumnDef(ts, i + 2, ts.Count, new Ctx());
            // ALTER COLUMN only rewrites the catalog entry. Existing values are neither converted
            // nor checked against the new type or nullability, unlike SQL Server, which converts
            // them or fails.
            Exec("UPDATE __columns SET type = @ty, nullable = @nu WHERE table_id = @t AND name = @n", ("@ty", Types.Text(col.Type)), ("@nu", col.Nullable ? 1 : 0), ("@t", t.Id), ("@n", col.Name));
        }
        Catalog(true);
    }

    void Drop(List<Tok> ts)
    {
        int i = 2; bool ifExists = i + 1 < ts.Count && ts[i].Is("IF") && ts[i + 1].Is("EXISTS"); if (ifExists) i += 2;
        switch (ts[1].U)
        {
            case "TABLE":
                foreach (var (a, _) in Split(ts, i, ts.Count))
                {
                    var t = Table(ts[a].Parts);
                    if (t == null) { if (ifExists) continue; throw new SqlServerError(3701, $"Cannot drop the table '{ts[a].Parts[^1]}', because it does not exist or you do not have permission."); }
                    Exec($"DROP TABLE {Q(t.Sq)}");
                    Exec("DELETE FROM __columns WHERE table_id = @t; DELETE FROM __tables WHERE id = @t", ("@t", t.Id));
                    _cat.Remove(t.Schema + "." + t.Name);
                }
                break;
            case "INDEX":
                {
                    var ix = ts[i].Parts; var tab = i + 2 < ts.Count && ts[i + 1].Is("ON") ? Table(ts[i + 2].Parts) : ix.Length > 1 ? Table(ix[..^1]) : null;
                    Exec($"DROP INDEX {(ifExists ? "IF EXISTS " : "")}{Q((tab != null ? tab.Sq + "." : "") + ix[^1])}");
                    break;
                }
            case "SEQUENCE": { var p = ts[i].Parts; Exec("DELETE FROM __sequences WHERE schema_name = @s AND name = @n", ("@s", p.Length > 1 ? p[^2] : "dbo"), ("@n", p[^1])); break; }
            default: throw new SqlServerError(102, $"DROP {ts[1].T} is not supported by the SQL Server stand-in.");
        }
        Catalog(true);
    }
}
