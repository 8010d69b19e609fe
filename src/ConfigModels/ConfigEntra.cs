namespace VisualNavigator.ConfigModels;

public class ConfigEntra
{
    /// <summary>
    /// ClientSecretEncrypted holds the encrypted client secret, null until one is saved.
    /// </summary>
    public int EntraKey { get; set; }
    public bool IsEnabled { get; set; }
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecretEncrypted { get; set; }
}
