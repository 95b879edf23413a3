using GalmeVik.Data.Repositories;

namespace GalmeVik.Core.Cards;

/// <summary>
/// Resolves the value a field takes on the card. For an ISO field with a mapping it reads the matching card value off
/// the card record: card number, expiry date, PAN sequence number, Track 2 or PIN block. Fields with no mapping resolve
/// to null, so the field default stands.
/// </summary>
public static class CardFieldMap
{
    /// <summary>
    /// Resolves a field from the chosen card-data item, or by the field's own mapping when the item is Automatic.
    /// </summary>
    public static string? Resolve(CardDataItem item, int fieldNumber, CardProfileDto? card, int declaredLength)
    {
        // Automatic defers to the field-number mapping, so the same field can be filled
        // differently depending on the chosen item.
        if (item == CardDataItem.Automatic)
        {
            return Resolve(fieldNumber, card, declaredLength);
        }

        // CardDataCatalog.Read returns null for a null card before touching it, so the
        // null-forgiving operator here does not lead to a dereference.
        var value = CardDataCatalog.Read(item, card!);
        // Only the sequence number is padded; other items pass through at their stored length,
        // whatever the declared length.
        return item == CardDataItem.PanSequenceNumber ? PadSequence(value, declaredLength) : value;
    }

    /// The card value of a field: the card reads for fields 2, 14, 23, 35 and 52, or null when the card has nothing
    /// for that field, so the field default stands.
    public static string? Resolve(int fieldNumber, CardProfileDto? card, int declaredLength)
    {
        if (card is null)
        {
            return null;
        }

        var value = fieldNumber switch
        {
            2 => card.Pan,                                    // card number
            14 => card.Expiry,                                // expiry date
            23 => PadSequence(card.PanSeqNo, declaredLength), // PAN sequence number
            35 => card.Track2,                                // Track 2
            52 => card.PinBlock,                              // PIN block
            _ => null,
        };

        // Field 23 is already null when blank, but the other fields may hold whitespace, which is
        // turned into null here too.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string? PadSequence(string? sequence, int length)
    {
        var trimmed = sequence?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Left-pads with zeros to the declared length, e.g. "1" with length 3 gives "001"; a value
        // already longer is left as is, and a zero or negative length skips padding.
        return length > 0 ? trimmed.PadLeft(length, '0') : trimmed;
    }
}
