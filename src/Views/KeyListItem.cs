using GalmeVik.Core.Crypto;
using GalmeVik.Data.Models;

namespace GalmeVik.Views;

public sealed class KeyListItem
{
    public int Id { get; init; }
    public string KeyType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Kcv { get; private init; } = string.Empty;

    /// <summary>
    /// A 20-character value shows its first and last four characters around 8 stars (star count
    /// capped at 8), a 10-character value around 2 stars, and any value of 8 or fewer characters is
    /// fully starred.
    /// </summary>
    public string Masked => Value.Length > 8 ? Value[..4] + new string('*', Math.Min(8, Value.Length - 8)) + Value[^4..] : new string('*', Value.Length);

    /// <summary>
    /// When the check value cannot be computed from the value, Kcv becomes "-".
    /// </summary>
    public static KeyListItem From(CryptoKey k, string value) => new()
    {
        Id = k.Id,
        KeyType = k.KeyType,
        Description = k.Description,
        Value = value,
        Kcv = EmvCryptoHelper.TryComputeKcv(value, out var kcv, out _) ? kcv : "-"
    };
}
