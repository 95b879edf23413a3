/*
 * Seven validation operators; unlike the Iso8583 model enums, this enum carries no JSON converter
 * attribute.
 */
namespace GalmeVik.Data.Models;

public enum ValidationOperator { Equals, NotEquals, Contains, StartsWith, Regex, Present, Absent }
