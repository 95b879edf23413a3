using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Services;

namespace GalmeVik.Data.Repositories
{
    // ============================================================
    //  CryptoKeyRepository  –  vault CRUD for ZMK / ZPK / PVK / etc.
    //
    //  Keys live in their own encrypted table. Card profiles link
    //  to them by foreign key (see CardProfile.ZmkKeyId etc.), so the
    //  same key is one row reused by every profile.
    //
    //  EnsureSchema() runs once at startup and additionally performs a
    //  one-way migration: any key that exists only as a legacy
    //  CardProfile.EncryptedXXX_key blob gets promoted into the vault
    //  and the profile gains a KeyId reference. Legacy columns are
    //  left in place.
    // ============================================================
    public class CryptoKeyRepository
    {
        private readonly AppDbContext            _ctx;
        private readonly DataEncryptionService   _crypto;

        public CryptoKeyRepository(AppDbContext ctx, DataEncryptionService crypto)
        {
            _ctx    = ctx;
            _crypto = crypto;
        }

        // ---------- Queries ----------

        /// <summary>All keys, sorted by type then description.</summary>
        public async Task<List<CryptoKey>> GetAllAsync()
        {
            return await _ctx.CryptoKeys
                             .OrderBy(k => k.KeyType)
                             .ThenBy(k => k.Description)
                             .ToListAsync();
        }

        /// <summary>Keys of one type, used to populate a picker dropdown.</summary>
        public async Task<List<CryptoKey>> GetByTypeAsync(string keyType)
        {
            return await _ctx.CryptoKeys
                             .Where(k => k.KeyType == keyType)
                             .OrderBy(k => k.Description)
                             .ToListAsync();
        }

        /// <summary>Single key by id, or null.</summary>
        public async Task<CryptoKey?> GetByIdAsync(int id)
        {
            return await _ctx.CryptoKeys.FindAsync(id);
        }

        // ---------- Decrypt helper ----------

        /// <summary>Returns the clear-text key value of a vault entry.</summary>
        public string Decrypt(CryptoKey key)
        {
            return _crypto.Decrypt(key.EncryptedValue);
        }

        // ---------- Save / create ----------

        /// <summary>
        /// Creates or updates a vault entry and returns the persisted
        /// (id-populated) instance, so callers can wire up card profiles
        /// to the new key.
        /// </summary>
        public async Task<CryptoKey> SaveAsync(CryptoKeyDto dto)
        {
            CryptoKey entity;

            // Id 0 is the "new row" marker; any other id must already exist or SaveAsync throws
            // KeyNotFoundException rather than silently inserting.
            if (dto.Id == 0)
            {
                entity = new CryptoKey { CreatedAt = DateTime.UtcNow };
            }
            else
            {
                entity = await _ctx.CryptoKeys.FindAsync(dto.Id)
                         ?? throw new KeyNotFoundException($"Key {dto.Id} not found.");
            }

            entity.KeyType        = dto.KeyType;
            entity.Description    = dto.Description;
            // The value is re-encrypted on every save, so an edit that only changes the
            // description still writes a fresh EncryptedValue from dto.Value; an empty Value
            // overwrites the stored key.
            entity.EncryptedValue = _crypto.Encrypt(dto.Value);
            entity.UpdatedAt      = DateTime.UtcNow;

            // Only new entities need Add; a row returned by FindAsync is already tracked and its
            // changes are picked up by SaveChangesAsync.
            if (dto.Id == 0)
                _ctx.CryptoKeys.Add(entity);

            await _ctx.SaveChangesAsync();
            // After SaveChangesAsync the database-generated Id is set on the entity, which is what
            // lets callers link profiles to a key they just created.
            return entity;
        }

        // ---------- Delete ----------

        /// <summary>
        /// Deletes a vault entry. Because SQLite does not enforce the
        /// referential integrity on profile.XxxKeyId columns we
        /// detach referencing profiles first, then delete.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            var entity = await _ctx.CryptoKeys.FindAsync(id);
            if (entity == null) return;

            // Every profile is loaded because any of the seven KeyId slots may point at this key;
            // all references are nulled in the same SaveChanges as the delete so no profile is
            // left pointing at a removed id.
            var refs = await _ctx.CardProfiles.ToListAsync();
            foreach (var profile in refs)
            {
                if (profile.ZmkKeyId == id) profile.ZmkKeyId = null;
                if (profile.ZpkKeyId == id) profile.ZpkKeyId = null;
                if (profile.AcKeyId  == id) profile.AcKeyId  = null;
                if (profile.SmiKeyId == id) profile.SmiKeyId = null;
                if (profile.SmcKeyId == id) profile.SmcKeyId = null;
                if (profile.PvkKeyId == id) profile.PvkKeyId = null;
                if (profile.CvkKeyId == id) profile.CvkKeyId = null;
            }

            _ctx.CryptoKeys.Remove(entity);
            await _ctx.SaveChangesAsync();
        }

        // ---------- Schema bootstrap + legacy migration ----------

