using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeVik.Core.Iso8583.Models;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Core ISO 8583 message builder and parser.
///
/// <para>Resolves fields by the ISO field number via FieldDefinition.FieldNumber and splits
/// sub-fields by their declared widths.</para>
/// </summary>
public class IsoMessageEngine
{
    private readonly ILogger<IsoMessageEngine> _logger;

    public IsoMessageEngine(ILogger<IsoMessageEngine> logger)
    {
        _logger = logger;
    }

    // ── Build ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Assembles a complete ISO 8583 message from the given message fields and spec.
    /// </summary>
    /// <param name="message">Message containing MTI, header values, and field values.</param>
    /// <param name="spec">Describes the layout: headers, MTI encoding, bitmap format, and field definitions.</param>
    public byte[] Build(IsoMessage message, SpecProfile spec)
    {
        using var output = new MemoryStream();

        // 1–2. Headers (TPDU/NII/header block)
        // Fields here are raw: no Prefix/FieldLength wrapping. Length is fixed per header.
        var headerBytes = new List<byte>();
        // Headers are written in spec order with no length prefix, so each value must encode to
        // exactly the declared length or the build fails.
        foreach (var header in spec.Headers)
        {
            if (!message.Headers.TryGetValue(header.Name, out var hVal))
                throw new Exception($"Missing header {header.Name}");

            byte[] encoded = EncodingHelper.Encode(hVal, header.Encoding);
            // Enforce the header's declared length
            if (encoded.Length != header.Length)
                throw new Exception($"Header {header.Name} length mismatch");

            headerBytes.AddRange(encoded);
        }

        if (headerBytes.Count > 0)
            output.Write(headerBytes.ToArray(), 0, headerBytes.Count);

        // 3. MTI
        byte[] mtiBytes = EncodeMti(message.Mti, spec);
        output.Write(mtiBytes);

        // 4. Bitmap
        var presentFields = new List<int>();
        // Fields 0 (the MTI row) and 1 are never taken from the caller: the MTI is written above,
        // and field 1 marks the secondary bitmap, which BitmapHelper.BuildBitmap derives from the
        // field set. Ordering by key keeps the field bodies in the same order as the bitmap bits.
        foreach (var kvp in message.Fields.Where(kvp => kvp.Key > 1).OrderBy(kvp => kvp.Key))
        {
            // Check if field is actually defined in this spec
            if (spec.GetField(kvp.Key) == null)
            {
                // An undeclared field is dropped from both the bitmap and the body, so the two
                // stay consistent.
                _logger.LogWarning("Field {FieldNum} present in message but not in spec '{Spec}'. Skipping.", kvp.Key, spec.Name);
                continue;
            }
            presentFields.Add(kvp.Key);
        }

        byte[] bitmapBinaryBytes = BitmapHelper.BuildBitmap(presentFields);
        byte[] wireBitmap = EncodeBitmap(bitmapBinaryBytes, spec.BitmapFormat);
        output.Write(wireBitmap);
        
        // 5. Fields
        foreach (int fieldNum in presentFields)
        {
            // The null-forgiving operator holds because presentFields only contains fields that
            // GetField resolved above.
            var fieldDef = spec.GetField(fieldNum)!;
            string fieldValue = message.Fields[fieldNum];

            byte[] encoded = FieldCodec.EncodeField(fieldDef, fieldValue);
            output.Write(encoded);
        }

        byte[] result = output.ToArray();
        // The built bytes are also stored on the message, which is mutated as a side effect.
        message.RawBytes = result;
        return result;
    }

    // ── Parse ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Parses a raw ISO 8583 byte array into an <see cref="IsoMessage"/>.
    /// </summary>
    /// <param name="data">The raw message bytes to parse.</param>
    /// <param name="spec">Describes the layout: headers, MTI encoding, bitmap format, and field definitions.</param>
    public IsoMessage Parse(byte[] data, SpecProfile spec)
    {
        var message = new IsoMessage { RawBytes = data, SpecProfileName = spec.Name };
        int offset = 0;

        // 1–2. Headers
        foreach (var header in spec.Headers)
        {
            // Skip and Take return fewer bytes instead of throwing when the data is short, which
            // is why the length is checked right after.
            byte[] hBytes = data.Skip(offset).Take(header.Length).ToArray();
            if (hBytes.Length != header.Length)
                throw new InvalidDataException(
                    $"Header '{header.Name}' needs {header.Length} byte(s) at offset {offset} " +
                    $"but the message is only {data.Length} byte(s). Wrong spec profile, or a truncated frame.");

            string hVal = EncodingHelper.Decode(hBytes, header.Encoding);
            message.Headers[header.Name] = hVal;
            offset += header.Length;
        }

        // 3. MTI
        var (mti, mtiLen) = DecodeMti(data, offset, spec);
        message.Mti = mti;
        offset += mtiLen;

        // 4. Bitmap
        int wireBitmapLen = GetBitmapWireLength(spec.BitmapFormat, false);
        byte[] bitmap = ExtractBitmapBytes(data, offset, wireBitmapLen, spec.BitmapFormat);
        offset += wireBitmapLen;

        byte[] combinedBitmap = bitmap;

        // Check for secondary bitmap (Field 1)
        if (BitmapHelper.IsFieldPresent(bitmap, 1))
        {
            int wireSecondaryLen = GetBitmapWireLength(spec.BitmapFormat, false);
            byte[] secondaryBitmap = ExtractBitmapBytes(data, offset, wireSecondaryLen, spec.BitmapFormat);
            offset += wireSecondaryLen;
            
            // Combine to 16 bytes
            combinedBitmap = new byte[16];
            // Both copies assume each decoded bitmap is 8 bytes, which every format gives at its
            // fixed wire width.
            Buffer.BlockCopy(bitmap, 0, combinedBitmap, 0, 8);
            Buffer.BlockCopy(secondaryBitmap, 0, combinedBitmap, 8, 8);
        }

        var fieldsInBitmap = BitmapHelper.ParseBitmap(combinedBitmap);
        // Bit 1 only signals the secondary bitmap and has no field body to decode.
        fieldsInBitmap.Remove(1);

        // 5. Fields
        foreach (int fieldNum in fieldsInBitmap.OrderBy(f => f))
        {
            var fieldDef = spec.GetField(fieldNum);
            if (fieldDef == null)
            {
                _logger.LogWarning("Field {FieldNum} set in bitmap but not defined in spec '{Spec}'.", fieldNum, spec.Name);
                // Decoding stops here instead of skipping the field, because an undefined field's
                // length is unknown and every later offset would be wrong. The fields decoded so
                // far are still returned.
                break;
            }

            try
            {
                var (fieldValue, consumed) = FieldCodec.DecodeField(fieldDef, data, offset);
                message.SetField(fieldNum, fieldValue);
                offset += consumed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error decoding field {FieldNum} at offset {Offset}.", fieldNum, offset);
                // The offset in the message is where the failing field started, because offset is
                // only advanced after a successful decode.
                throw new InvalidDataException($"Failed to decode field {fieldNum} ({fieldDef.Name}) at offset {offset}.", ex);
            }
        }

        return message;
    }

