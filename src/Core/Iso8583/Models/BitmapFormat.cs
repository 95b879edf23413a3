/*
 * Names three bitmap formats; JSON stores each by its name, not its number.
 */
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BitmapFormat
    {
        Binary,
        Hex,
        ASCII
    }
}
