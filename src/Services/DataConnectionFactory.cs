/*
 * Turns a stored data-source configuration into an open database connection for Oracle, PostgreSQL
 * or SQL Server. ProviderType picks a connection-string builder, then a matching connection class,
 * which is opened and wrapped in a DataConnection together with that provider's
 * identifier-escaping function and parameter prefix. Any ProviderType other than "Oracle" or
 * "PostgreSQL" is treated as SQL Server. Stored passwords are decrypted just before they go into
 * the connection string, and configuration errors throw before any connection attempt is made.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public sealed class DataConnectionFactory
{
    /// <summary>
    /// Used only to turn a stored PasswordHash back into the plain password the drivers need.
    /// </summary>
    private readonly DataSourceEncryptionService _encryption;

    public DataConnectionFactory(DataSourceEncryptionService encryption)
    {
        _encryption = encryption;
    }

    public async Task<DataConnection> CreateConnectionAsync(ConfigDataSource dataSource)
    {
        // The connection string is built before any connection object exists, so a missing
        // password or an unsupported auth mode throws without touching the network.
        var connStr = dataSource.ProviderType switch
        {
            "Oracle"     => BuildOracleConnectionString(dataSource),
            "PostgreSQL" => BuildPostgresConnectionString(dataSource),
            _            => BuildSqlServerConnectionString(dataSource),
        };

        // This switch must match the one above: a new provider added to only one of them would get
        // a SQL Server string or a SqlConnection.
        switch (dataSource.ProviderType)
        {
            case "Oracle":
            {
                var conn = new OracleConnection(connStr);
                await conn.OpenAsync();
                // Callers receive Oracle's escaping function, ":" as the parameter prefix and a
                // provider label alongside the live connection.
                return new DataConnection(conn, OracleEscId, ":", connStr, "Oracle");
            }
            case "PostgreSQL":
            {
                var conn = new NpgsqlConnection(connStr);
                await conn.OpenAsync();
                return new DataConnection(conn, PgEscId, ":", connStr, "PostgreSQL");
            }
            default:
            {
                var conn = new SqlConnection(connStr);
                await conn.OpenAsync();
                return new DataConnection(conn, SqlEscId, "@", connStr, "SqlServer");
            }
        }
    }

    private string BuildSqlServerConnectionString(ConfigDataSource dataSource)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource             = dataSource.ServerName,
            InitialCatalog         = dataSource.DatabaseName,
        };

        // Integrated security sends no user name or password, so Username and PasswordHash are
        // ignored on this path.
        if (dataSource.UseWindowsAuth)
        {
            if (!OperatingSystem.IsWindows())
                throw new InvalidOperationException(
                    $"Data source '{dataSource.Name}' is configured for Windows Authentication, " +
                    "which is not supported on Linux. Please edit the data source in Admin → Data Sources " +
                    "and switch to SQL Server Authentication.");
            builder.IntegratedSecurity = true;
        }
        else
        {
            // A null or empty hash throws rather than connecting with a blank password.
            if (string.IsNullOrEmpty(dataSource.PasswordHash))
                throw new InvalidOperationException($"Data source '{dataSource.Name}' has no password stored. Please edit and re-save it in Admin → Data Sources.");
            builder.UserID   = dataSource.Username;
            builder.Password = _encryption.Decrypt(dataSource.PasswordHash);
        }

        return builder.ConnectionString;
    }

    private string BuildOracleConnectionString(ConfigDataSource dataSource)
    {
        if (string.IsNullOrEmpty(dataSource.PasswordHash))
            throw new InvalidOperationException($"Data source '{dataSource.Name}' has no password stored. Please edit and re-save it in Admin → Data Sources.");
        // A null Port falls back to 1521, so ServerName "db1" with DatabaseName "ORCL" gives
        // HOST=db1, PORT=1521 and SERVICE_NAME=ORCL.
        var port = dataSource.Port ?? 1521;
        // Use a full Oracle DESCRIPTION rather than TNS easy-connect, so this works even
        // when no tnsnames.ora file is on the machine.
        var descriptor =
            $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)" +
            $"(HOST={dataSource.ServerName})(PORT={port}))" +
            $"(CONNECT_DATA=(SERVICE_NAME={dataSource.DatabaseName})))";

        var builder = new OracleConnectionStringBuilder
        {
            DataSource = descriptor,
            UserID     = dataSource.Username,
            Password   = _encryption.Decrypt(dataSource.PasswordHash),
        };
        return builder.ConnectionString;
    }

    private string BuildPostgresConnectionString(ConfigDataSource dataSource)
    {
        if (string.IsNullOrEmpty(dataSource.PasswordHash))
            throw new InvalidOperationException($"Data source '{dataSource.Name}' has no password stored. Please edit and re-save it in Admin → Data Sources.");
        // Port falls back to 5432 when not configured.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host     = dataSource.ServerName,
            Port     = dataSource.Port ?? 5432,
            Database = dataSource.DatabaseName,
            Username = dataSource.Username,
            Password = _encryption.Decrypt(dataSource.PasswordHash),
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// These static wrappers are handed to DataConnection so each connection escapes identifiers
    /// through the SqlIdentifier method for its own provider.
    /// </summary>
    private static string SqlEscId(string identifier)    => SqlIdentifier.Sql(identifier);
    private static string OracleEscId(string identifier) => SqlIdentifier.Oracle(identifier);
    private static string PgEscId(string identifier)     => SqlIdentifier.Pg(identifier);
}
