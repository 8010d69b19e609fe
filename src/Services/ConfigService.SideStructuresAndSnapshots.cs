/*
 * Stores and loads two groups of configuration through Entity Framework Core: side structures
 * attached to levels (a tree of nodes, each with its own joins and fields) and snapshot
 * definitions with their field lists. Every public method opens its own context through
 * CreateContext and disposes it, so no tracked entities carry over between calls, and reads use
 * AsNoTracking. Save methods validate name-like strings before any database work, then treat key 0
 * as an insert and any other key as an update of the matching row. Deletes remove dependent rows
 * before their parent, and snapshot codes come from a database sequence when the caller gives
 * none.
 */
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;

namespace VisualNavigator.Services;

public partial class ConfigService
{
	/// <summary>
	/// Returns the subset of the requested level keys that have at least one side structure row;
	/// requested keys with no rows are simply absent from the set.
	/// </summary>
	public async Task<HashSet<int>> GetLevelKeysWithSideStructuresAsync(IEnumerable<int> levelKeys)
	{
		await using var db = CreateContext();
		// Materialised once so the Contains call becomes a parameter list in SQL and the caller's
		// enumerable is not enumerated twice.
		var keys = levelKeys.ToList();
		var withSideStructures = await db.LevelSideStructures.AsNoTracking()
			.Where(s => keys.Contains(s.LevelKey))
			.Select(s => s.LevelKey)
			.Distinct()
			.ToListAsync();
		return withSideStructures.ToHashSet();
	}

	/// <summary>
	/// Runs two queries over the same keys; the second adds a condition to the first filter, so its
	/// set is always a subset of the first.
	/// </summary>
	public async Task<(HashSet<int> WithSideStructures, HashSet<int> WithAbsoluteFilters)> GetLevelSideStructureStatusAsync(IEnumerable<int> levelKeys)
	{
		await using var db = CreateContext();
		var keys = levelKeys.ToList();
		var withSideStructures = await db.LevelSideStructures.AsNoTracking()
			.Where(s => keys.Contains(s.LevelKey))
			.Select(s => s.LevelKey)
			.Distinct()
			.ToListAsync();
		var withAbsoluteFilters = await db.LevelSideStructures.AsNoTracking()
			.Where(s => keys.Contains(s.LevelKey) && s.OmitAbsoluteFilters == "false")
			.Select(s => s.LevelKey)
			.Distinct()
			.ToListAsync();
		return (withSideStructures.ToHashSet(), withAbsoluteFilters.ToHashSet());
	}

	public async Task<ConfigLevelSideStructure?> GetSideStructureAsync(int sideStructureKey)
	{
		await using var db = CreateContext();
		return await db.LevelSideStructures.AsNoTracking()
			.FirstOrDefaultAsync(s => s.SideStructureKey == sideStructureKey);
	}

	public async Task SaveSideStructureAsync(ConfigLevelSideStructure structure)
	{
		// Validation runs before a context is created, so bad input throws without touching the
		// database; only ParentKeyField may be empty.
		IdentifierValidator.EnsureValidIdentifier(structure.SchemaName, "Schema name");
		IdentifierValidator.EnsureValidIdentifier(structure.TableName, "Table name");
		IdentifierValidator.EnsureValidIdentifier(structure.ParentLinkField, "Parent link field");
		IdentifierValidator.EnsureValidIdentifierOrEmpty(structure.ParentKeyField, "Parent key field");

		await using var db = CreateContext();
		if (structure.SideStructureKey == 0)
		{
			db.LevelSideStructures.Add(structure);
		}
		else
		{
			// A nonzero key with no matching row is ignored, and the following save then writes
			// nothing.
			var existing = await db.LevelSideStructures.FindAsync(structure.SideStructureKey);
			if (existing != null)
			{
				// SetValues copies the caller's scalar values onto the tracked row, so the
				// detached argument is never attached and only changed columns are marked
				// modified.
				db.Entry(existing).CurrentValues.SetValues(structure);
			}
		}
		await db.SaveChangesAsync();
	}

