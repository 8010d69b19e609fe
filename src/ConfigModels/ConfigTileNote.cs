namespace VisualNavigator.ConfigModels;

/// <summary>
/// A note on one record of a level, with the author and an expiry date.
/// </summary>
public class ConfigTileNote
{
    public int NoteKey { get; set; }
    /// <summary>Template context — not part of the identity constraint.</summary>
    public int TemplateKey { get; set; }
    /// <summary>Level context — required, part of the identity constraint.</summary>
    public int LevelKey { get; set; }
    /// <summary>PK value of the record.</summary>
    public string RecordKey { get; set; } = string.Empty;
    /// <summary>
    /// Username is kept beside UserKey, so the note can be shown without a user lookup.
    /// </summary>
    public string NoteText { get; set; } = string.Empty;
    public int UserKey { get; set; }
    public DateTime CreatedDate { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable, so every note carries an expiry.
    /// </summary>
    public DateTime ExpiryDate { get; set; }
}
