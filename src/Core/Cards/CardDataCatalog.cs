using GalmeVik.Data.Repositories;

namespace GalmeVik.Core.Cards;

/// <summary>
/// The card-data items a command message field can be set from, and a reader for each. The key items — ZMK, ZPK,
/// AC master, SMI, SMC, PVK, CVK — are listed too and can be told apart with <see cref="IsKey"/>.
/// </summary>
public static class CardDataCatalog
{
    /// <summary>
    /// Order here is the picker order that Items exposes, and Label and Read take the first entry
    /// whose item matches, so an item listed twice only ever shows and reads its first entry.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new(CardDataItem.Automatic, "Automatic (by field)", _ => null),
        new(CardDataItem.Pan, "PAN", card => card.Pan),
        new(CardDataItem.PanMasked, "PAN (masked)", card => card.PanMasked),
        new(CardDataItem.PanSequenceNumber, "PAN sequence number", card => card.PanSeqNo),
        new(CardDataItem.Expiry, "Expiry date", card => card.Expiry),
        new(CardDataItem.ServiceCode, "Service code", card => card.ServiceCode),
        new(CardDataItem.Cvv, "CVV", card => card.Cvv),
        new(CardDataItem.Cvv2, "CVV2", card => card.Cvv2),
        new(CardDataItem.ICvv, "iCVV", card => card.ICvv),
        new(CardDataItem.Pvv, "PVV", card => card.Pvv),
        new(CardDataItem.Pvki, "PVKI", card => card.Pvki),
        new(CardDataItem.Track2, "Track 2", card => card.Track2),
        new(CardDataItem.Pin, "PIN", card => card.Pin),
        new(CardDataItem.PinBlock, "PIN block", card => card.PinBlock),
        new(CardDataItem.Csu, "CSU", card => card.Csu),
        new(CardDataItem.ZmkKey, "ZMK key", card => card.ZmkKey),
        new(CardDataItem.ZpkKey, "ZPK key", card => card.ZpkKey),
        new(CardDataItem.AcKey, "AC master key", card => card.AcKey),
        new(CardDataItem.SmiKey, "SMI key", card => card.SmiKey),
        new(CardDataItem.SmcKey, "SMC key", card => card.SmcKey),
        new(CardDataItem.PvkKey, "PVK key", card => card.PvkKey),
        new(CardDataItem.CvkKey, "CVK key", card => card.CvkKey),
    ];

    /// The items the picker offers, in its order: Automatic first, then the card data.
    public static IReadOnlyList<CardDataItem> Items { get; } = [.. Entries.Select(entry => entry.Item)];

    /// Display name for a safe-config entry.
    public static string Label(CardDataItem item) => Entries.FirstOrDefault(entry => entry.Item == item)?.Label ?? item.ToString();

    /// The card's value for this item — the card's own field for a catalogued item — or null when the card has nothing.
    public static string? Read(CardDataItem item, CardProfileDto card)
    {
        // Automatic has no card value of its own; callers that want field-based mapping resolve it
        // before reaching here, as CardFieldMap does.
        if (card is null || item == CardDataItem.Automatic)
        {
            return null;
        }

        // An item with no entry reads as null rather than throwing, so a stored config naming an
        // uncatalogued item falls back to the field default.
        var recorded = Entries.FirstOrDefault(entry => entry.Item == item)?.Read(card);
        // Blank or whitespace card values count as nothing, so an empty column never overrides a
        // field default.
        if (!string.IsNullOrWhiteSpace(recorded))
        {
            return recorded;
        }

        return null;
    }

    /// True for the card keys.
    public static bool IsKey(CardDataItem item) => item is CardDataItem.ZmkKey or CardDataItem.ZpkKey or CardDataItem.AcKey or CardDataItem.SmiKey or CardDataItem.SmcKey or CardDataItem.PvkKey or CardDataItem.CvkKey;

    /// <summary>
    /// Read is a selector over the card record; keeping it beside the label keeps picker text and
    /// value source in one row.
    /// </summary>
    private sealed record Entry(CardDataItem Item, string Label, Func<CardProfileDto, string?> Read);
}
