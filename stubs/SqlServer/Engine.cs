// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: databases, sessions, catalog and bulk load.
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace SqlServerStandIn;

public sealed partial class Engine
{
    readonly string _folder; readonly IReadOnlyDictionary<string, string> _init;
    readonly HashSet<string> _ready = new(StringComparer.OrdinalIgnoreCase);

    public partial Engine(string dataFolder, IReadOnlyDictionary<string, string> initScripts)
    {
        _folder = dataFolder; _init = initScripts; Directory.CreateDirectory(dataFolder);
    }

    /// <summary>
    /// Any database name opens or creates a SQLite file, which is empty unless an init script is
    /// configured for that name; SQL Server refuses to open a database that does not exist.
    /// </summary>
    public partial Session Open(string database)
    {
        if (string.IsNullOrWhiteSpace(database)) database = "master";
        var path = Path.Combine(_folder, string.Concat(database.ToLowerInvariant().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".db");
        lock (_ready)
        {
            if (_ready.Add(database) && !File.Exists(path))
            {
                var tmp = path + ".init";
                foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" }) File.Delete(f);
                using (var s = new Session(database, tmp))
                    if (_init.TryGetValue(database, out var script))
                        foreach (var batch in Lexer.SplitGo(File.ReadAllText(script)))
                            try { s.Execute(batch, []); }
                            catch (SqlServerError e) { Console.Error.WriteLine($"init {database}: Msg {e.Number}: {e.Message}"); }
                File.Move(tmp, path);
            }
        }
        return new Session(database, path);
    }
}

sealed class ColInfo(string name, SqlType type, bool nullable, bool identity, int pk, string? dflt)
{
    public string Name = name; public SqlType Type = type; public bool Nullable = nullable, Identity = identity; public int Pk = pk; public string? Default = dflt;
}

sealed class TableInfo(int id, string schema, string name)
{
    public int Id = id; public string Schema = schema, Name = name; public List<ColInfo> Cols = [];
    public string Sq => Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? Name : Schema + "." + Name;
    public ColInfo? Col(string n) => Cols.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
}

public sealed partial class Session
{
    readonly SqliteConnection _c; readonly string _db;
    int _tran; long _rowcount; bool _fmtOnly; long _schemaVer = -1;
    Dictionary<string, TableInfo> _cat = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _schemas = new(StringComparer.OrdinalIgnoreCase);

