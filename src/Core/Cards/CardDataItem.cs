using System.Text.Json.Serialization;

namespace GalmeVik.Core.Cards;

/// <summary>
/// The string converter writes member names to JSON, so renaming a member breaks saved settings
/// that used the old name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
/// <summary>
/// Enum for card data items.
/// Used to identify card data in message generator.
/// </summary>
public enum CardDataItem
{
    Automatic,
    Pan,
    PanMasked,
    PanSequenceNumber,
    Expiry,
    ServiceCode,
    Cvv,
    Cvv2,
    ICvv,
    Pvv,
    Pvki,
    Track2,
    Pin,
    PinBlock,
    Csu,
    ZmkKey,
    ZpkKey,
    AcKey,
    SmiKey,
    SmcKey,
    PvkKey,
    CvkKey
}
