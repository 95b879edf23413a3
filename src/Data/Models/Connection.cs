/*
 * Maps one row of the Connections table; several stored column names differ from the property
 * names, so each Column attribute fixes the stored name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalmeVik.Data.Models;

[Table("Connections")]
public class Connection
{
    [Key]
    public int Id { get; set; }

    [Required]
    [Column("Frame")]
    public int Frame { get; set; }

    [Required]
    [Column("Mode")]
    [MaxLength(1)]
    public string Mode { get; set; } = string.Empty;

    [Required]
    [Column("Use_SSl")]
    public bool UseSsl { get; set; }

    [Column("SSL_PATH")]
    public string? SslPath { get; set; }

    [Column("HOST")]
    public string? Host { get; set; }

    [Required]
    [Column("PORT")]
    public int Port { get; set; }

    [Required]
    [Column("Timeout")]
    public int Timeout { get; set; }

    [Required]
    [Column("Reconnect_Delay")]
    public int ReconnectDelay { get; set; }

    /// <summary>
    /// AutoConnect is stored in column Autho_connect, so raw SQL must use the column name.
    /// </summary>
    [Required]
    [Column("Autho_connect")]
    public bool AutoConnect { get; set; }
}
