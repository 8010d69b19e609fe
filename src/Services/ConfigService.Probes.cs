/*
 * Reads small pieces of state for ConfigService and defines the records and connection wrapper
 * that go with them. The note-count and user-liveness reads each open their own short-lived
 * context through CreateContext and query without change tracking. Liveness results, including
 * those for unknown users, are kept in the shared _cache for UserLivenessTtl, so a change to a
 * user row is seen only after its entry expires. DataConnection carries a DbConnection with its
 * Esc delegate, parameter prefix, connection string and provider type, and disposing it disposes
 * only that connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using VisualNavigator.Data;
using VisualNavigator.ConfigModels;

namespace VisualNavigator.Services
{
    public partial class ConfigService
    {
        /// <summary>
        /// Fast non-transactional probe for tile notes count by record key within a template+level scope.
        /// </summary>
        public async Task<Dictionary<string, int>> GetNoteCountsByRecordKeysAsync(
            int templateKey,
            int levelKey,
            List<string> recordKeys)
        {
            using var ctx = CreateContext();
            // The time is captured once, so every row is compared against the same instant and
            // notes whose ExpiryDate equals it count as expired.
            var now = DateTime.UtcNow;

            var rows = await ctx.TileNotes
                .AsNoTracking()
                .Where(n =>
                    n.TemplateKey == templateKey &&
                    n.LevelKey == levelKey &&
                    recordKeys.Contains(n.RecordKey) &&
                    n.ExpiryDate > now)
                .GroupBy(n => n.RecordKey)
                .Select(g => new { RecordKey = g.Key, Count = g.Count() })
                .ToListAsync();

            // Group keys are unique, so ToDictionary cannot hit a duplicate. Keys with no
            // unexpired notes are absent rather than zero. For example, with keys A and B, where A
            // has two live notes and one expired and B has only expired ones, the result is {A:
            // 2}.
            return rows.ToDictionary(x => x.RecordKey, x => x.Count);
        }

        internal async Task<UserLiveness> GetUserLivenessAsync(int userKey)
        {
            var cacheKey = UserLivenessCacheKey(userKey);
            // A null stored under the key falls through to the database instead of being returned.
            if (_cache.TryGetValue<UserLiveness>(cacheKey, out var cached) && cached is not null)
                return cached;

            using var ctx = CreateContext();
            var row = await ctx.Users
                .AsNoTracking()
                .Where(u => u.UserKey == userKey)
                .Select(u => new { u.IsEnabled, u.IsLocked })
                .FirstOrDefaultAsync();

            // A missing user is cached as Exists false too, so repeated lookups of an unknown key
            // skip the database until the entry expires.
            var liveness = row is null
                ? new UserLiveness(Exists: false, IsEnabled: false, IsLocked: false)
                : new UserLiveness(Exists: true, IsEnabled: row.IsEnabled, IsLocked: row.IsLocked);

            _cache.Set(cacheKey, liveness, UserLivenessTtl);
            return liveness;
        }
    }

    /// <summary>
    /// Durable install metadata slice consumed by the grace-period gate.
    /// <see cref="IsGraceStateTrusted"/> tells whether the stored grace state can be relied on.
    /// </summary>
    public readonly record struct InstallState(
        string? InstallId,
        DateTime InstalledAtUtc,
        DateTime GraceExpiresUtc,
        bool IsGraceStateTrusted);

    /// <summary>
    /// Summary of grace-period state. <see cref="IsTrusted"/> mirrors
    /// <see cref="InstallState.IsGraceStateTrusted"/>.
    /// </summary>
    public readonly record struct GraceState(DateTime GraceExpiresUtc, bool IsTrusted);

    /// <summary>
    /// Per-user liveness summary. <see cref="Exists"/> is false
    /// when the user could not be found.
    /// </summary>
    public sealed record UserLiveness(bool Exists, bool IsEnabled, bool IsLocked);

    /// <summary>
    /// Provider-neutral read-side connection wrapper.
    /// </summary>
    public sealed class DataConnection : IAsyncDisposable
    {
        public DbConnection Conn { get; }
        public Func<string, string> Esc { get; }
        public string ParamPrefix { get; }
        public string ConnectionString { get; }
        public string ProviderType { get; }

        /// <summary>
        /// The values are stored as given, with no null or format checks.
        /// </summary>
        public DataConnection(DbConnection connection, Func<string, string> esc, string paramPrefix, string connectionString, string providerType)
        {
            Conn = connection;
            Esc = esc;
            ParamPrefix = paramPrefix;
            ConnectionString = connectionString;
            ProviderType = providerType;
        }

        /// <summary>
        /// Only Conn holds a resource; the other members are strings and a delegate.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Conn.DisposeAsync();
        }
    }
}
