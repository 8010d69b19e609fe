// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: the engine contract.
namespace SqlServerStandIn;

public enum SqlKind { Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Float, Real, Money, NVarChar, VarChar, NChar,
                      Char, DateTime, DateTime2, Date, Time, DateTimeOffset, UniqueIdentifier, VarBinary }
public sealed record SqlType(SqlKind Kind, int Length = -1, byte Precision = 0, byte Scale = 0);
public sealed record Column(string Name, SqlType Type, bool Nullable = true);
public sealed record Param(string Name, SqlType Type, object? Value, bool IsOutput = false);
public abstract record Result;
public sealed record RowSet(IReadOnlyList<Column> Columns, List<object?[]> Rows) : Result;
public sealed record Affected(long Count) : Result;
public sealed class SqlServerError(int number, string message) : Exception(message) { public int Number { get; } = number; }

public sealed partial class Engine {
    public partial Engine(string dataFolder, IReadOnlyDictionary<string, string> initScripts); // db name -> script path
    public partial Session Open(string database);           // creates the SQLite file (and runs its init script) on first use
}
public sealed partial class Session : IDisposable {
    public partial string Database { get; }
    public partial List<Result> Execute(string sql, IReadOnlyList<Param> parameters); // one batch (SQL batch or sp_executesql)
    public partial void Begin(); public partial void Commit(); public partial void Rollback(); public partial bool InTransaction { get; }
    public partial void Reset();                            // pooled-connection reset: roll back any open transaction, clear session state
    public partial IReadOnlyList<Column> TableColumns(string table); // columns of a table (for bulk copy)
    public partial long BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows);
    public partial void Dispose();
}
