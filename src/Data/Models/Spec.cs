/*
 * One row of Specs; suites, cases and message logs point to it through SpecId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalmeVik.Data.Models;

[Table("Specs")]
public class Spec
{
    [Key]
    [Column("ID")]
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Details { get; set; } = string.Empty;
}
