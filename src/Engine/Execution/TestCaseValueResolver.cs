/*
 * Turns a test case's stored field JSON into the ISO 8583 data element values and header values
 * for one message. ResolveTestCaseValues reads headers first and then plain fields. It defers
 * fields with subfields until every plain field is resolved, because subfield generators read
 * DE-2, DE-3 and DE-4 from the resolved map. Each value is static text with {{...}} placeholders,
 * card data, or generated, and the card from LoadLinkedCardAsync feeds placeholders, card items,
 * the ARQC key and the per-card ATC counter. Last, ApplyChipTrack2 rewrites DE-35 when DE-55 is
 * present, and blank results are dropped rather than sent.
 */
#nullable enable

using System.Security.Cryptography;
using System.Text.Json;
using GalmeVik.Core.Cards;
using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Engine.Execution;

public sealed class TestCaseValueResolver
{
    /// <summary>
    /// Receives the warnings for missing card data, copy sources and cryptogram failures;
    /// resolution carries on after each of them.
    /// </summary>
    private readonly ILogger _logger;

    public TestCaseValueResolver(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<CardProfileDto?> LoadLinkedCardAsync(int? cardId)
    {
        // A null id means no card is linked; the pattern also unwraps the nullable into id.
        if (cardId is not int id)
            return null;
        // Any failure, whether in the database or in decryption, is logged and treated as no
        // linked card, so resolution still runs with card-dependent values left empty or
        // generated.
        try
        {
            // A short-lived context is created and disposed per call, and the repository decrypts
            // the stored profile with the current key store.
            using var db = new GalmeVik.Data.Context.AppDbContext();
            var crypto = GalmeVik.Data.Services.KeyStore.Current;
            var repo = new CardProfileRepository(db, crypto);
            var entity = await repo.GetByIdAsync(id);
            // An unknown id yields null, the same result as having no card.
            return entity is null ? null : repo.Decrypt(entity);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load linked card data.");
            return null;
        }
    }

    /// <summary>
    /// Returns new dictionaries on every call. Blank or whitespace JSON gives two empty maps, while
    /// malformed JSON makes JsonDocument.Parse throw to the caller. requestFields, when given,
    /// feeds Copy subfields; null means there is no request to copy from.
    /// </summary>
    public (Dictionary<int, string> fields, Dictionary<string, string> headers)
        ResolveTestCaseValues(string? fieldValuesJson, CardProfileDto? card, int testCaseId,
            IReadOnlyDictionary<int, string>? requestFields = null)
    {
        var resolvedFields = new Dictionary<int, string>();
        var resolvedHeaders = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(fieldValuesJson))
            return (resolvedFields, resolvedHeaders);

        using var doc = JsonDocument.Parse(fieldValuesJson);
        var root = doc.RootElement;

        // Headers are optional and are only read from an object root. Each value goes through
        // placeholder substitution, blank names or values are skipped, and a repeated name keeps
        // its last value.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("headers", out var hdrArray) &&
            hdrArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in hdrArray.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                var val = Substitute(item.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "", card);
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(val))
                    resolvedHeaders[name] = val;
            }
        }

        JsonElement fieldsArray;
        // Two shapes are accepted: an object with a fields array, or a bare array of fields. Any
        // other root returns the headers alone.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("fields", out var fieldsEl))
            fieldsArray = fieldsEl;
        else if (root.ValueKind == JsonValueKind.Array)
            fieldsArray = root;
        else
            return (resolvedFields, resolvedHeaders);

        if (fieldsArray.ValueKind != JsonValueKind.Array)
            return (resolvedFields, resolvedHeaders);

        var pendingComposites = new List<(int fieldNum, JsonElement element)>();

        foreach (var item in fieldsArray.EnumerateArray())
        {
            // Entries without an integer fieldNumber, with a number of zero or less, or for field
            // 1 are skipped.
            if (!item.TryGetProperty("fieldNumber", out var fn) ||
                !fn.TryGetInt32(out var fieldNum) ||
                fieldNum <= 0 ||
                fieldNum == 1)
                continue;

            // Only an explicit false excludes a field; a missing or non-boolean allowDE keeps it.
            if (item.TryGetProperty("allowDE", out var allowEl) &&
                allowEl.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                !allowEl.GetBoolean())
                continue;

            var value = item.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";

            var generateMethod = GenerationMethod.Static;
            // Both property casings are accepted. A missing or unparseable method falls back to
            // Static, so the value is sent as written after substitution.
            if ((item.TryGetProperty("generateMethod", out var genEl) ||
                 item.TryGetProperty("GenerateMethod", out genEl)) &&
                genEl.ValueKind == JsonValueKind.String &&
                Enum.TryParse<GenerationMethod>(genEl.GetString(), out var parsedMethod))
            {
                generateMethod = parsedMethod;
            }

            var cardDataItem = CardDataItem.Automatic;
            if (item.TryGetProperty("cardDataItem", out var cardItemEl) &&
                cardItemEl.ValueKind == JsonValueKind.String &&
                Enum.TryParse<CardDataItem>(cardItemEl.GetString(), out var cardItem))
            {
                cardDataItem = cardItem;
            }

            // Fields with a non-empty subFields array go to the second pass, where they can read
            // the plain fields resolved here; their own value is not used at this point.
            if (item.TryGetProperty("subFields", out var sfArray) &&
                sfArray.ValueKind == JsonValueKind.Array &&
                sfArray.GetArrayLength() > 0)
            {
                pendingComposites.Add((fieldNum, item));
                continue;
            }

            // Without maxLength the declared length is the value's own length, e.g. a stored value
            // "000000" gives 6.
            int maxLength = item.TryGetProperty("maxLength", out var ml) &&
                            ml.TryGetInt32(out var mlVal)
                ? mlVal
                : value.Length;

            string? result;
            // CardData never falls back to generation. With no card, or no card value, the field
            // ends up empty and is dropped below, and the warning says which of the two cases
            // applied.
            if (generateMethod == GenerationMethod.CardData)
            {
                result = GetCardDataValue(cardDataItem, fieldNum, card, maxLength) ?? string.Empty;

                if (string.IsNullOrWhiteSpace(result))
                    _logger.LogWarning(
                        card is null
                            ? "DE-{Field} is set to CardData ({Item}) but no card profile is linked to the test case."
                            : "DE-{Field} is set to CardData ({Item}) but the linked card has no value for it.",
                        fieldNum, cardDataItem);
            }
            else if (generateMethod == GenerationMethod.Auto)
            {
                // Auto prefers a card value from CardFieldMap and only generates when that returns
                // null; dataType defaults to N when it is absent or unparseable.
                var typeValue = item.TryGetProperty("dataType", out var tv)
                                && tv.ValueKind == JsonValueKind.String
                                && Enum.TryParse<GalmeVik.Core.Iso8583.Models.DataType>(
                                    tv.GetString(), out var parsedType)
                    ? parsedType
                    : GalmeVik.Core.Iso8583.Models.DataType.N;

                result = GetCardDataValue(cardDataItem, fieldNum, card, maxLength)
                         ?? GalmeVik.Engine.Generation.AutoFieldGenerator.Generate(typeValue, maxLength);
            }
            else
            {
                result = Substitute(value, card);
            }

            // A blank result leaves the field out entirely, and a repeated fieldNumber overwrites
            // the earlier entry.
            if (!string.IsNullOrWhiteSpace(result))
                resolvedFields[fieldNum] = result;
        }

        // Composite fields run after all plain fields, so e.g. a 9C subfield can read DE-3. A
        // rebuilt value replaces a plain value with the same number; a blank one leaves that plain
        // value in place.
        foreach (var (fieldNum, el) in pendingComposites)
        {
            string? rebuilt = RebuildFromSubfields(el, resolvedFields, testCaseId, card, requestFields);

            if (!string.IsNullOrWhiteSpace(rebuilt))
                resolvedFields[fieldNum] = rebuilt;
        }

        // DE-35 gets the iCVV only when DE-55 is sent. Done once, for every message,
        // after all fields are resolved, so it does not depend on the order of the fields.
        ApplyChipTrack2(resolvedFields, card);

        return (resolvedFields, resolvedHeaders);
    }

    /// <summary>
    /// DE-35 normally carries the live CVV, and an offline or limit-checking issuer accepts it.
    /// An ONLINE-authorising issuer validates the iCVV instead, so a message sent with DE-55
    /// must carry it in DE-35 or every transaction is declined.
    ///
    /// Whether the iCVV belongs in DE-35 is NOT a property of the card: which kind of
    /// transaction a terminal sends is decided per transaction, so adding DE-55 to a message
    /// has to be accompanied by a DE-35 carrying the iCVV. That is why this is keyed on
    /// DE-55 being present rather than on the card.
    ///
    /// If DE-35 cannot be rebuilt from the card and the CVV does not appear in it exactly
    /// once, the field is left alone: guessing which digits to replace corrupts the track 2.
    /// </summary>
    private void ApplyChipTrack2(Dictionary<int, string> fields, CardProfileDto? card)
    {
        // Each guard returns without touching DE-35: with no card, no DE-35 or no DE-55 there is
        // nothing to substitute.
        if (card is null)
            return;

        if (!fields.TryGetValue(35, out var track2) || string.IsNullOrWhiteSpace(track2))
            return;

        if (!fields.TryGetValue(55, out var icc) || string.IsNullOrWhiteSpace(icc))
            return;

        if (string.IsNullOrWhiteSpace(card.ICvv))
        {
            _logger.LogWarning(
                "DE-55 is present, so DE-35 should carry the iCVV, but card \"{Card}\" has none. " +
                "Track 2 sent with the CVV.",
                card.Name);
            return;
        }

        if (string.IsNullOrWhiteSpace(card.Cvv))
        {
            _logger.LogWarning(
                "DE-55 is present, but card \"{Card}\" has no CVV, so there is nothing to replace in track 2. " +
                "Sent unchanged.",
                card.Name);
            return;
        }

        // Rebuild from the card's own pieces and swap exactly the CVV slot - the same
        // positions Track2Layout composes from, so "3" never collides with a digit in the
        // PAN, expiry or service code even when CVV, PVKI and PVV all read "333". Only when
        // DE-35 cannot be attributed to the card do we fall back to a literal replacement,
        // which still requires an unambiguous match.
        var layout = Track2Layout.Parse(card.Track2Layout);
        // Values are given in the order Track2Layout composes them. Recomposing with the stored
        // CVV must reproduce the trimmed DE-35 exactly before the CVV slot is swapped.
        var values = new Track2Values(card.Pan, card.Expiry, card.ServiceCode, card.Pvki, card.Pvv, card.Cvv);
        if (string.Equals(layout.Compose(values), track2.Trim(), StringComparison.Ordinal))
        {
            // The with expression copies the values and changes only Cvv, so every other slot is
            // composed exactly as before.
            fields[35] = layout.Compose(values with { Cvv = card.ICvv });
            _logger.LogInformation("DE-55 present: DE-35 CVV replaced with the iCVV.");
            return;
        }

        // This fallback covers a DE-35 that was entered or built differently from the card's
        // layout. Replace swaps every occurrence, so it is only used when the CVV appears exactly
        // once.
        int matches = CountOccurrences(track2, card.Cvv);
        if (matches == 1)
        {
            fields[35] = track2.Replace(card.Cvv, card.ICvv);
            _logger.LogInformation("DE-55 present: DE-35 CVV replaced with the iCVV (matched in place).");
            return;
        }

        _logger.LogWarning(
            matches == 0
                ? "DE-55 is present, but the card's CVV does not appear in DE-35, so the iCVV could not be substituted. " +
                  "Track 2 sent unchanged."
                : "DE-55 is present, but the card's CVV appears {Count} times in DE-35, so which one to replace is ambiguous. " +
                  "Track 2 sent unchanged.",
            matches);
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches, e.g. "333" in "3333" counts once, which is the same
    /// left-to-right scan Replace uses. value must be non-empty, or index never advances.
    /// </summary>
    private static int CountOccurrences(string text, string value)
    {
        int count = 0, index = 0;
        while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += value.Length;
        }
        return count;
    }

    /// <summary>
    /// Materializes the field's subfield tree and fills its Auto and Copy leaves, then returns the
    /// definition's composed value. Returns null when there is no definition, when it has no
    /// subfields, or when the result is blank.
    /// </summary>
    private string? RebuildFromSubfields(
        JsonElement fieldEl,
        Dictionary<int, string> resolvedFields,
        int testCaseId,
        CardProfileDto? card,
        IReadOnlyDictionary<int, string>? requestFields = null)
    {
        var definition = FieldSnapshot.Materialize(fieldEl);

        if (definition is null || definition.SubFields.Count == 0)
            return null;

        // Seed EMV TLV tags into toggle-driven leaves.
        var tagValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds the 9F26 Auto leaf. If there are several, only the last is computed, and the
        // earlier ones keep their stored value because the loop skips them.
        IsoSubField? pendingArqc = null;

        foreach (var leaf in FieldSnapshot.Leaves(definition.SubFields))
        {
            // Excluded leaves are neither generated nor added to tagValues, so they do not feed
            // the ARQC.
            if (!leaf.AllowDE)
                continue;

            // 9F26 is computed off the EMV tags below, so it must wait until those are
            // seeded.
            string tag = FieldSnapshot.TagOf(leaf.Name);

            if (tag.Equals("9F26", StringComparison.OrdinalIgnoreCase) &&
                leaf.GenerateMethod == GenerationMethod.Auto)
            {
                pendingArqc = leaf;
                continue;
            }

            // Leaves with any other method keep their stored value.
            if (leaf.GenerateMethod == GenerationMethod.Auto)
                leaf.Value = GenerateSubfieldValue(tag, leaf.Length, resolvedFields, testCaseId, card);
            else if (leaf.GenerateMethod == GenerationMethod.Copy)
                leaf.Value = CopyFromRequest(leaf, definition.FieldNumber, requestFields);

            // Only tagged leaves with a non-blank value are seeded. A later leaf with the same
            // tag, compared case-insensitively, replaces the earlier one.
            if (tag.Length > 0 && !string.IsNullOrWhiteSpace(leaf.Value))
                tagValues[tag] = leaf.Value!;
        }

        // This runs last, over the seeded tags, so generated tags such as 9F02 or 9F36 already
        // hold this message's values; a null result leaves the leaf empty.
        if (pendingArqc != null)
            pendingArqc.Value = ComputeArqcForCard(tagValues, card, resolvedFields) ?? string.Empty;

        // Read only after every leaf, 9F26 included, has been assigned.
        string? composed = definition.Value;

        return string.IsNullOrWhiteSpace(composed) ? null : composed;
    }

    // A CopyFrom leaf reads a value only the request has. The carrier is a reversal;
    // a copy field on anything else has no request and resolves to an empty value.
    private string? CopyFromRequest(IsoSubField leaf, int fieldNumber, IReadOnlyDictionary<int, string>? requestFields)
    {
        // Each missing piece (no source field, no request, or a source that is absent or empty)
        // logs the reason and yields an empty string rather than null.
        string subName = string.IsNullOrWhiteSpace(leaf.Name) ? "subfield" : leaf.Name;

        if (leaf.CopyFromField <= 0)
        {
            _logger.LogWarning(
                "DE-{Field} {Name} is set to copy from the request but no source field was chosen.",
                fieldNumber, subName);
            return string.Empty;
        }

        if (requestFields is null)
        {
            _logger.LogWarning(
                "DE-{Field} {Name} is set to copy DE-{Source}, but this message is not a reversal " +
                "and has no request to copy from.",
                fieldNumber, subName, leaf.CopyFromField);
            return string.Empty;
        }

        if (!requestFields.TryGetValue(leaf.CopyFromField, out var value) || string.IsNullOrEmpty(value))
        {
            _logger.LogWarning(
                "DE-{Field} {Name} is set to copy DE-{Source} but the original request did not carry it.",
                fieldNumber, subName, leaf.CopyFromField);
            return string.Empty;
        }

        return value;
    }

    /// <summary>
    /// A null result means the map has no value, which lets Auto fall through to generation while
    /// CardData turns it into an empty field.
    /// </summary>
    private static string? GetCardDataValue(CardDataItem item, int fieldNumber, CardProfileDto? card, int declaredLength)
    {
        return CardFieldMap.Resolve(item, fieldNumber, card, declaredLength);
    }

    /// <summary>
    /// Returns null on any missing input or failure, and the caller stores that as an empty 9F26.
    /// </summary>
    private string? ComputeArqcForCard(
        Dictionary<string, string> tagValues,
        CardProfileDto? card,
        Dictionary<int, string> resolvedFields)
    {
        if (card is null)
        {
            _logger.LogWarning("9F26 (ARQC) is set to Auto but no card profile is linked. Link a saved card with an AC key to the test case.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(card.AcKey))
        {
            _logger.LogWarning("9F26 (ARQC) is set to Auto but card profile '{Card}' has no AC key.", card.Name);
            return null;
        }

        // The card's PAN wins, and DE-2 from the resolved fields is the fallback; an empty string
        // is passed when neither is present.
        string? pan = card.Pan;
        if (string.IsNullOrWhiteSpace(pan))
            resolvedFields.TryGetValue(2, out pan);

        try
        {
            // A missing PAN sequence number defaults to "00".
            string panSeq = string.IsNullOrWhiteSpace(card.PanSeqNo) ? "00" : card.PanSeqNo!;
            var ctx = ArqcBuilder.Compute(tagValues, card.AcKey, pan ?? string.Empty, panSeq);
            _logger.LogInformation(
                "9F26 ARQC computed: scheme={Scheme} CVN={Cvn} PSN={Psn} data={Data} ARQC={Arqc}",
                ctx.Scheme, ctx.Cvn, panSeq, ctx.DataHex, ctx.Arqc);
            return ctx.Arqc;
        }
        catch (Exception ex)
        {
            // Exceptions from ArqcBuilder are logged, not rethrown, so the message is still built
            // without a cryptogram.
            _logger.LogError(ex, "Failed to compute 9F26 (ARQC).");
            return null;
        }
    }

    /// <summary>
    /// hexLength is the leaf's declared length. Tags with their own rule read the clock, DE-3, DE-4
    /// or the card's counter, and any other tag gets random hex digits.
    /// </summary>
    private string? GenerateSubfieldValue(
        string tag,
        int hexLength,
        Dictionary<int, string> resolvedFields,
        int testCaseId,
        CardProfileDto? card)
    {
        var now = DateTime.Now;

        switch (tag.ToUpperInvariant())
        {
            case "9A":
                return now.ToString("yyMMdd");

            case "9F21":
                return now.ToString("HHmmss");

            // Takes the first two DE-3 digits, e.g. DE-3 "200000" gives "20". With fewer than two
            // digits the result is zero-padded to the leaf length, which defaults to 2.
            case "9C":
            {
                resolvedFields.TryGetValue(3, out var de3);
                var digits = new string((de3 ?? string.Empty).Where(char.IsDigit).ToArray());
                int length = hexLength > 0 ? hexLength : 2;
                return digits.Length >= 2 ? digits[..2] : digits.PadLeft(length, '0');
            }

            // DE-4 digits are right-aligned to the leaf length, which defaults to 12, so "1500"
            // gives "000000001500"; a longer amount keeps only its last digits.
            case "9F02":
            {
                resolvedFields.TryGetValue(4, out var de4);
                var digits = new string((de4 ?? string.Empty).Where(char.IsDigit).ToArray());
                int length = hexLength > 0 ? hexLength : 12;
                return digits.Length <= length
                    ? digits.PadLeft(length, '0')
                    : digits[^length..];
            }

            // The counter is keyed by card id and formatted as four uppercase hex digits, e.g. 26
            // becomes "001A".
            case "9F36":
            {
                if (card is null)
                {
                    // Silently zeroing the variable field of a cryptogram that is then computed
                    // over produced an ARQC that could never match the card.
                    _logger.LogWarning("9F36 (ATC) is set to Auto but no card profile is linked; the counter was not advanced.");
                    return string.Empty;
                }

                // Persisted per card and advanced here, the single consumer of 9F36, so every
                // message built for a card takes that card's next value.
                return CounterStore.Next($"ATC:{card.Id}", 0xFFFF).ToString("X4");
            }

            // A random number from 1 to 99999998, zero-padded to the leaf length with a minimum of
            // 2. The D format pads but never shortens, so an eight-digit number stays eight
            // digits.
            case "9F41":
                return Random.Shared.Next(1, 99999999).ToString("D" + Math.Max(2, hexLength));
        }

        // Tags without a rule get random uppercase hex of the leaf length, or 8 digits when no
        // length is declared.
        if (hexLength <= 0)
            hexLength = 8;

        return new string(Enumerable.Range(0, hexLength)
            .Select(_ => "0123456789ABCDEF"[Random.Shared.Next("0123456789ABCDEF".Length)])
            .ToArray());
    }

    /// <summary>
    /// Tokens are only scanned when the text contains "{{". Time tokens use the local clock, and
    /// {{STAN}} becomes a random six-digit number, e.g. 42 becomes "000042".
    /// </summary>
    private static string? Substitute(string? value, CardProfileDto? card)
    {
        if (string.IsNullOrEmpty(value) || !value.Contains("{{"))
            return value;

        var now = DateTime.Now;
        value = value
            .Replace("{{DATE}}", now.ToString("MMddHHmmss"))
            .Replace("{{TIME}}", now.ToString("HHmmss"))
            .Replace("{{YYYYMMDD}}", now.ToString("yyyyMMdd"))
            .Replace("{{STAN}}", Random.Shared.Next(1, 999999).ToString("D6"));

        // Without a card, the card tokens are left in the text as they were written.
        if (card != null)
        {
            value = value
                .Replace("{{CARD.PAN}}", card.Pan)
                .Replace("{{CARD.EXPIRY}}", card.Expiry)
                .Replace("{{CARD.TRACK2}}", card.Track2)
                .Replace("{{CARD.CVV}}", card.Cvv)
                .Replace("{{CARD.PVV}}", card.Pvv)
                .Replace("{{CARD.PVKI}}", card.Pvki);
        }

        return value;
    }
}
