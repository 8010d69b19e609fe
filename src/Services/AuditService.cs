/*
 * Writes audit rows to dbo.Config_AuditLog in the database named by the ConfigConnection
 * connection string. Log queues the insert on the thread pool and returns at once, so callers get
 * no signal of success or failure. Write errors are caught and only printed to the console. The
 * string constants are the event type names that callers pass as eventType.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace VisualNavigator.Services
{
    public class AuditService
    {
        private readonly string _connectionString;

        public AuditService(IConfiguration config)
        {
            // The connection string is read once, here, so a missing entry fails at construction
            // rather than on the first Log call.
            _connectionString = config.GetConnectionString("ConfigConnection")
                ?? throw new InvalidOperationException("ConfigConnection not configured.");
        }

        public void Log(string eventType, string username, string? detail = null, string? ipAddress = null)
        {
            // The task is discarded, not awaited. Concurrent calls have no guaranteed insert
            // order, and a write still pending when the process ends may never happen.
            Task.Run(async () =>
            {
                try
                {
                    // Each call opens its own connection, which is disposed when the task body
                    // finishes.
                    using var conn = new SqlConnection(_connectionString);
                    await conn.OpenAsync();
                    using var cmd = new SqlCommand(
                        "INSERT INTO dbo.Config_AuditLog " +
                        "(EventType, Username, Detail, IPAddress, Timestamp) VALUES " +
                        "(@EventType, @Username, @Detail, @IPAddress, @Timestamp)",
                        conn);
                    cmd.Parameters.AddWithValue("@EventType", eventType);
                    cmd.Parameters.AddWithValue("@Username", username);
                    // Null optional values are sent as DBNull. Passing a null parameter value
                    // directly would leave the parameter unsupplied instead of storing SQL NULL.
                    cmd.Parameters.AddWithValue("@Detail", (object?)detail ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@IPAddress", (object?)ipAddress ?? DBNull.Value);
                    // The timestamp is taken in UTC when the task runs, which can be slightly
                    // after Log was called.
                    cmd.Parameters.AddWithValue("@Timestamp", DateTime.UtcNow);
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception ex)
                {
                    // Audit failures must never block the user operation — log and continue.
                    Console.WriteLine($"AuditService write failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Values stored in the EventType column.
        /// </summary>
        public const string LoginSuccess = "LOGIN_SUCCESS";
        public const string LoginFailed = "LOGIN_FAILED";
        public const string LoginLocked = "LOGIN_LOCKED";
        public const string Logout = "LOGOUT";
        public const string PasswordChanged = "PASSWORD_CHANGED";
        public const string PasswordReset = "PASSWORD_RESET";
        public const string UserCreated = "USER_CREATED";
        public const string UserDeleted = "USER_DELETED";
        public const string UserRoleChanged = "USER_ROLE_CHANGED";
        public const string UserUnlocked = "USER_UNLOCKED";
        public const string UserRenamed = "USER_RENAMED";
        public const string DataSourceCreated = "DATASOURCE_CREATED";
        public const string DataSourceDeleted = "DATASOURCE_DELETED";
        public const string DataSourceModified = "DATASOURCE_MODIFIED";
        public const string GroupMemberAdded = "GROUP_MEMBER_ADDED";
        public const string GroupMemberRemoved = "GROUP_MEMBER_REMOVED";
        public const string TemplateCreated = "TEMPLATE_CREATED";
        public const string TemplateDeleted = "TEMPLATE_DELETED";
        public const string TemplateGenerated = "TEMPLATE_GENERATED";
        public const string DatasetLoaded = "DATASET_LOADED";
        public const string DatasetDeleted = "DATASET_DELETED";
        public const string DatasetModified = "DATASET_MODIFIED";
        public const string DatasetRevisionDeleted = "DATASET_REVISION_DELETED";
        public const string DatasetHistoryChanged = "DATASET_HISTORY_CHANGED";
        public const string EntraSettingsChanged = "ENTRA_SETTINGS_CHANGED";
        public const string ServiceRestartRequested = "SERVICE_RESTART_REQUESTED";
    }
}