    // ── Sub-field parsing ─────────────────────────────────────────────────────

    /// <summary>
    /// Splits a field value into its sub-field components using the widths defined on the field.
    /// </summary>
    /// <param name="fieldValue">The complete field value string.</param>
    /// <param name="fieldDef">Field definition carrying the ordered sub-field widths.</param>
    public Dictionary<string, string> ParseSubFields(string fieldValue, FieldDefinition fieldDef)
    {
        var result = new Dictionary<string, string>();
        if (fieldDef.SubFields == null || !fieldDef.SubFields.Any())
            return result;

        int pos = 0;
        foreach (var sf in fieldDef.SubFields)
        {
            // Sub-fields are cut back to back by declared width. When one runs past the value, it
            // and all later ones are left out. For example, widths 2 and 4 over "ABCD" give
            // {first: "AB"} only.
            if (pos + sf.Length > fieldValue.Length)
            {
                _logger.LogWarning("Subfield {SubField} exceeds available data in DE{Field}.", sf.Name, fieldDef.FieldNumber);
                break;
            }
            string segment = fieldValue.Substring(pos, sf.Length);
            pos += sf.Length;
            result[sf.Name] = segment;
        }
        return result;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Encodes the 4-byte MTI using the message type encoding declared on the spec.
    /// </summary>
    private byte[] EncodeMti(string mti, SpecProfile spec)
    {
        if (mti.Length != 4)
            throw new ArgumentException($"MTI must be exactly 4 characters, got '{mti}'.");

        // Encodings other than EBCDIC fall back to ASCII in both encoding and decoding, so the two
        // directions stay symmetric.
        return spec.MtiEncoding switch
        {
            FieldEncoding.ASCII  => EncodingHelper.EncodeAscii(mti),
            FieldEncoding.EBCDIC => EncodingHelper.EncodeEbcdic(mti),
            _                    => EncodingHelper.EncodeAscii(mti)
        };
    }

    /// <summary>
    /// Decodes the 4-byte MTI from the message bytes at the given offset, using the spec encoding.
    /// </summary>
    private (string Mti, int Consumed) DecodeMti(byte[] data, int offset, SpecProfile spec)
    {
        string mti = spec.MtiEncoding switch
        {
            FieldEncoding.ASCII  => EncodingHelper.DecodeAscii(data, offset, 4),
            FieldEncoding.EBCDIC => EncodingHelper.DecodeEbcdic(data, offset, 4),
            _                    => EncodingHelper.DecodeAscii(data, offset, 4)
        };
        return (mti, 4);
    }

    private static byte[] EncodeBitmap(byte[] bitmapBytes, BitmapFormat format)
    {
        return format switch
        {
            BitmapFormat.Binary => bitmapBytes,
            BitmapFormat.Hex    => EncodingHelper.EncodeAscii(BitmapHelper.ToHexString(bitmapBytes)),
            BitmapFormat.ASCII  => EncodingHelper.EncodeAscii(string.Concat(bitmapBytes.Select(b => Convert.ToString(b, 2).PadLeft(8, '0')))),
            _                   => bitmapBytes
        };
    }

    private static byte[] ExtractBitmapBytes(byte[] data, int offset, int wireLen, BitmapFormat format)
    {
        return format switch
        {
            BitmapFormat.Binary => data[offset..(offset + wireLen)],
            BitmapFormat.Hex    => BitmapHelper.FromHexString(EncodingHelper.DecodeAscii(data, offset, wireLen)),
            BitmapFormat.ASCII  => ParseBinaryStringBitmap(EncodingHelper.DecodeAscii(data, offset, wireLen)),
            _                   => data[offset..(offset + wireLen)]
        };
    }

    private static byte[] ParseBinaryStringBitmap(string binaryStr)
    {
        // Integer division drops any trailing characters that do not make a whole byte.
        byte[] result = new byte[binaryStr.Length / 8];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Convert.ToByte(binaryStr.Substring(i * 8, 8), 2);
        }
        return result;
    }

    private static int GetBitmapWireLength(BitmapFormat format, bool secondary)
    {
        return format switch
        {
            BitmapFormat.Binary => 8,
            BitmapFormat.Hex    => 16,
            BitmapFormat.ASCII  => 64,
            _                   => 8
        };
    }
}
