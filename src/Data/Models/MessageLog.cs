using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalmeVik.Data.Models;

[Table("MessageLogs")]
public class MessageLog
{
    [Key]
    public int Id { get; set; }

    /// <summary>The Spec this message belongs to. SpecProfileName below is a
    /// denormalised display cache.</summary>
    public int? SpecId { get; set; }

    public string Direction { get; set; } = string.Empty; // "IN" or "OUT"

    public string Mode { get; set; } = string.Empty; // "C" (client) or "S" (server)

    public int Length { get; set; }

    public string Mti { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text so old rows still show a name when SpecId is null.
    /// </summary>
    public string SpecProfileName { get; set; } = string.Empty;

    public string RawHex { get; set; } = string.Empty;

    public string Ascii { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
