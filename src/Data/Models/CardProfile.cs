using System.ComponentModel.DataAnnotations;

namespace GalmeVik.Data.Models;

/// <summary>
/// A card profile defines a single EMV card configuration using Encrypted_* fields
/// for all sensitive data (PAN, expiry, CVV/iCVV/CVV2, track2, PIN, PIN block).
/// </summary>
public class CardProfile
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// These hold ciphertext; the empty default means the value is not set.
    /// </summary>
    public string EncryptedPan { get; set; } = string.Empty;
    public string EncryptedExpiry { get; set; } = string.Empty;
    public string EncryptedServiceCode { get; set; } = string.Empty;
    public string EncryptedCvv { get; set; } = string.Empty;
    public string EncryptedCvv2 { get; set; } = string.Empty;
    public string EncryptedICvv { get; set; } = string.Empty;
    public string EncryptedPvv { get; set; } = string.Empty;
    /// <summary>Track 2 data, stored encrypted.</summary>
    public string EncryptedTrack2 { get; set; } = string.Empty;
    public string EncryptedPin { get; set; } = string.Empty;
    public string EncryptedPinBlock { get; set; } = string.Empty;

    // ── Per-profile encrypted keys ─────────────────────────────────────────────
    public string EncryptedZMK_key { get; set; } = string.Empty;
    public string EncryptedZPK_key { get; set; } = string.Empty;
    public string EncryptedAc_key { get; set; } = string.Empty;
    public string EncryptedSmi_key { get; set; } = string.Empty;
    public string EncryptedSmc_key { get; set; } = string.Empty;
    public string EncryptedPvk_key { get; set; } = string.Empty;
    public string EncryptedCvk_key { get; set; } = string.Empty;

    // ── Key links ──────────────────────────────────────────────────────────────
    // Ids of CryptoKeys rows, one per KeyType. NULL means "no key linked".
    public int? ZmkKeyId  { get; set; }
    public int? ZpkKeyId  { get; set; }
    public int? AcKeyId   { get; set; }
    public int? SmiKeyId  { get; set; }
    public int? SmcKeyId  { get; set; }
    public int? PvkKeyId  { get; set; }
    public int? CvkKeyId  { get; set; }

    // ── Specimen-derived fields ────────────────────────────────────────────────
    // PAN Sequence Number. Two-character string, e.g. "00" or "01".
    // Defaults to "00".
    [MaxLength(2)]
    public string PanSequenceNumber { get; set; } = "00";

    // PIN Verification Key Index. One character. Defaults to "1".
    [MaxLength(1)]
    public string Pvki { get; set; } = "1";

    // Track-2 layout string. Empty = use the implicit shape.
    public string Track2Layout { get; set; } = string.Empty;

    // ARPC computation method, stored as the method name. Default Method1.
    public string ArpcMethod { get; set; } = "Method1";

    // Plaintext Card Status Update (CSU) text. Default empty.
    public string Csu { get; set; } = string.Empty;

    // ── Cached display fields ───────────────────────────────────────────────────
    /// <summary>
    /// Masked PAN for display (e.g. "411111******1111"). Cached so the list
    /// can show masked values without decrypting every row.
    /// </summary>
    public string PanMasked { get; set; } = string.Empty;

    /// <summary>
    /// Set at construction; saving does not update UpdatedAt by itself.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
