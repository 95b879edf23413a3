/*
 * Turns a stored MessageLog into a display row with a formatted timestamp and a multi-line detail
 * text. From copies the fields and calls BuildDetail, which uses FormatHex to lay out the raw hex.
 */
using GalmeVik.Data.Models;

namespace GalmeVik.Views;

/// <summary>交易记录视图行（界面用）。</summary>
public sealed class MessageLogRow
{
    public int Id { get; init; }
    public string Time { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public string Mti { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int Length { get; init; }
    public string Detail { get; init; } = string.Empty;

    public static MessageLogRow From(MessageLog m)
    {
        return new MessageLogRow
        {
            Id = m.Id,
            Time = m.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            Direction = m.Direction,
            Mode = m.Mode,
            Mti = m.Mti,
            Title = m.Title,
            Length = m.Length,
            Detail = BuildDetail(m)
        };
    }

    private static string BuildDetail(MessageLog m)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"[{m.Direction}]  {m.Mode}  ·  MTI {m.Mti}  ·  {m.Length} bytes  ·  {m.CreatedAt:yyyy-MM-dd HH:mm:ss}\n\n");
        sb.Append("HEX\n").Append(FormatHex(m.RawHex)).Append("\n\n");
        sb.Append("ASCII\n  ").Append(m.Ascii).Append('\n');
        // The extra details section, with its blank separator line, is added only when Details has
        // visible text.
        if (!string.IsNullOrWhiteSpace(m.Details))
            sb.Append('\n').Append(m.Details);
        return sb.ToString();
    }

    private static string FormatHex(string hex)
    {
        var sb = new System.Text.StringBuilder();
        // Each byte is a pair of hex characters, so an odd trailing character is dropped. A
        // 62-character string gives 31 bytes.
        var bytes = hex.Length / 2;
        for (var i = 0; i < bytes; i++)
        {
            // Lines hold 30 bytes each and start with a two-space indent. With 31 bytes, byte 30
            // starts a second line.
            if (i % 30 == 0)
            {
                if (i > 0) sb.Append('\n');
                sb.Append("  ");
            }
            else sb.Append(' ');
            sb.Append(hex.Substring(i * 2, 2));
        }
        return sb.ToString();
    }
}
