using System.Collections.Generic;

namespace GalmeVik.Core.Iso8583.Models
{
    // Parsed message instance
    public class IsoMessage
    {
        public SpecProfile? Specification { get; set; }
        public byte[]? MasterBitmap { get; set; }
        public string? MessageType { get; set; }
        public Dictionary<int, ParsedField> Fields { get; set; } = new();
        public Dictionary<int, byte[]> RawFields { get; set; } = new();
        public Dictionary<string, ParsedField> Headers { get; set; } = new();

        /// <summary>
        /// Returns the parsed value for the field number, or an empty string when the message has
        /// no entry for it, so callers cannot tell an absent field from an empty one.
        /// </summary>
        public string GetField(int fieldNumber)
        {
            return Fields.TryGetValue(fieldNumber, out var field) ? field.Value : "";
        }
    }
}
