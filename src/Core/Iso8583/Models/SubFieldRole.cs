using System.Text.Json.Serialization;

namespace GalmeVik.Core.Iso8583.Models
{
    /// <summary>
    /// Saved by member name in JSON, so renaming or removing a member breaks saved subfield
    /// definitions that use it.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SubFieldRole
    {
        Element,        // plain data TLV / TDS / TrackData etc
        BufferHeader,   // length before a TLV buffer whose bytes will be parsed as TLVs
        ElementHeader,  // length before the next data element, which may itself be a TLV
        Count,          // number-of-elements counter
        TotalLength,    // total length of TLV data following this length prefix
        ElementId,      // tag byte  in TLV-style field
        ElementLength   // element-data-length in TLV-style field
    }
}