        /// <summary>
        /// Creates the CryptoKeys table, adds the KeyId columns to
        /// CardProfiles, and migrates any pre-existing inline key blobs
        /// into the vault. Idempotent.
        /// </summary>
        public static void EnsureSchema(DataEncryptionService crypto)
        {
            // Schema steps and the migration sit in separate try blocks so a failure creating
            // columns still lets the migration be attempted, and neither can stop startup.
            try
            {
                using var ctx = new AppDbContext();
                using (var conn = ctx.Database.GetDbConnection())
                {
                    // Raw ADO.NET is used because the table and columns must exist before EF
                    // queries touch them; CREATE IF NOT EXISTS makes repeated runs harmless.
                    conn.Open();

                    // 1) Table
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS CryptoKeys (
                        Id             INTEGER NOT NULL CONSTRAINT PK_CryptoKeys PRIMARY KEY AUTOINCREMENT,
                        KeyType        TEXT    NOT NULL DEFAULT '',
                        Description    TEXT    NOT NULL DEFAULT '',
                        EncryptedValue TEXT    NOT NULL DEFAULT '',
                        CreatedAt      TEXT    NOT NULL DEFAULT '',
                        UpdatedAt      TEXT    NOT NULL DEFAULT ''
                    );";
                        cmd.ExecuteNonQuery();
                    }

                    // 2) FK columns on CardProfiles (tolerate "already exists")
                    var existing = new List<string>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA table_info(CardProfiles);";
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) existing.Add(r.GetString(1));
                    }

                    // These seven names must match the CardProfile KeyId properties that
                    // DeleteAsync clears and MigrateLegacyKeys fills; adding a key slot means
                    // updating all three lists.
                    foreach (var col in new[] { "ZmkKeyId", "ZpkKeyId", "AcKeyId", "SmiKeyId", "SmcKeyId", "PvkKeyId", "CvkKeyId" })
                    {
                        // The comparison ignores case because SQLite column names are
                        // case-insensitive, so a differently cased existing column must not
                        // trigger a duplicate ADD COLUMN.
                        if (!existing.Contains(col, StringComparer.OrdinalIgnoreCase))
                        {
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = $"ALTER TABLE CardProfiles ADD COLUMN {col} INTEGER NULL;";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    conn.Close();
                }
            }
            catch
            {
                // Best effort.
            }

            // 3) Legacy key blob migration (best effort).
            try { MigrateLegacyKeys(crypto); } catch { }
        }

        /// <summary>
        /// One-shot migration: any non-empty
        /// CardProfile.EncryptedXXX_key blob that decrypts to a value is
        /// copied verbatim into a new CryptoKeys row and the profile's
        /// XxxKeyId is populated. Idempotent: reuses a vault row of the
        /// same type holding the same clear-text value, and skips a slot
        /// when the profile already carries a FK for it.
        /// </summary>
        private static void MigrateLegacyKeys(DataEncryptionService crypto)
        {
            // A separate context is created here, so this runs independently of any context the
            // application injects into repositories.
            using var ctx = new AppDbContext();
            var profiles  = ctx.CardProfiles.ToList();
            if (profiles.Count == 0) return;

            // dirty delays the save of profile FK changes to one SaveChanges at the end; new vault
            // rows are saved earlier because their Id is needed before setFk.
            bool dirty = false;
            foreach (var card in profiles)
            {
                // (type, LegacyEncryptedBlob, profileFieldSetter, profileFieldGetter)
                var pairs = new[]
                {
                    ("ZMK", card.EncryptedZMK_key, (Action<int>)(id => card.ZmkKeyId = id), (Func<int?>)(() => card.ZmkKeyId)),
                    ("ZPK", card.EncryptedZPK_key, (Action<int>)(id => card.ZpkKeyId = id), (Func<int?>)(() => card.ZpkKeyId)),
                    ("AC",  card.EncryptedAc_key,  (Action<int>)(id => card.AcKeyId  = id), (Func<int?>)(() => card.AcKeyId)),
                    ("SMI", card.EncryptedSmi_key, (Action<int>)(id => card.SmiKeyId = id), (Func<int?>)(() => card.SmiKeyId)),
                    ("SMC", card.EncryptedSmc_key, (Action<int>)(id => card.SmcKeyId = id), (Func<int?>)(() => card.SmcKeyId)),
                    ("PVK", card.EncryptedPvk_key, (Action<int>)(id => card.PvkKeyId = id), (Func<int?>)(() => card.PvkKeyId)),
                    ("CVK", card.EncryptedCvk_key, (Action<int>)(id => card.CvkKeyId = id), (Func<int?>)(() => card.CvkKeyId)),
                };

                foreach (var (type, legacyBlob, setFk, getFk) in pairs)
                {
                    // Already migrated?
                    if (getFk() != null) continue;
                    if (string.IsNullOrWhiteSpace(legacyBlob)) continue;

                    // Decrypt to check whether this is worth promoting.
                    var readable = crypto.Decrypt(legacyBlob);
                    // A blob that decrypts to blank text is treated as no key and left unmigrated.
                    if (string.IsNullOrWhiteSpace(readable)) continue;

                    // Store in the vault (idempotent: we only create a new row
                    // when the same plaintext value isn't already there for
                    // that type).
                    var existing = ctx.CryptoKeys
                                      .AsEnumerable()
                                      .FirstOrDefault(k => k.KeyType == type
                                                        && crypto.Decrypt(k.EncryptedValue) == readable);
                    if (existing == null)
                    {
                        existing = new CryptoKey
                        {
                            KeyType        = type,
                            Description    = type + " — " + card.Name,
                            EncryptedValue = legacyBlob,   // verbatim -- DataEncryptionService can decrypt it on this machine
                            CreatedAt      = DateTime.UtcNow,
                            UpdatedAt      = DateTime.UtcNow,
                        };
                        ctx.CryptoKeys.Add(existing);
                        // Saving immediately assigns existing.Id and makes the new row visible to
                        // the next duplicate search, so two profiles sharing a key end up linked
                        // to one row.
                        ctx.SaveChanges();
                    }

                    setFk(existing.Id);
                    dirty = true;
                }
            }

            if (dirty) ctx.SaveChanges();
        }
    }

    /// <summary>Lightweight DTO used by the UI to add / edit a vault row.</summary>
    public class CryptoKeyDto
    {
        public int    Id          { get; set; }
        public string KeyType     { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Value       { get; set; } = string.Empty;
    }
}