    internal Session(string database, string path)
    {
        _db = database;
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 60 }.ToString());
        _c.Open();
        Raw("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=60000; PRAGMA foreign_keys=ON; PRAGMA recursive_triggers=OFF;");
        Functions();
        // The catalog views list only base tables and their columns; TABLE_CONSTRAINTS holds only
        // primary keys, named PK_ plus the table name, and DATETIME_PRECISION is 7 for every date
        // type, whereas SQL Server also lists views and UNIQUE, FOREIGN KEY and CHECK constraints
        // under their declared names, and gives 3 for datetime and 0 for date.
        if ((long)Scalar("SELECT count(*) FROM sqlite_master WHERE name = '__tables'")! == 0) Raw($@"CREATE TABLE IF NOT EXISTS __schemas(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE);
INSERT OR IGNORE INTO __schemas VALUES (1,'dbo'),(3,'INFORMATION_SCHEMA'),(4,'sys');
CREATE TABLE IF NOT EXISTS __tables(id INTEGER PRIMARY KEY AUTOINCREMENT, schema_name TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, created TEXT);
CREATE TABLE IF NOT EXISTS __columns(table_id INTEGER, name TEXT COLLATE NOCASE, ord INTEGER, type TEXT, data_type TEXT COLLATE NOCASE, char_len INTEGER, num_prec INTEGER, num_scale INTEGER,
  nullable INTEGER, is_identity INTEGER, pk_ord INTEGER, dflt TEXT);
CREATE TABLE IF NOT EXISTS __sequences(schema_name TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, type TEXT, next INTEGER, inc INTEGER);
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.TABLES"" AS SELECT '{_db}' AS TABLE_CATALOG, schema_name AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM __tables;
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.COLUMNS"" AS SELECT '{_db}' AS TABLE_CATALOG, t.schema_name AS TABLE_SCHEMA, t.name AS TABLE_NAME, c.name AS COLUMN_NAME,
  c.ord AS ORDINAL_POSITION, c.dflt AS COLUMN_DEFAULT, CASE WHEN c.nullable THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, c.data_type AS DATA_TYPE, c.char_len AS CHARACTER_MAXIMUM_LENGTH,
  CASE WHEN c.char_len > 0 AND c.data_type LIKE 'n%' THEN c.char_len * 2 ELSE c.char_len END AS CHARACTER_OCTET_LENGTH, c.num_prec AS NUMERIC_PRECISION, c.num_scale AS NUMERIC_SCALE,
  CASE WHEN c.data_type LIKE 'date%' OR c.data_type = 'time' THEN 7 END AS DATETIME_PRECISION,
  CASE WHEN c.data_type LIKE '%char%' THEN 'SQL_Latin1_General_CP1_CI_AS' END AS COLLATION_NAME FROM __columns c JOIN __tables t ON t.id = c.table_id;
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.TABLE_CONSTRAINTS"" AS SELECT '{_db}' AS CONSTRAINT_CATALOG, schema_name AS CONSTRAINT_SCHEMA, 'PK_' || name AS CONSTRAINT_NAME,
  '{_db}' AS TABLE_CATALOG, schema_name AS TABLE_SCHEMA, name AS TABLE_NAME, 'PRIMARY KEY' AS CONSTRAINT_TYPE, 'NO' AS IS_DEFERRABLE, 'NO' AS INITIALLY_DEFERRED
  FROM __tables t WHERE EXISTS (SELECT 1 FROM __columns c WHERE c.table_id = t.id AND c.pk_ord > 0);
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.KEY_COLUMN_USAGE"" AS SELECT '{_db}' AS CONSTRAINT_CATALOG, t.schema_name AS CONSTRAINT_SCHEMA, 'PK_' || t.name AS CONSTRAINT_NAME,
  '{_db}' AS TABLE_CATALOG, t.schema_name AS TABLE_SCHEMA, t.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.pk_ord AS ORDINAL_POSITION FROM __columns c JOIN __tables t ON t.id = c.table_id WHERE c.pk_ord > 0;
CREATE VIEW IF NOT EXISTS ""sys.tables"" AS SELECT t.name AS name, t.id AS object_id, s.id AS schema_id, 'U' AS type, 'USER_TABLE' AS type_desc, t.created AS create_date, t.created AS modify_date, 0 AS is_ms_shipped
  FROM __tables t JOIN __schemas s ON s.name = t.schema_name;");
    }

