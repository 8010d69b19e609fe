using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace VisualNavigator.Services
{
    /// <summary>
    /// Writes error rows to dbo.Config_ErrorLog on the ConfigConnection database, read by the admin
    /// Error Log page. Like AuditService, the insert runs in the background and never throws.
    /// </summary>
    public class ErrorLogService
    {
        private readonly string _connectionString;

        /// <summary>
        /// A missing connection string fails here, at construction, instead of on the first log.
        /// </summary>
        public ErrorLogService(IConfiguration config)
        {
            _connectionString = config.GetConnectionString("ConfigConnection")
                ?? throw new InvalidOperationException("ConfigConnection not configured.");
        }

        /// <summary>
        /// Only the message is stored; the stack trace and inner exceptions are not.
        /// </summary>
        public void Log(string source, Exception ex, string? templateName = null, string? levelName = null, string? username = null)
            => Log(source, ex.Message, templateName, levelName, username);

        public void Log(string source, string message, string? templateName = null, string? levelName = null, string? username = null)
        {
            // Log returns before the insert runs. A failed write is only echoed to the console,
            // and rows may be lost if the process ends first.
            Task.Run(async () =>
            {
                try
                {
                    using var conn = new SqlConnection(_connectionString);
                    await conn.OpenAsync();
                    using var cmd = new SqlCommand(
                        "INSERT INTO dbo.Config_ErrorLog " +
                        "(ErrorSource, ErrorMessage, TemplateName, LevelName, Username, Timestamp) VALUES " +
                        "(@ErrorSource, @ErrorMessage, @TemplateName, @LevelName, @Username, @Timestamp)",
                        conn);
                    cmd.Parameters.AddWithValue("@ErrorSource", source);
                    cmd.Parameters.AddWithValue("@ErrorMessage", message);
                    // Nulls go as DBNull, because a null value would leave the parameter unsent.
                    cmd.Parameters.AddWithValue("@TemplateName", (object?)templateName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@LevelName", (object?)levelName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Username", (object?)username ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Timestamp", DateTime.UtcNow);
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception writeEx)
                {
                    // Error logging must never break the caller — report to the console and continue.
                    Console.WriteLine($"ErrorLogService write failed: {writeEx.Message}");
                }
            });
        }
    }
}
