using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models;

/// <summary>
/// Saved by member name in JSON, so keep these names, including their odd casing, stable.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DataType
{
    N,          // Numeric
    AN,         // Alpha-Numeric
    ANS,        // Alpha-Numeric Special chars
    MMDDhhmmss, // Date/Time
    hhmmss,     // Date/Time
    MMDD,       // Date/Time
    YYMM,       // Date/Time
    YYMMDD,     // Date
    MMDDYYYY,   // Date
    B,          // Binary
    LLVAR,      // Variable Length
    LLLVAR,     // Variable Length
    LLLLVAR     // Variable Length
}
