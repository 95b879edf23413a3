using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;

namespace GalmeVik.Data.Repositories
{
    public class MessageLogRepository
    {
        private readonly AppDbContext _ctx;
        /// <summary>
        /// The context is supplied by the caller, while EnsureCreated and AddSpecIdColumn open
        /// their own contexts for startup use.
        /// </summary>
        public MessageLogRepository(AppDbContext ctx) { _ctx = ctx; }

        public static void EnsureCreated()
        {
            using var ctx = new AppDbContext();
            ctx.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS MessageLogs (
                Id INTEGER NOT NULL CONSTRAINT PK_MessageLogs PRIMARY KEY AUTOINCREMENT,
                Direction TEXT NOT NULL DEFAULT '',
                Mode TEXT NOT NULL DEFAULT '',
                Mti TEXT NOT NULL DEFAULT '',
                Title TEXT NOT NULL DEFAULT '',
                SpecId INTEGER NULL,
                SpecProfileName TEXT NOT NULL DEFAULT '',
                Length INTEGER NOT NULL DEFAULT 0,
                RawHex TEXT NOT NULL DEFAULT '',
                Ascii TEXT NOT NULL DEFAULT '',
                Details TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT ''
            );");
            // CREATE IF NOT EXISTS leaves an older table untouched, so the SpecId column is
            // checked and added separately afterwards.
            AddSpecIdColumn();
        }

        // Older MessageLogs tables lack the SpecId column, so add it
        // non-destructively rather than rebuilding the table.
        private static void AddSpecIdColumn()
        {
            try
            {
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();
                var existing = new System.Collections.Generic.List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(MessageLogs);";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) existing.Add(r.GetString(1));
                }
                // SQLite column names are case-insensitive, so the check ignores case to avoid a
                // duplicate ADD COLUMN error.
                if (!existing.Contains("SpecId", System.StringComparer.OrdinalIgnoreCase))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE MessageLogs ADD COLUMN SpecId INTEGER NULL;";
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (System.Exception) { /* best effort */ }
        }

        public async Task AddAsync(MessageLog log)
        {
            // Entries are written from the thread pool beside other reads and writes, so SQLite
            // waits up to 5 s for their locks instead of failing the write at once.
            await _ctx.Database.OpenConnectionAsync();
            await _ctx.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout = 5000;");
            _ctx.MessageLogs.Add(log);
            await _ctx.SaveChangesAsync();
        }

        /// <summary>Last N entries, oldest -> newest, for the Log tab. A null
        /// <paramref name="specId"/> returns the merged log across every spec.</summary>
        public async Task<List<MessageLog>> GetRecentAsync(int? specId = null, int limit = 500)
        {
            var q = _ctx.MessageLogs.AsQueryable();
            if (specId.HasValue)
                q = q.Where(m => m.SpecId == specId.Value);

            // Sorting newest-first lets Take keep the latest rows; the list is reversed afterwards
            // for oldest-first display. With limit 500 and 800 rows, rows 301 to 800 come back in
            // ascending Id order.
            var list = await q.OrderByDescending(m => m.Id)
                              .Take(limit)
                              .ToListAsync();
            list.Reverse();
            return list;
        }

        /// <summary>Clears one spec's log, or the whole log when
        /// <paramref name="specId"/> is null.</summary>
        public async Task ClearAsync(int? specId = null)
        {
            // Rows written before SpecId existed hold NULL there, so they are only removed by the
            // full clear.
            if (specId is int id)
                await _ctx.MessageLogs.Where(m => m.SpecId == id).ExecuteDeleteAsync();
            else
                await _ctx.Database.ExecuteSqlRawAsync("DELETE FROM MessageLogs;");
        }
    }
}
