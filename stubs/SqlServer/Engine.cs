// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: databases and sessions.
namespace SqlServerStandIn;

public sealed partial class Engine {
    public partial Engine(string dataFolder, IReadOnlyDictionary<string, string> initScripts) { }
    public partial Session Open(string database) => throw new NotImplementedException();
}
public sealed partial class Session {
    public partial string Database => "";
    public partial List<Result> Execute(string sql, IReadOnlyList<Param> parameters) => throw new NotImplementedException();
    public partial void Begin() { } public partial void Commit() { } public partial void Rollback() { } public partial bool InTransaction => false;
    public partial void Reset() { }
    public partial IReadOnlyList<Column> TableColumns(string table) => throw new NotImplementedException();
    public partial long BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows) => throw new NotImplementedException();
    public partial void Dispose() { }
}
