namespace VisualNavigator.ConfigModels;

public class ConfigDataSource
{
    /// <summary>
    /// ProviderType is "SqlServer", "Oracle" or "PostgreSQL"; Port is null for the provider default.
    /// PasswordHash holds the encrypted password, not a hash.
    /// </summary>
    public int DataSourceKey { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ProviderType { get; set; } = "SqlServer";
    public string ServerName { get; set; } = string.Empty;
    public int? Port { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public bool UseWindowsAuth { get; set; }
    public string? Username { get; set; }
    public string? PasswordHash { get; set; }
    public int CreatedByUserKey { get; set; }
    public DateTime CreatedDate { get; set; }
}