    /// <summary>
    /// The sys.tables view here has only these eight columns, a small subset of the ones SQL Server
    /// provides.
    /// </summary>
    static readonly Dictionary<string, (string, SqlType)[]> SysViews = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INFORMATION_SCHEMA.TABLES"] = [("TABLE_CATALOG", Types.Sysname), ("TABLE_SCHEMA", Types.Sysname), ("TABLE_NAME", Types.Sysname), ("TABLE_TYPE", new(SqlKind.VarChar, 10))],
        ["INFORMATION_SCHEMA.COLUMNS"] = [("TABLE_CATALOG", Types.Sysname), ("TABLE_SCHEMA", Types.Sysname), ("TABLE_NAME", Types.Sysname), ("COLUMN_NAME", Types.Sysname),
            ("ORDINAL_POSITION", Types.Int), ("COLUMN_DEFAULT", new(SqlKind.NVarChar, 4000)), ("IS_NULLABLE", new(SqlKind.VarChar, 3)), ("DATA_TYPE", Types.Sysname),
            ("CHARACTER_MAXIMUM_LENGTH", Types.Int), ("CHARACTER_OCTET_LENGTH", Types.Int), ("NUMERIC_PRECISION", Types.TinyInt), ("NUMERIC_SCALE", Types.Int),
            ("DATETIME_PRECISION", Types.SmallInt), ("COLLATION_NAME", Types.Sysname)],
        ["INFORMATION_SCHEMA.TABLE_CONSTRAINTS"] = [("CONSTRAINT_CATALOG", Types.Sysname), ("CONSTRAINT_SCHEMA", Types.Sysname), ("CONSTRAINT_NAME", Types.Sysname), ("TABLE_CATALOG", Types.Sysname),
            ("TABLE_SCHEMA", Types.Sysname), ("TABLE_NAME", Types.Sysname), ("CONSTRAINT_TYPE", new(SqlKind.VarChar, 11)), ("IS_DEFERRABLE", new(SqlKind.VarChar, 2)), ("INITIALLY_DEFERRED", new(SqlKind.VarChar, 2))],
        ["INFORMATION_SCHEMA.KEY_COLUMN_USAGE"] = [("CONSTRAINT_CATALOG", Types.Sysname), ("CONSTRAINT_SCHEMA", Types.Sysname), ("CONSTRAINT_NAME", Types.Sysname), ("TABLE_CATALOG", Types.Sysname),
            ("TABLE_SCHEMA", Types.Sysname), ("TABLE_NAME", Types.Sysname), ("COLUMN_NAME", Types.Sysname), ("ORDINAL_POSITION", Types.Int)],
        ["sys.tables"] = [("name", Types.Sysname), ("object_id", Types.Int), ("schema_id", Types.Int), ("type", new(SqlKind.Char, 2)), ("type_desc", new(SqlKind.NVarChar, 60)),
            ("create_date", new(SqlKind.DateTime)), ("modify_date", new(SqlKind.DateTime)), ("is_ms_shipped", Types.Bit)],
    };

    void Raw(string sql) { using var cmd = _c.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }

    void Functions()
    {
        var inv = CultureInfo.InvariantCulture;
        string? Dt(object? v) => v is null or DBNull ? null : Types.ParseDate(v).ToString(Types.DtFormat, inv);
        _c.CreateFunction("__dt", (object? v) => Dt(v), true);
        _c.CreateFunction("__bit", (object? v) => v is not string s ? v : s.Trim().ToUpperInvariant() switch
        {
            "TRUE" => 1L, "FALSE" => 0L, var n when long.TryParse(n, NumberStyles.Integer, inv, out var l) => l != 0 ? 1L : 0L,
            _ => throw new SqlServerError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type bit.")
        }, true);
        _c.CreateFunction("__date", (object? v) => v is null or DBNull ? null : Types.ParseDate(v).Date.ToString(Types.DtFormat, inv), true);
        // Any date part not matched below, microsecond included, is taken as nanoseconds and
        // rounded down to 100 ns ticks, so DATEADD(microsecond, 5, d) leaves d unchanged (5 / 100
        // = 0 ticks); SQL Server adds microseconds there and rejects an unknown part.
        _c.CreateFunction("__dateadd", (string part, object? n, object? d) =>
        {
            if (n is null or DBNull || d is null or DBNull) return null;
            var x = Types.ParseDate(d); var k = Convert.ToDouble(n, inv);
            x = part.ToLowerInvariant() switch
            {
                "year" or "yy" or "yyyy" => x.AddYears((int)k), "quarter" or "qq" or "q" => x.AddMonths(3 * (int)k), "month" or "mm" or "m" => x.AddMonths((int)k),
                "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" => x.AddDays((int)k), "week" or "wk" or "ww" => x.AddDays(7 * (int)k),
                "hour" or "hh" => x.AddHours((int)k), "minute" or "mi" or "n" => x.AddMinutes((int)k), "second" or "ss" or "s" => x.AddSeconds((int)k),
                "millisecond" or "ms" => x.AddMilliseconds((int)k), _ => x.AddTicks((long)k / 100)
            };
            return x.ToString(Types.DtFormat, inv);
        }, true);
        _c.CreateFunction("__objname", (string? n) =>
        {
            if (n == null) return null;
            var t = Lexer.Lex(n).FirstOrDefault(); if (t == null) return null;
            var p = t.Parts; return p.Length == 1 ? "dbo." + p[0] : p[^2] + "." + p[^1];
        }, true);
        _c.CreateFunction("__newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
    }

    // catalog cache, reloaded whenever any connection changed the SQLite schema
    void Catalog(bool force = false)
    {
        long v; using (var cmd = _c.CreateCommand()) { cmd.CommandText = "PRAGMA schema_version"; v = (long)cmd.ExecuteScalar()!; }
        if (v == _schemaVer && !force) return;
        _schemaVer = v; var cat = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = _c.CreateCommand())
        {
            cmd.CommandText = "SELECT t.id, t.schema_name, t.name, c.name, c.type, c.nullable, c.is_identity, c.pk_ord, c.dflt FROM __tables t LEFT JOIN __columns c ON c.table_id = t.id ORDER BY t.id, c.ord";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var key = r.GetString(1) + "." + r.GetString(2);
                if (!cat.TryGetValue(key, out var ti)) cat[key] = ti = new TableInfo(r.GetInt32(0), r.GetString(1), r.GetString(2));
                if (!r.IsDBNull(3)) ti.Cols.Add(new ColInfo(r.GetString(3), Types.Parse(r.GetString(4)), r.GetInt64(5) != 0, r.GetInt64(6) != 0, r.GetInt32(7), r.IsDBNull(8) ? null : r.GetString(8)));
            }
        }
        _schemas.Clear();
        using (var cmd = _c.CreateCommand()) { cmd.CommandText = "SELECT name FROM __schemas"; using var r = cmd.ExecuteReader(); while (r.Read()) _schemas.Add(r.GetString(0)); }
        foreach (var (name, cols) in SysViews)
        {
            var dot = name.IndexOf('.'); var ti = new TableInfo(0, name[..dot], name[(dot + 1)..]);
            ti.Cols.AddRange(cols.Select(c => new ColInfo(c.Item1, c.Item2, true, false, 0, null))); cat[name] = ti;
        }
        _cat = cat;
    }

    internal bool IsSchema(string s) => _schemas.Contains(s);

    internal TableInfo? Table(string[] parts)
    {
        if (parts.Length == 0 || parts[^1] == "*") return null;
        var schema = parts.Length >= 2 && parts[^2] != "" ? parts[^2] : "dbo";
        return _cat.GetValueOrDefault(schema + "." + parts[^1]);
    }

    internal TableInfo TableOrThrow(string[] parts) => Table(parts) ?? throw new SqlServerError(208, $"Invalid object name '{string.Join(".", parts)}'.");

    void SaveTable(TableInfo t)
    {
        Exec("INSERT INTO __tables(schema_name, name, created) VALUES (@s, @n, @d)", ("@s", t.Schema), ("@n", t.Name), ("@d", DateTime.UtcNow.ToString(Types.DtFormat, CultureInfo.InvariantCulture)));
        t.Id = Convert.ToInt32(Scalar("SELECT last_insert_rowid()"));
        for (int i = 0; i < t.Cols.Count; i++) SaveColumn(t, t.Cols[i], i + 1);
        if (!_schemas.Contains(t.Schema)) Exec("INSERT OR IGNORE INTO __schemas(name) VALUES (@n)", ("@n", t.Schema));
    }

    void SaveColumn(TableInfo t, ColInfo c, int ord)
    {
        var (len, prec, scale) = Types.Info(c.Type);
        Exec(@"INSERT INTO __columns(table_id, name, ord, type, data_type, char_len, num_prec, num_scale, nullable, is_identity, pk_ord, dflt)
VALUES (@t, @n, @o, @ty, @dt, @cl, @np, @ns, @nu, @id, @pk, @df)",
            ("@t", t.Id), ("@n", c.Name), ("@o", ord), ("@ty", Types.Text(c.Type)), ("@dt", Types.Name(c.Type)), ("@cl", len), ("@np", prec), ("@ns", scale),
            ("@nu", c.Nullable ? 1 : 0), ("@id", c.Identity ? 1 : 0), ("@pk", c.Pk), ("@df", c.Default));
    }

    int Exec(string sql, params (string, object?)[] ps)
    {
        using var cmd = _c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    object? Scalar(string sql, params (string, object?)[] ps)
    {
        using var cmd = _c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        var r = cmd.ExecuteScalar(); return r is DBNull ? null : r;
    }

    public partial string Database => _db;
    public partial bool InTransaction => _tran > 0;
    /// <summary>
    /// BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so other sessions'
    /// writes wait up to the 60-second busy timeout and then fail; SQL Server locks rows or pages
    /// and lets writes to other rows go ahead.
    /// </summary>
    public partial void Begin() { try { if (_tran == 0) Raw("BEGIN IMMEDIATE"); _tran++; } catch (SqliteException e) { throw Err(e); } }
    bool SqliteTx => SQLitePCL.raw.sqlite3_get_autocommit(_c.Handle) == 0; // SQLite may have ended the transaction itself after an error
    public partial void Commit() { if (_tran > 0 && --_tran == 0 && SqliteTx) Raw("COMMIT"); }
    public partial void Rollback() { if (_tran > 0) { _tran = 0; if (SqliteTx) Raw("ROLLBACK"); Catalog(true); } }
    public partial void Reset() { Rollback(); _fmtOnly = false; _rowcount = 0; }
    public partial void Dispose() { try { Rollback(); } catch (SqliteException) { } _c.Dispose(); }

    public partial IReadOnlyList<Column> TableColumns(string table)
    {
        Catalog();
        var t = TableOrThrow(Lexer.Lex(table).First().Parts);
        return t.Cols.Select(c => new Column(c.Name, c.Type, c.Nullable)).ToList();
    }

    public partial long BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows)
    {
        Catalog();
        var t = TableOrThrow(Lexer.Lex(table).First().Parts);
        var cols = columns.Select(n => t.Col(n) ?? throw new SqlServerError(4819, $"Column '{n}' is not in table '{t.Name}'.")).ToList();
        var cmds = new Dictionary<string, SqliteCommand>(); long count = 0; bool own = _tran == 0;
        if (own) Begin();
        try
        {
            foreach (var row in rows)
            {
                // identity values are generated; NULL into a column with a default takes the default (no KeepNulls)
                var use = Enumerable.Range(0, cols.Count).Where(i => !cols[i].Identity && !(row[i] == null && cols[i].Default != null)).ToList();
                var key = string.Join(",", use);
                if (!cmds.TryGetValue(key, out var cmd))
                {
                    cmd = _c.CreateCommand();
                    cmd.CommandText = use.Count == 0 ? $"INSERT INTO {Q(t.Sq)} DEFAULT VALUES"
                        : $"INSERT INTO {Q(t.Sq)} ({string.Join(",", use.Select(i => Q(cols[i].Name)))}) VALUES ({string.Join(",", use.Select(i => "@b" + i))})";
                    foreach (var i in use) cmd.Parameters.Add(new SqliteParameter("@b" + i, null));
                    cmds[key] = cmd;
                }
                foreach (var i in use) cmd.Parameters["@b" + i].Value = Types.ToStore(row[i], cols[i].Type);
                count += cmd.ExecuteNonQuery();
            }
            if (own) Commit();
        }
        catch (SqliteException e) { if (own) Rollback(); throw Err(e); }
        catch { if (own) Rollback(); throw; }
        finally { foreach (var c in cmds.Values) c.Dispose(); }
        _rowcount = count;
        return count;
    }

    internal static string Q(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

    static SqlServerError Err(SqliteException e)
    {
        var m = e.Message;
        // Only a few SQLite messages map to SQL Server numbers, and any other becomes 50000
        // carrying SQLite's own text. A lock timeout is reported as 1205, the number SQL Server
        // uses for a deadlock victim, and for a message ending in 'UNIQUE constraint failed: t.a'
        // the duplicate key shows (t.a), the column, where SQL Server names the constraint and
        // shows the key values.
        int num = m.Contains("UNIQUE constraint") ? 2627 : m.Contains("NOT NULL constraint") ? 515 : m.Contains("FOREIGN KEY") ? 547 : m.Contains("no such table") ? 208
            : m.Contains("no such column") ? 207 : m.Contains("syntax error") ? 102 : m.Contains("database is locked") || m.Contains("busy") ? 1205 : 50000;
        var q = m.IndexOf('\''); var inner = q >= 0 ? m[(q + 1)..].TrimEnd('.', '\'') : m; var what = inner[(inner.LastIndexOf(':') + 1)..].Trim();
        return new SqlServerError(num, num switch
        {
            208 => $"Invalid object name '{what}'.", 207 => $"Invalid column name '{what[(what.LastIndexOf('.') + 1)..]}'.",
            2627 => $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key ({what}).", 515 => $"Cannot insert the value NULL into column '{what}'; column does not allow nulls.",
            547 => "The statement conflicted with a FOREIGN KEY constraint.", _ => inner
        });
    }
}