	public async Task DeleteSideStructureAsync(int sideStructureKey)
	{
		await using var db = CreateContext();
		// The whole subtree is queued for removal and saved once, inside a transaction, so either
		// every node, field and join goes or none does.
		await using var tx = await db.Database.BeginTransactionAsync();
		await DeleteSideStructureInternalAsync(db, sideStructureKey);
		await db.SaveChangesAsync();
		await tx.CommitAsync();
	}

	/// <summary>
	/// Depth-first removal that only queues changes; the caller saves. For node 5 with child 7 and
	/// grandchild 9, fields and joins of 5, then 7, then 9 are queued, then nodes 9, 7 and 5 are
	/// removed in that order.
	/// </summary>
	private async Task DeleteSideStructureInternalAsync(ConfigDbContext db, int sideStructureKey)
	{
		// Delete dependent fields
		var fields = await db.LevelSideStructureFields
			.Where(f => f.SideStructureKey == sideStructureKey)
			.ToListAsync();
		db.LevelSideStructureFields.RemoveRange(fields);

		// Delete dependent joins
		var joins = await db.LevelSideStructureJoins
			.Where(j => j.SideStructureKey == sideStructureKey)
			.ToListAsync();
		db.LevelSideStructureJoins.RemoveRange(joins);

		// Recursively delete child nodes
		var childNodes = await db.LevelSideStructures
			.Where(s => s.ParentSideStructureKey == sideStructureKey)
			.ToListAsync();
		foreach (var child in childNodes)
		{
			await DeleteSideStructureInternalAsync(db, child.SideStructureKey);
		}

		// Delete the node itself
		var node = await db.LevelSideStructures.FindAsync(sideStructureKey);
		if (node != null)
		{
			db.LevelSideStructures.Remove(node);
		}
	}

	// ── Joins ────────────────────────────────────────────────────────────────

	public async Task<List<ConfigLevelSideStructureJoin>> GetSideStructureJoinsAsync(int sideStructureKey)
	{
		await using var db = CreateContext();
		// Joins come back ordered by JoinOrder, so callers can apply them in that sequence.
		return await db.LevelSideStructureJoins.AsNoTracking()
			.Where(j => j.SideStructureKey == sideStructureKey)
			.OrderBy(j => j.JoinOrder)
			.ToListAsync();
	}

	public async Task SaveSideStructureJoinAsync(ConfigLevelSideStructureJoin join)
	{
		IdentifierValidator.EnsureValidIdentifier(join.JoinSchemaName, "Join schema name");
		IdentifierValidator.EnsureValidIdentifier(join.JoinTableName, "Join table name");
		IdentifierValidator.EnsureValidQualifiedIdentifier(join.ParentExpression, "Parent expression");
		IdentifierValidator.EnsureValidQualifiedIdentifier(join.ChildExpression, "Child expression");

		await using var db = CreateContext();
		if (join.SideJoinKey == 0)
		{
			db.LevelSideStructureJoins.Add(join);
		}
		else
		{
			var existing = await db.LevelSideStructureJoins.FindAsync(join.SideJoinKey);
			if (existing != null)
			{
				db.Entry(existing).CurrentValues.SetValues(join);
			}
		}
		await db.SaveChangesAsync();
	}

	/// <summary>
	/// An unknown key is a no-op and no save is issued.
	/// </summary>
	public async Task DeleteSideStructureJoinAsync(int sideJoinKey)
	{
		await using var db = CreateContext();
		var row = await db.LevelSideStructureJoins.FindAsync(sideJoinKey);
		if (row != null)
		{
			db.LevelSideStructureJoins.Remove(row);
			await db.SaveChangesAsync();
		}
	}

