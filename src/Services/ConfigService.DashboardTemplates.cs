/*
 * Reads, saves, sets the default for and deletes dashboard template rows, with each public method
 * opening its own short-lived context through CreateContext. Published-template lists are filtered
 * by group membership for non-admin callers. Saves and deletes call EvictTemplate with the
 * affected key once the database work is done. Deletes are refused while snapshot definitions
 * reference the template; otherwise child rows are removed before the template row.
 */
using Microsoft.EntityFrameworkCore;
using VisualNavigator.ConfigModels;
using VisualNavigator.Data;
using VisualNavigator.Services.Interfaces;

namespace VisualNavigator.Services
{
	public partial class ConfigService : IConfigService
	{
		public async Task<ConfigDashboardTemplate?> GetDefaultTemplateAsync()
		{
			using var db = CreateContext();
			return await db.DashboardTemplates.AsNoTracking()
				.FirstOrDefaultAsync(t => t.IsDefault && t.IsPublished);
		}

		public async Task<List<ConfigDashboardTemplate>> GetPublishedTemplatesAsync(int? userKey = null, bool isAdmin = false)
		{
			using var db = CreateContext();

			var allPublished = await db.DashboardTemplates.AsNoTracking()
				.Where(t => t.IsPublished)
				.OrderBy(t => t.Name)
				.ToListAsync();

			// Admins and calls without a user key get every published template unfiltered.
			if (isAdmin || userKey is null)
				return allPublished;

			var groupKeys = await db.GroupUsers.AsNoTracking()
				.Where(gu => gu.UserKey == userKey.Value)
				.Select(gu => gu.GroupKey)
				.ToListAsync();

			var groupTemplateKeys = await db.GroupTemplates.AsNoTracking()
				.Where(gt => groupKeys.Contains(gt.GroupKey))
				.Select(gt => gt.TemplateKey)
				.ToListAsync();

			// Filtering runs in memory on the already loaded list: a template is kept when public
			// or linked to any of the user's groups.
			return allPublished.Where(t => t.IsPublic || groupTemplateKeys.Contains(t.TemplateKey)).ToList();
		}

		public async Task SaveTemplateAsync(ConfigDashboardTemplate template)
		{
			using var db = CreateContext();

			// A key of 0 marks a new template; otherwise values are copied onto the loaded row,
			// and a key matching no row leaves the database unchanged.
			if (template.TemplateKey == 0)
			{
				db.DashboardTemplates.Add(template);
			}
			else
			{
				var existing = await db.DashboardTemplates.FindAsync(template.TemplateKey);
				if (existing is not null)
					db.Entry(existing).CurrentValues.SetValues(template);
			}

			await db.SaveChangesAsync();
			EvictTemplate(template.TemplateKey);
		}

		public async Task SetDefaultTemplateAsync(int templateKey)
		{
			using var db = CreateContext();

			// Setting key 5 clears IsDefault on every other row; a key matching no row leaves no
			// default at all.
			var all = await db.DashboardTemplates.ToListAsync();
			foreach (var tmpl in all)
				tmpl.IsDefault = tmpl.TemplateKey == templateKey;

			await db.SaveChangesAsync();
		}

		// Returns null on success, or an error message if the template is in use.
		public async Task<string?> DeleteTemplateAsync(int templateKey)
		{
			using var db = CreateContext();

			var usedBy = await db.SnapshotDefinitions
				.Where(s => s.TemplateKey == templateKey)
				.ToListAsync();

			if (usedBy.Count > 0)
			{
				var names = string.Join(", ", usedBy.Select(s => s.Name));
				return $"Cannot delete — the following snapshot definitions use this template: {names}";
			}

			// Children are saved before the template row is deleted, and if either step throws,
			// the uncommitted transaction is disposed and nothing is kept.
			await using var tx = await db.Database.BeginTransactionAsync();

			await DeleteTemplateChildrenAsync(db, templateKey);
			await db.SaveChangesAsync();
			await DeleteTemplateRowAsync(db, templateKey);
			await db.SaveChangesAsync();

			await tx.CommitAsync();
			EvictTemplate(templateKey);
			return null;
		}

		/// <summary>
		/// Deletes all child rows for a template and then the template row itself,
		/// using the caller's context.
		/// </summary>
		internal async Task DeleteTemplateInternalAsync(ConfigDbContext db, int templateKey)
		{
			// Unlike DeleteTemplateAsync, no transaction, final save or cache eviction happens
			// here.
			await DeleteTemplateChildrenAsync(db, templateKey);
			await db.SaveChangesAsync();
			await DeleteTemplateRowAsync(db, templateKey);
		}
	}
}
