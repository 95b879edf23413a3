using System;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using GalmeVik.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace GalmeVik.Data.Services
{
    /// <summary>
    /// Master-password key store — opt-in database RE-ENCRYPTION protection.
    ///
    /// The database is ALWAYS stored encrypted (sensitive columns are enveloped). In
    /// the default "Default" mode that envelope is keyed by the built-in passphrase baked into
    /// the build, so a stolen database file can still be opened by anyone with that build.
    ///
    /// Setting a master password RE-ENCRYPTS every stored secret under a new key derived from
    /// that password. Once set, the password is required on every launch. The key is never
    /// stored; it exists only in memory while the process runs (see <see cref="Current"/>).
    /// </summary>
    public static class KeyStore
    {
        /// <summary>Built-in passphrase used while no master password is set (Default mode).</summary>
        private const string BuiltInPassphrase = "BUILT-IN-PASSPHRASE-PLACEHOLDER";

        // Known plaintext encrypted under the master-password key to verify a password on unlock.
        private const string VerifierPlaintext = "NorlaRia.KeyStore.Verifier.v1";

        private const string KeyMode = "KeyStore.Mode";
        private const string KeySalt = "KeyStore.Salt";
        private const string KeyVerifier = "KeyStore.Verifier";

        /// <summary>Which mode the store is in: <see cref="ModeDefault"/> or <see cref="ModeMasterPassword"/>.</summary>
        public static string Mode { get; private set; } = ModeDefault;

        public const string ModeDefault = "Default";
        public const string ModeMasterPassword = "MasterPassword";

        // Written straight through ADO.NET — we deliberately avoid EF change-tracking here,
        // because the conversion joins two encryption services inside one transaction.
        private static readonly string[] CardColumns =
        {
            "EncryptedPan", "EncryptedExpiry", "EncryptedServiceCode", "EncryptedCvv", "EncryptedCvv2",
            "EncryptedICvv", "EncryptedTrack2", "EncryptedPin", "EncryptedPinBlock", "EncryptedPvv",
            "EncryptedZMK_key", "EncryptedZPK_key", "EncryptedAc_key", "EncryptedSmi_key", "EncryptedSmc_key",
            "EncryptedPvk_key", "EncryptedCvk_key",
        };

        private static DataEncryptionService? _current;

        /// <summary>True when a master password must be entered before service keys can be read.</summary>
        public static bool RequiresPassword => Mode == ModeMasterPassword;

        /// <summary>True once <see cref="Current"/> is usable, i.e. after <see cref="Initialize"/>
        /// (Default mode) or a successful <see cref="Unlock"/>.</summary>
        public static bool IsUnlocked => _current != null;

        /// <summary>
        /// The encryption service for the active mode (Default, or the unlocked one). Callers
        /// that reach this before the store is unlocked get a clear error rather than a silent
        /// decryption failure.
        /// </summary>
        public static DataEncryptionService Current =>
            _current ?? throw new InvalidOperationException("The key store is locked. Unlock it with the master password first.");

        /// <summary>
        /// Startup entry point. Picks the mode recorded in the database and, for the common
        /// Default mode, unlocks immediately without a prompt.
        /// </summary>
        public static void Initialize()
        {
            // Clear the key first, so a failure below leaves the store locked rather than holding
            // a key from an earlier mode.
            _current = null;
            Mode = ModeDefault;

            try
            {
                // Only the exact value "MasterPassword" selects protection. A missing row or any
                // other value falls back to Default.
                Mode = ReadSettings().TryGetValue(KeyMode, out var m) && m == ModeMasterPassword
                    ? ModeMasterPassword
                    : ModeDefault;
            }
            catch
            {
                // If the settings cannot be read (for example, AppSettings does not exist yet),
                // the store treats it as a fresh database in Default mode.
                Mode = ModeDefault;
            }

            // In MasterPassword mode the store stays locked here, and Current throws until Unlock
            // succeeds.
            if (Mode == ModeDefault)
            {
                _current = DataEncryptionService.FromPassphrase(BuiltInPassphrase, salt: null);
            }
        }

        /// <summary>
        /// Tries <paramref name="password"/> against the stored verifier. On success the store is
        /// unlocked and <see cref="Current"/> returns the service derived from that password.
        /// </summary>
        public static bool Unlock(string password)
        {
            // An empty password is rejected before any key derivation, and the store stays locked.
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            var settings = ReadSettings();
            // Rekey writes the mode, salt and verifier in one transaction. A missing salt or
            // verifier therefore means protection is not in effect.
            if (!settings.TryGetValue(KeySalt, out var saltB64) || !settings.TryGetValue(KeyVerifier, out var verifierEnvelope))
            {
                // No verifier stored -> protection was never fully enabled. Self-heal to Default.
                Mode = ModeDefault;
                // This path accepts any non-empty password and unlocks with the built-in
                // passphrase key.
                _current = DataEncryptionService.FromPassphrase(BuiltInPassphrase, salt: null);
                return true;
            }

            // A wrong password normally makes the authenticated decryption throw. A mismatched
            // plaintext is checked as a second guard.
            var candidate = DataEncryptionService.FromPassphrase(password, Convert.FromBase64String(saltB64));
            try
            {
                if (candidate.Decrypt(verifierEnvelope) != VerifierPlaintext)
                {
                    return false;
                }
            }
            catch (CryptographicException)
            {
                // The password (or the stored ciphertext) is wrong.
                return false;
            }

            // The session key is replaced only after the verifier matches, so a failed attempt
            // leaves the previous state unchanged.
            _current = candidate;
            return true;
        }

        /// <summary>Locks the store by dropping the in-memory key.</summary>
        public static void Lock() => _current = null;

        /// <summary>
        /// Sets or changes the master password, re-encrypting all stored data under it.
        /// Requires the store to be currently unlocked.
        /// </summary>
        public static void SetMasterPassword(string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword))
            {
                throw new ArgumentException("A master password cannot be empty.", nameof(newPassword));
            }

            // A fresh 16-byte salt is drawn on every set or change, so the same password gives a
            // different key each time.
            var salt = RandomNumberGenerator.GetBytes(16);
            var newService = DataEncryptionService.FromPassphrase(newPassword, salt);
            // Current throws when the store is locked, so a locked store cannot be re-encrypted.
            // The in-memory key and mode switch only after Rekey commits.
            Rekey(Current, newService, ModeMasterPassword, Convert.ToBase64String(salt));
            // If Rekey throws, the old key and mode remain, and they still match the rolled-back
            // data.
            _current = newService;
            Mode = ModeMasterPassword;
        }

        /// <summary>
        /// Removes master-password protection, RE-ENCRYPTING all data back under the built-in
        /// passphrase (Default mode). The current master password is not needed — decryption
        /// happens under the key the unlocked session already holds.
        /// </summary>
        public static void RemoveMasterPassword()
        {
            var defaultService = DataEncryptionService.FromPassphrase(BuiltInPassphrase, salt: null);
            // An empty salt and an empty verifier are written. Unlock treats that state as Default
            // mode.
            Rekey(Current, defaultService, ModeDefault, string.Empty);
            _current = defaultService;
            Mode = ModeDefault;
        }

        /// <summary>
        /// Every secret column and the mode settings change in one transaction. The rows are never
        /// left as a mix of old and new keys.
        /// </summary>
        private static void Rekey(DataEncryptionService from, DataEncryptionService to, string mode, string saltB64)
        {
            using var ctx = new AppDbContext();
            using var conn = ctx.Database.GetDbConnection();
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                // Table and column names are spliced into SQL, so they must stay compile-time
                // constants, never user input.
                ConvertTable(conn, tx, "CardProfiles", "Id", CardColumns, from, to);
                ConvertTable(conn, tx, "CryptoKeys", "Id", new[] { "EncryptedValue" }, from, to);
                WriteSetting(conn, tx, KeyMode, mode);
                WriteSetting(conn, tx, KeySalt, saltB64);
                // The verifier is encrypted under the new key, which lets Unlock check a password
                // without storing the key.
                WriteSetting(conn, tx, KeyVerifier, mode == ModeMasterPassword ? to.Encrypt(VerifierPlaintext) : string.Empty);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Every row is decrypted under the old key and re-encrypted under the new one. Empty or
        /// NULL cells stay empty and are written back as an empty string.
        /// </summary>
        private static void ConvertTable(DbConnection conn, DbTransaction tx, string table, string idColumn,
            System.Collections.Generic.IReadOnlyList<string> columns, DataEncryptionService from, DataEncryptionService to)
        {
            // All rows are collected before any UPDATE, so the reader is closed before writing on
            // the same connection.
            var rows = new System.Collections.Generic.List<(long Id, string[] Values)>();
            using (var sel = conn.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = $"SELECT {idColumn}, {string.Join(", ", columns)} FROM {table};";
                using var reader = sel.ExecuteReader();
                while (reader.Read())
                {
                    var values = new string[columns.Count];
                    for (var i = 0; i < columns.Count; i++)
                    {
                        var raw = reader.IsDBNull(i + 1) ? string.Empty : reader.GetString(i + 1);
                        // One undecryptable value throws, and Rekey then rolls back the whole
                        // conversion.
                        values[i] = raw.Length == 0 ? string.Empty : to.Encrypt(from.Decrypt(raw));
                    }
                    // Column 0 is the id. Secret columns start at reader index 1, which is why the
                    // loop above reads i + 1.
                    rows.Add((reader.GetInt64(0), values));
                }
            }

            foreach (var (id, values) in rows)
            {
                using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                // Parameter $vN lines up with columns[N]. The value array was built in the same
                // column order.
                upd.CommandText = $"UPDATE {table} SET {string.Join(", ", columns.Select((c, i) => $"{c} = $v{i}"))} WHERE {idColumn} = $id;";
                for (var i = 0; i < values.Length; i++)
                {
                    var p = upd.CreateParameter();
                    p.ParameterName = $"$v{i}";
                    p.Value = values[i];
                    upd.Parameters.Add(p);
                }
                var pid = upd.CreateParameter();
                pid.ParameterName = "$id";
                pid.Value = id;
                upd.Parameters.Add(pid);
                upd.ExecuteNonQuery();
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> ReadSettings()
        {
            // Keys are matched case-insensitively, matching the lookups in Initialize and Unlock.
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var ctx = new AppDbContext();
            using var conn = ctx.Database.GetDbConnection();
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ($m, $s, $v);";
                AddParameter(cmd, "$m", KeyMode);
                AddParameter(cmd, "$s", KeySalt);
                AddParameter(cmd, "$v", KeyVerifier);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // When a key appears twice with different casing, the last row read wins.
                        values[reader.GetString(0)] = reader.GetString(1);
                    }
                }
            }
            conn.Close();
            return values;
        }

        private static void WriteSetting(DbConnection conn, DbTransaction tx, string key, string value)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // An upsert, so the first time a key is written it is inserted, and later writes
            // overwrite it.
            cmd.CommandText = "INSERT INTO AppSettings (Key, Value) VALUES ($k, $v) ON CONFLICT(Key) DO UPDATE SET Value = $v;";
            AddParameter(cmd, "$k", key);
            AddParameter(cmd, "$v", value);
            cmd.ExecuteNonQuery();
        }

        private static void AddParameter(DbCommand cmd, string name, string value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add(p);
        }
    }
}