	public async Task<List<ConfigLevelSideStructureField>> GetSideStructureFieldsAsync(int sideStructureKey)
	{
		await using var db = CreateContext();
		// Fields come back ordered by FieldOrder.
		return await db.LevelSideStructureFields.AsNoTracking()
			.Where(f => f.SideStructureKey == sideStructureKey)
			.OrderBy(f => f.FieldOrder)
			.ToListAsync();
	}

	public async Task SaveSideStructureFieldAsync(ConfigLevelSideStructureField field)
	{
		IdentifierValidator.EnsureValidIdentifier(field.FieldName, "Side field name");
		IdentifierValidator.EnsureValidIdentifierOrEmpty(field.SourceSchemaName, "Source schema name");
		IdentifierValidator.EnsureValidIdentifierOrEmpty(field.SourceTableName, "Source table name");

		await using var db = CreateContext();
		if (field.SideFieldKey == 0)
		{
			db.LevelSideStructureFields.Add(field);
		}
		else
		{
			var existing = await db.LevelSideStructureFields.FindAsync(field.SideFieldKey);
			if (existing != null)
				db.Entry(existing).CurrentValues.SetValues(field);
		}
		await db.SaveChangesAsync();
	}

	public async Task DeleteSideStructureFieldAsync(int sideFieldKey)
	{
		await using var db = CreateContext();
		var row = await db.LevelSideStructureFields.FindAsync(sideFieldKey);
		if (row != null)
		{
			db.LevelSideStructureFields.Remove(row);
			await db.SaveChangesAsync();
		}
	}

	public async Task<string> GenerateSnapshotCodeAsync()
	{
		await using var db = CreateContext();

		// The connection is opened explicitly because the raw command is created from the
		// underlying DbConnection, which EF does not open for it; the finally block closes it even
		// if the command throws.
		await db.Database.OpenConnectionAsync();
		try
		{
			await using var cmd = db.Database.GetDbConnection().CreateCommand();
			cmd.CommandText = "SELECT NEXT VALUE FOR dbo.Seq_SnapshotCode";
			// Each call consumes one sequence value whether or not the code is used; a value of 42
			// yields "SS42".
			var seq = Convert.ToInt32(await cmd.ExecuteScalarAsync());
			return $"SS{seq}";
		}
		finally
		{
			await db.Database.CloseConnectionAsync();
		}
	}

	public async Task<List<ConfigSnapshotDefinition>> GetSnapshotDefinitionsAsync()
	{
		await using var db = CreateContext();
		return await db.SnapshotDefinitions.AsNoTracking()
			.OrderBy(d => d.SnapshotCode)
			.ToListAsync();
	}

	public async Task<ConfigSnapshotDefinition?> GetSnapshotDefinitionAsync(int snapshotKey)
	{
		await using var db = CreateContext();
		return await db.SnapshotDefinitions.AsNoTracking()
			.FirstOrDefaultAsync(d => d.SnapshotKey == snapshotKey);
	}

	public async Task<ConfigSnapshotDefinition?> GetSnapshotDefinitionByCodeAsync(string snapshotCode)
	{
		await using var db = CreateContext();
		return await db.SnapshotDefinitions.AsNoTracking()
			.FirstOrDefaultAsync(d => d.SnapshotCode == snapshotCode);
	}

	/// <summary>
	/// A code is generated only when the given one is null, empty or whitespace, using a separate
	/// context before this one opens.
	/// </summary>
	public async Task<int> CreateSnapshotDefinitionAsync(ConfigSnapshotDefinition definition)
	{
		if (string.IsNullOrWhiteSpace(definition.SnapshotCode))
			definition.SnapshotCode = await GenerateSnapshotCodeAsync();

		await using var db = CreateContext();
		// CreatedAt is always overwritten with the current UTC time, whatever the caller set.
		definition.CreatedAt = DateTime.UtcNow;
		db.SnapshotDefinitions.Add(definition);
		await db.SaveChangesAsync();
		// The key is read after SaveChanges, which fills in the generated value on the added
		// entity.
		return definition.SnapshotKey;
	}

