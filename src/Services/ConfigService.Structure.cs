/*
 * Reads the levels of a template and inserts or updates one level. Schema, table and primary-key
 * names are validated before any database context is created.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.Data;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services;

public partial class ConfigService
{
    // ── Template Levels ──────────────────────────────────────

    public async Task<List<ConfigTemplateLevel>> GetTemplateLevelsAsync(int templateKey)
    {
        using var db = CreateContext();
        // Levels come back sorted by LevelOrder, which is the order the rest of the service treats
        // as the level sequence.
        return await db.TemplateLevels.AsNoTracking()
            .Where(l => l.TemplateKey == templateKey)
            .OrderBy(l => l.LevelOrder)
            .ToListAsync();
    }

    public async Task<ConfigTemplateLevel?> GetTemplateLevelAsync(int levelKey)
    {
        using var db = CreateContext();
        return await db.TemplateLevels.AsNoTracking()
            .FirstOrDefaultAsync(l => l.LevelKey == levelKey);
    }

    /// <summary>
    /// Returns an error message or null. A LevelKey of 0 means insert, and any other value means
    /// update.
    /// </summary>
    public async Task<string?> SaveTemplateLevelAsync(ConfigTemplateLevel level)
    {
        // Schema/table/primary-key names end up in SQL, so they must be valid identifiers.
        IdentifierValidator.EnsureValidIdentifier(level.SchemaName, "Schema name");
        IdentifierValidator.EnsureValidIdentifier(level.TableName, "Table name");
        IdentifierValidator.EnsureValidIdentifierOrEmpty(level.PrimaryKeyField, "Primary key field");
        using var db = CreateContext();
        // The duplicate-order check runs only on insert, so an update can move a level onto an
        // order another level already uses.
        if (level.LevelKey == 0)
        {
            // Check for duplicate level order
            bool orderExists = await db.TemplateLevels.AsNoTracking()
                .AnyAsync(l => l.TemplateKey == level.TemplateKey && l.LevelOrder == level.LevelOrder);
            if (orderExists)
                return $"Level order {level.LevelOrder} already exists in this template.";

            db.TemplateLevels.Add(level);
        }
        else
        {
            // If no level has this key, nothing is changed and the method still returns null.
            // Otherwise SetValues copies the incoming scalar values onto the tracked row, so the
            // save writes only the columns that differ.
            var existing = await db.TemplateLevels.FindAsync(level.LevelKey);
            if (existing != null)
                db.Entry(existing).CurrentValues.SetValues(level);
        }
        await db.SaveChangesAsync();
        return null;
    }
}
