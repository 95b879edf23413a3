using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Engine.Generation;

/// <summary>
/// Produces a random value that fits a field's data type and length, for fields whose generate
/// method is Auto and for which no card value applies.
/// </summary>
public static class AutoFieldGenerator
{
    private const string Digits = "0123456789";
    private const string Hex = "0123456789ABCDEF";
    private const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// Date and time types take the current time in their own layout; binary fields get
    /// maxLength random bytes as hex; the others get maxLength random characters of their kind.
    /// </summary>
    public static string Generate(DataType dataType, int maxLength)
    {
        var now = DateTime.Now;
        return dataType switch
        {
            DataType.MMDDhhmmss => now.ToString("MMddHHmmss"),
            DataType.hhmmss => now.ToString("HHmmss"),
            DataType.MMDD => now.ToString("MMdd"),
            DataType.YYMM => now.ToString("yyMM"),
            DataType.YYMMDD => now.ToString("yyMMdd"),
            DataType.MMDDYYYY => now.ToString("MMddyyyy"),
            DataType.B => RandomOf(Hex, maxLength * 2),
            DataType.AN or DataType.ANS => RandomOf(Alphanumeric, maxLength),
            _ => RandomOf(Digits, maxLength),
        };
    }

    private static string RandomOf(string alphabet, int length)
        => new(Enumerable.Range(0, Math.Max(0, length))
            .Select(_ => alphabet[Random.Shared.Next(alphabet.Length)])
            .ToArray());
}
