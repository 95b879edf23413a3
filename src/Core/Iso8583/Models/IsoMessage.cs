/*
 * Holds one message: optional raw bytes, header values by name, the MTI string, field values as
 * strings keyed by field number, a creation time and an optional profile name.
 */
using System;
using System.Collections.Generic;

namespace GalmeVik.Core.Iso8583.Models;

public class IsoMessage
{
    public byte[]? RawBytes { get; set; }

    public Dictionary<string, string> Headers { get; set; } = new();

    public string Mti { get; set; } = string.Empty;

    public Dictionary<int, string> Fields { get; set; } = new();

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string? SpecProfileName { get; set; }

    public bool HasField(int fieldNumber) => Fields.ContainsKey(fieldNumber);
    /// <summary>
    /// Returns null when the field number is absent, so a null result means the field is missing.
    /// </summary>
    public string? GetField(int fieldNumber) => Fields.TryGetValue(fieldNumber, out var v) ? v : null;
    public void SetField(int fieldNumber, string value) => Fields[fieldNumber] = value;
    public void RemoveField(int fieldNumber) => Fields.Remove(fieldNumber);
}
