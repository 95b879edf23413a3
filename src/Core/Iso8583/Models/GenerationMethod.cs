/*
 * Names five field generation methods, stored in JSON by name, so renaming a member breaks
 * existing JSON.
 */
using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GenerationMethod
    {
        Auto,
        Static,
        CardData,
        Echo,
        Copy
    }
}