	/// <summary>
	/// Copies only the listed properties, so SnapshotCode, CreatedAt and LastCapturedAt keep their
	/// stored values; a missing row is a no-op.
	/// </summary>
	public async Task UpdateSnapshotDefinitionAsync(ConfigSnapshotDefinition definition)
	{
		await using var db = CreateContext();
		var row = await db.SnapshotDefinitions.FindAsync(definition.SnapshotKey);
		if (row == null) return;
		row.TemplateKey = definition.TemplateKey;
		row.LevelKey = definition.LevelKey;
		row.Name = definition.Name;
		row.Description = definition.Description;
		row.Frequency = definition.Frequency;
		row.DayReference = definition.DayReference;
		row.IsActive = definition.IsActive;
		row.HistoryEnabled = definition.HistoryEnabled;
		await db.SaveChangesAsync();
	}

	public async Task SetSnapshotLastCapturedAsync(int snapshotKey, DateTime capturedAtUtc)
	{
		await using var db = CreateContext();
		var row = await db.SnapshotDefinitions.FindAsync(snapshotKey);
		if (row == null) return;
		// The timestamp is stored exactly as passed, with no conversion.
		row.LastCapturedAt = capturedAtUtc;
		await db.SaveChangesAsync();
	}

	public async Task DeleteSnapshotDefinitionAsync(int snapshotKey)
	{
		await using var db = CreateContext();

		// Delete fields and revisions first
		var fields = await db.SnapshotFields
			.Where(f => f.SnapshotKey == snapshotKey)
			.ToListAsync();
		if (fields.Count > 0)
			db.SnapshotFields.RemoveRange(fields);

		var revisions = await db.SnapshotRevisions
			.Where(r => r.SnapshotKey == snapshotKey)
			.ToListAsync();
		if (revisions.Count > 0)
			db.SnapshotRevisions.RemoveRange(revisions);

		// Dependent fields and revisions are written out in a first save, skipped when there are
		// none, before the definition row is removed in a second save.
		if (fields.Count > 0 || revisions.Count > 0)
			await db.SaveChangesAsync();

		var row = await db.SnapshotDefinitions.FindAsync(snapshotKey);
		if (row != null)
		{
			db.SnapshotDefinitions.Remove(row);
			await db.SaveChangesAsync();
		}
	}

	public async Task<List<ConfigSnapshotField>> GetSnapshotFieldsAsync(int snapshotKey)
	{
		await using var db = CreateContext();
		// Fields are ordered by their own key.
		return await db.SnapshotFields.AsNoTracking()
			.Where(f => f.SnapshotKey == snapshotKey)
			.OrderBy(f => f.FieldKey)
			.ToListAsync();
	}

	/// <summary>
	/// Replaces the snapshot's whole field list: existing rows are removed and new rows added in
	/// one SaveChanges, so an empty list clears every field.
	/// </summary>
	public async Task SaveSnapshotFieldsAsync(int snapshotKey, List<ConfigSnapshotField> fields)
	{
		await using var db = CreateContext();

		// Remove existing composition fields for this snapshot
		var existing = await db.SnapshotFields
			.Where(f => f.SnapshotKey == snapshotKey)
			.ToListAsync();
		if (existing.Count > 0)
			db.SnapshotFields.RemoveRange(existing);

		// Add new selection
		foreach (var field in fields)
		{
			// Fresh entities are built so keys on the input objects are ignored; only
			// FieldExpression is copied and SnapshotKey always comes from the parameter.
			db.SnapshotFields.Add(new ConfigSnapshotField
			{
				SnapshotKey     = snapshotKey,
				FieldExpression = field.FieldExpression,
			});
		}
		await db.SaveChangesAsync();
	}
}
