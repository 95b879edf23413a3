using System.Text.Json;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// One field of a message template, as it sits in the JSON the template editor
/// saves. <paramref name="Element"/> is the raw object kept for the round trip.
/// </summary>
public sealed record StoredField(
    int FieldNumber,
    string Name,
    string Value,
    bool Enabled,
    bool Echo,
    bool HasSubFields,
    JsonElement Element,
    int CopyFrom = 0,
    GenerationMethod Method = GenerationMethod.Static,
    CardDataItem CardItem = CardDataItem.Automatic,
    DataType DataType = DataType.N,
    int MaxLength = 0);
