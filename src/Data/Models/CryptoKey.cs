using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalmeVik.Data.Models;

/// <summary>
/// A symmetric key stored encrypted at rest, broken out into a
/// dedicated table so keys can be listed by type and profiles can
/// reference a specific key by Id.
/// </summary>
[Table("CryptoKeys")]
public class CryptoKey
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// One of the well-known key-type tags: "ZMK", "ZPK", "AC", "SMI", "SMC",
    /// "PVK", "CVK". Stored as free-form text.
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string KeyType { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string Description { get; set; } = string.Empty;

    /// <summary>Encrypted key value.</summary>
    public string EncryptedValue { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Reference list of the well-known key-type tags.
/// </summary>
public static class KeyTypes
{
    public const string Zmk = "ZMK";
    public const string Zpk = "ZPK";
    public const string Ac  = "AC";
    public const string Smi = "SMI";
    public const string Smc = "SMC";
    public const string Pvk = "PVK";
    public const string Cvk = "CVK";

    /// <summary>
    /// Order here decides the order of any list built from it.
    /// </summary>
    public static readonly string[] All = new[] { Zmk, Zpk, Ac, Smi, Smc, Pvk, Cvk };

    /// <summary>
    /// Unknown tags fall through and show as-is instead of throwing.
    /// </summary>
    public static string DisplayName(string type) => type switch
    {
        Zmk => "ZMK — Zone Master Key",
        Zpk => "ZPK — Zone PIN Key",
        Ac  => "AC — Application Cryptogram Key",
        Smi => "SMI — Secure Messaging Integrity",
        Smc => "SMC — Secure Messaging Confidentiality",
        Pvk => "PVK — PIN Verification Key",
        Cvk => "CVK — Card Verification Key",
        _   => type,
    };
}
