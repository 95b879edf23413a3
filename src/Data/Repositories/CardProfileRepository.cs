/*
 * Persists card profiles through an EF Core context, encrypting each sensitive field with the
 * injected DataEncryptionService on save and decrypting it back into a CardProfileDto on read.
 * SaveAsync maps a DTO onto a new or tracked entity, derives the masked PAN and normalizes the
 * sequence number, PVKI and CSU so that stored values keep a fixed shape. Decrypt reverses that
 * mapping and also resolves each referenced key ID to its decrypted value from CryptoKeys. The
 * static EnsureSchema works on its own context and adds to an older SQLite table the columns that
 * the entity maps.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using GalmeVik.Data.Context;
using GalmeVik.Data.Models;
using GalmeVik.Data.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeVik.Data.Repositories
{
    public class CardProfileRepository
    {
        /// <summary>
        /// Entities loaded through this context stay tracked, which is why SaveAsync calls Add only
        /// for new rows.
        /// </summary>
        private readonly AppDbContext _ctx;
        /// <summary>
        /// Used in both directions, so values written by Encrypt in SaveAsync must be read back by
        /// the same service in Decrypt and ResolveKey.
        /// </summary>
        private readonly DataEncryptionService _crypto;

        // Backward-compatible schema upgrade: adds every column introduced after the
        // CardProfiles table was first created, skipping those that already exist.
        public static void EnsureSchema()
        {
            try
            {
                using var ctx = new AppDbContext();
                using var conn = ctx.Database.GetDbConnection();
                conn.Open();

                // Collected first so each ALTER below runs only for a column the table lacks;
                // re-adding an existing column would raise an error, and the catch would then skip
                // every remaining column.
                var existing = new List<string>();
                using (var pragmaCmd = conn.CreateCommand())
                {
                    pragmaCmd.CommandText = "PRAGMA table_info(CardProfiles);";
                    using var reader = pragmaCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        existing.Add(reader.GetString(1)); // cid, name, type, notnull, dflt_value, pk
                    }
                }

                // Each column is NOT NULL, which SQLite accepts on ADD COLUMN only with a non-null
                // default. That default also fills rows that existed before the upgrade, e.g. old
                // rows get PanSequenceNumber '00' and ArpcMethod 'Method1'.
                var pending = new (string Name, string Type)[]
                {
                    ("PanSequenceNumber", "TEXT NOT NULL DEFAULT '00'"),
                    ("EncryptedPvv", "TEXT NOT NULL DEFAULT ''"),
                    ("Pvki", "TEXT NOT NULL DEFAULT '1'"),
                    ("Track2Layout", "TEXT NOT NULL DEFAULT ''"),
                    ("ArpcMethod", "TEXT NOT NULL DEFAULT 'Method1'"),
                    // Card Status Update.
                    ("Csu", "TEXT NOT NULL DEFAULT ''"),
                };

                foreach (var columnSpec in pending)
                {
                    // Case-insensitive, like SQLite column names, so a column stored as "pvki"
                    // still counts as present.
                    if (existing.Contains(columnSpec.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        continue; // Already migrated – idempotent no-op on subsequent launches.
                    }

                    using var alterCmd = conn.CreateCommand();
                    // Name and type come only from the fixed array above; they are interpolated
                    // because SQLite takes no parameters for identifiers in DDL.
                    alterCmd.CommandText = $"ALTER TABLE CardProfiles ADD COLUMN {columnSpec.Name} {columnSpec.Type};";
                    alterCmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // A schema upgrade failure must never crash the application.
            }
        }

        public CardProfileRepository(AppDbContext ctx, DataEncryptionService crypto)
        {
            _ctx = ctx;
            _crypto = crypto;
        }

        /// <summary>
        /// Entities come back still encrypted, so callers pass each one through Decrypt to get
        /// plaintext.
        /// </summary>
        public async Task<List<CardProfile>> GetAllAsync() =>
            await _ctx.CardProfiles.OrderBy(c => c.Name).ToListAsync();

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public async Task<CardProfile?> GetByIdAsync(int id) =>
            await _ctx.CardProfiles.FindAsync(id);

        /// <summary>
        /// Pvki and ArpcMethod fall back to "1" and "Method1" when a row holds blank text, the same
        /// defaults SaveAsync writes. Each of the seven key IDs triggers its own ResolveKey lookup.
        /// </summary>
        public CardProfileDto Decrypt(CardProfile profile) => new()
        {
            Id = profile.Id,
            Name = profile.Name,
            Description = profile.Description,
            PanMasked = profile.PanMasked,
            PanSeqNo = profile.PanSequenceNumber,

            Pan = _crypto.Decrypt(profile.EncryptedPan),
            Expiry = _crypto.Decrypt(profile.EncryptedExpiry),
            ServiceCode = _crypto.Decrypt(profile.EncryptedServiceCode),
            Cvv = _crypto.Decrypt(profile.EncryptedCvv),
            Cvv2 = _crypto.Decrypt(profile.EncryptedCvv2),
            ICvv = _crypto.Decrypt(profile.EncryptedICvv),
            Pvv = _crypto.Decrypt(profile.EncryptedPvv),
            Pvki = string.IsNullOrWhiteSpace(profile.Pvki) ? "1" : profile.Pvki,
            Track2 = _crypto.Decrypt(profile.EncryptedTrack2),
            Track2Layout = profile.Track2Layout,
            ArpcMethod = string.IsNullOrWhiteSpace(profile.ArpcMethod) ? "Method1" : profile.ArpcMethod,
            Csu = profile.Csu,
            Pin = _crypto.Decrypt(profile.EncryptedPin),
            PinBlock = _crypto.Decrypt(profile.EncryptedPinBlock),

            ZmkKeyId = profile.ZmkKeyId,
            ZpkKeyId = profile.ZpkKeyId,
            AcKeyId = profile.AcKeyId,
            SmiKeyId = profile.SmiKeyId,
            SmcKeyId = profile.SmcKeyId,
            PvkKeyId = profile.PvkKeyId,
            CvkKeyId = profile.CvkKeyId,

            ZmkKey = ResolveKey(profile.ZmkKeyId),
            ZpkKey = ResolveKey(profile.ZpkKeyId),
            AcKey = ResolveKey(profile.AcKeyId),
            SmiKey = ResolveKey(profile.SmiKeyId),
            SmcKey = ResolveKey(profile.SmcKeyId),
            PvkKey = ResolveKey(profile.PvkKeyId),
            CvkKey = ResolveKey(profile.CvkKeyId)
        };

        /// <summary>
        /// Returns an empty string both for a null ID and for an ID with no CryptoKeys row, so a
        /// caller cannot tell an unset key from a missing one. Find first checks entities this
        /// context already tracks before querying.
        /// </summary>
        private string ResolveKey(int? keyId)
        {
            if (keyId is int id)
            {
                var k = _ctx.CryptoKeys.Find(id);
                if (k != null) return _crypto.Decrypt(k.EncryptedValue);
            }
            return string.Empty;
        }

        public async Task<CardProfile> SaveAsync(CardProfileDto dto)
        {
            // Id 0 marks a new profile, and only then is CreatedAt set. Any other Id must already
            // exist; otherwise KeyNotFoundException is thrown before any change is made.
            var entity = dto.Id == 0
                ? new CardProfile { CreatedAt = DateTime.UtcNow }
                : await _ctx.CardProfiles.FindAsync(dto.Id)
                  ?? throw new KeyNotFoundException($"CardProfile {dto.Id} not found.");

            entity.Name = dto.Name;
            entity.Description = dto.Description;
            // Derived from the plaintext PAN before it is encrypted below, so a list can show the
            // mask without decrypting.
            entity.PanMasked = MaskPan(dto.Pan);
            entity.PanSequenceNumber = NormalizeSeq(dto.PanSeqNo);
            entity.UpdatedAt = DateTime.UtcNow;

            // Every sensitive field is encrypted again on each save, whether or not it changed.
            entity.EncryptedPan = _crypto.Encrypt(dto.Pan);
            entity.EncryptedExpiry = _crypto.Encrypt(dto.Expiry);
            entity.EncryptedServiceCode = _crypto.Encrypt(dto.ServiceCode);
            entity.EncryptedCvv = _crypto.Encrypt(dto.Cvv);
            entity.EncryptedCvv2 = _crypto.Encrypt(dto.Cvv2);
            entity.EncryptedICvv = _crypto.Encrypt(dto.ICvv);
            entity.EncryptedPvv = _crypto.Encrypt(dto.Pvv);
            entity.Pvki = NormalizePvki(dto.Pvki);
            entity.EncryptedTrack2 = _crypto.Encrypt(dto.Track2);
            entity.Track2Layout = dto.Track2Layout;
            // Same fallback as in Decrypt, so a blank method is stored as "Method1" rather than as
            // an empty string.
            entity.ArpcMethod = string.IsNullOrWhiteSpace(dto.ArpcMethod) ? "Method1" : dto.ArpcMethod;
            entity.Csu = NormalizeCsu(dto.Csu);
            entity.EncryptedPin = _crypto.Encrypt(dto.Pin);
            entity.EncryptedPinBlock = _crypto.Encrypt(dto.PinBlock);

            // Only the IDs are persisted. The ZmkKey to CvkKey strings of the DTO are ignored here
            // and are filled only by Decrypt.
            entity.ZmkKeyId = dto.ZmkKeyId;
            entity.ZpkKeyId = dto.ZpkKeyId;
            entity.AcKeyId = dto.AcKeyId;
            entity.SmiKeyId = dto.SmiKeyId;
            entity.SmcKeyId = dto.SmcKeyId;
            entity.PvkKeyId = dto.PvkKeyId;
            entity.CvkKeyId = dto.CvkKeyId;

            // An existing entity was loaded by FindAsync and is tracked, so its changes are saved
            // without Add.
            if (dto.Id == 0) _ctx.CardProfiles.Add(entity);
            await _ctx.SaveChangesAsync();
            return entity;
        }

        public async Task DeleteAsync(int id)
        {
            // An unknown id is a silent no-op.
            var entity = await _ctx.CardProfiles.FindAsync(id);
            if (entity is not null)
            {
                _ctx.CardProfiles.Remove(entity);
                await _ctx.SaveChangesAsync();
            }
        }

        // Sequence numbers are exactly two digits. Normalized on save so a value can never be
        // stored that would later fail to encode.
        private static string NormalizeSeq(string seq)
        {
            // Keeps only digits and then their last two: "A123" gives "123", then "23". "7" is
            // padded to "07", and input with no digits yields "00".
            var digits = new string((seq ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return "00";
            if (digits.Length > 2) digits = digits[^2..];
            return digits.PadLeft(2, '0');
        }

        // The Card Status Update is a fixed 4-byte (8 hex-char) value. Normalized on save so a
        // stored value is always well-formed.
        private static string NormalizeCsu(string csu)
        {
            // Non-hex characters are dropped and the rest is upper-cased: "a1 b2" becomes "A1B2",
            // then "0000A1B2". Longer input keeps its last eight characters. Input with no hex
            // digits stays empty instead of becoming eight zeros.
            var hex = new string((csu ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (hex.Length == 0) return string.Empty;
            return hex.PadLeft(8, '0')[^8..];
        }

        private static string NormalizePvki(string? pvki)
        {
            // PVKI is a single digit 1–6; anything else is normalized to "1" on save.
            var v = (pvki ?? string.Empty).Trim();
            // " 3 " trims to "3" and is kept, while "7", "12" or "" become "1".
            return v.Length == 1 && v[0] >= '1' && v[0] <= '6' ? v : "1";
        }

        private static string MaskPan(string pan)
        {
            // Keeps the first six and last four characters and stars the middle: a 16-digit PAN
            // gets six stars, and a 10-digit PAN gets none. Shorter PANs are fully hidden as
            // "****".
            if (pan.Length >= 10)
                return $"{pan[..6]}{new string('*', pan.Length - 10)}{pan[^4..]}";
            return "****";
        }
    }

    /// <summary>
    /// Plaintext, editable form of a profile that Decrypt fills and SaveAsync consumes. Defaults
    /// such as PanSeqNo "00" and Pvki "1" match the values the repository applies to blank input.
    /// </summary>
    public class CardProfileDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Filled by Decrypt; SaveAsync ignores it and recomputes the mask from Pan.
        /// </summary>
        public string PanMasked { get; set; } = string.Empty;
        public string PanSeqNo { get; set; } = "00";
        public string Pan { get; set; } = string.Empty;
        public string Expiry { get; set; } = string.Empty;
        public string ServiceCode { get; set; } = string.Empty;
        public string Cvv { get; set; } = string.Empty;
        public string Cvv2 { get; set; } = string.Empty;
        public string ICvv { get; set; } = string.Empty;
        public string Pvv { get; set; } = string.Empty;
        /// <summary>PVKI — a single digit 1–6.</summary>
        public string Pvki { get; set; } = "1";
        /// <summary>ARPC method of the card program. Stored on the profile.</summary>
        public string ArpcMethod { get; set; } = "Method1";
        /// <summary>Card Status Update — 4-byte hex CSU.</summary>
        public string Csu { get; set; } = string.Empty;
        public string Track2 { get; set; } = string.Empty;
        public string Track2Layout { get; set; } = string.Empty;
        public string Pin { get; set; } = string.Empty;
        public string PinBlock { get; set; } = string.Empty;

        /// <summary>
        /// Null means no key is linked, and Decrypt then leaves the matching key string empty.
        /// </summary>
        public int? ZmkKeyId { get; set; }
        public int? ZpkKeyId { get; set; }
        public int? AcKeyId { get; set; }
        public int? SmiKeyId { get; set; }
        public int? SmcKeyId { get; set; }
        public int? PvkKeyId { get; set; }
        public int? CvkKeyId { get; set; }

        /// <summary>
        /// Decrypted key values filled only by Decrypt; SaveAsync does not read them.
        /// </summary>
        public string ZmkKey { get; set; } = string.Empty;
        public string ZpkKey { get; set; } = string.Empty;
        public string AcKey { get; set; } = string.Empty;
        public string SmiKey { get; set; } = string.Empty;
        public string SmcKey { get; set; } = string.Empty;
        public string PvkKey { get; set; } = string.Empty;
        public string CvkKey { get; set; } = string.Empty;
    }
}
