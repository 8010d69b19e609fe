namespace VisualNavigator.ConfigModels;

public class ConfigAppSetting
{
    /// <summary>
    /// Single settings row holding app-wide switches. Expiry and timeout defaults are in days and
    /// minutes respectively.
    /// </summary>
    public int SettingKey { get; set; }
    public bool TileHoverHighlight { get; set; }
    public bool AllowSelfRegistration { get; set; }
    public bool ReadOnlyDesignerMode { get; set; }
    public bool SetupCompleted { get; set; }
    public string BodyFont { get; set; } = "Outfit";
    public string MonoFont { get; set; } = "DM Mono";
    public int PasswordExpiryDays { get; set; } = 365;
    public int SessionTimeoutMinutes { get; set; } = 30;
    public bool TileHoverLift { get; set; } = true;

    // Licence infrastructure fields
    public string InstallId               { get; set; } = string.Empty;
    /// <summary>
    /// The default is taken when the object is constructed, so a row created in code gets the
    /// current UTC time unless this is overwritten.
    /// </summary>
    public DateTime InstalledAtUtc        { get; set; } = DateTime.UtcNow;
    // Controls page behaviour during grace expiry.
    // "" = no restriction (normal operation)
    // "ReadOnly" = admin pages blocked; data pages continue
    // "Blocked"  = all pages blocked; licence screen shown
    public string LicenceGraceState       { get; set; } = string.Empty;
}
