/*
 * Names three field encodings, which JSON reads and writes as their member names.
 */
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum FieldEncoding
    {
        ASCII,
        EBCDIC,
        BINARY
    }
}
