using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

/// <summary>Holds Entra enabled state.</summary>
public class EntraRuntimeState
{
    public bool IsEnabled { get; init; }
}

/// <summary>
/// Static reader for startup. Reads the single row from Config_Entra via raw ADO.NET,
/// decrypts the client secret, and returns all fields. Returns
/// (false, "", "", "") if the table does not exist yet (safe, no crash) or if Entra is not enabled.
/// </summary>
public static class EntraStartupConfig
{
    /// <summary>
    /// Every failure path returns disabled with empty strings, so callers see only a complete,
    /// enabled configuration or none.
    /// </summary>
    public static (bool IsEnabled, string TenantId, string ClientId, string ClientSecret) Resolve(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        try
        {
            var connStr = configuration.GetConnectionString("ConfigConnection");
            if (string.IsNullOrWhiteSpace(connStr))
                return (false, "", "", "");

            using var conn = new SqlConnection(connStr);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // With several rows, the one with the lowest EntraKey wins.
            cmd.CommandText = "SELECT TOP 1 IsEnabled, TenantId, ClientId, ClientSecretEncrypted FROM dbo.Config_Entra ORDER BY EntraKey";
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return (false, "", "", "");

            var enabled = !reader.IsDBNull(0) && reader.GetBoolean(0);
            var tenantId = reader.IsDBNull(1) ? "" : reader.GetString(1);
            var clientId = reader.IsDBNull(2) ? "" : reader.GetString(2);
            var encSecret = reader.IsDBNull(3) ? "" : reader.GetString(3);

            // Entra counts as enabled only when the flag is set and the tenant, client and
            // encrypted secret all have values.
            if (!enabled || string.IsNullOrWhiteSpace(tenantId)
                || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrEmpty(encSecret))
                return (false, "", "", "");

            // A decrypted secret that comes back empty also disables Entra rather than starting
            // with a blank secret.
            var secret = new DataSourceEncryptionService(configuration).Decrypt(encSecret);
            if (string.IsNullOrEmpty(secret))
                return (false, "", "", "");

            // Tenant and client ids are trimmed, but the secret is returned as decrypted.
            return (true, tenantId.Trim(), clientId.Trim(), secret);
        }
        catch
        {
            // Connection, query, cast or decryption errors all land here, so startup carries on
            // with Entra disabled.
            return (false, "", "", "");    // table doesn't exist yet / any other startup issue → safe off
        }
    }
}
