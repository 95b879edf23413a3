using System;
using System.Data.Common;
using GalmeVik.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace GalmeVik.Data.Repositories
{
    /// <summary>
    /// Persistent, atomically-incremented application counters.
    /// </summary>
    public static class CounterStore
    {
        /// <summary>
        /// Safe to call on every launch, because the table is created only if it is missing.
        /// </summary>
        public static void EnsureCreated()
        {
            using var ctx = new AppDbContext();
            ctx.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS AppCounters (
                Name  TEXT NOT NULL PRIMARY KEY,
                Value INTEGER NOT NULL DEFAULT 0
            );");
        }

        /// <summary>
        /// Atomically increments counter <paramref name="name"/> within the
        /// [1..<paramref name="maxValue"/>] range, returning the new value. Values wrap back to
        /// 1 after reaching <paramref name="maxValue"/>. A negative or zero stored value
        /// restarts at 1.
        /// </summary>
        public static int Next(string name, int maxValue = int.MaxValue)
        {
            try
            {
                // The read and the write share one transaction, so two callers cannot both receive
                // the same value.
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();
                using var tx = conn.BeginTransaction();

                int stored = 0;
                using (var read = conn.CreateCommand())
                {
                    read.Transaction = tx;
                    read.CommandText = "SELECT Value FROM AppCounters WHERE Name = $n";
                    var p = read.CreateParameter();
                    p.ParameterName = "$n";
                    p.Value = name;
                    read.Parameters.Add(p);
                    var result = read.ExecuteScalar();
                    if (result is not null and not DBNull)
                    {
                        // Convert.ToInt32 throws on a stored value beyond the int range, and the
                        // catch below passes that on.
                        stored = Convert.ToInt32(result);
                    }
                }

                // With maxValue 3, successive calls return 1, 2, 3, 1, and so on. A missing row
                // reads as 0 and gives 1.
                var next = (stored >= maxValue || stored < 1) ? 1 : stored + 1;

                using (var write = conn.CreateCommand())
                {
                    write.Transaction = tx;
                    // An upsert, so the first call for a name creates its row.
                    write.CommandText = "INSERT INTO AppCounters (Name, Value) VALUES ($n, $v) " +
                                        "ON CONFLICT(Name) DO UPDATE SET Value = $v";
                    var pn = write.CreateParameter();
                    pn.ParameterName = "$n";
                    pn.Value = name;
                    var pv = write.CreateParameter();
                    pv.ParameterName = "$v";
                    pv.Value = next;
                    write.Parameters.Add(pn);
                    write.Parameters.Add(pv);
                    write.ExecuteNonQuery();
                }

                tx.Commit();
                return next;
            }
            catch (Exception ex)
            {
                // Returning 1 here would hand several callers the same value, so the failure goes
                // to the caller.
                throw new InvalidOperationException($"Could not advance the counter '{name}'.", ex);
            }
        }
    }
}
