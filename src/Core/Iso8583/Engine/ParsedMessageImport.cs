using System.Collections.Generic;
using System.Linq;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Folds a parsed message into a field-definition set, so the operator can keep what they
/// parsed as repeatable test data. <see cref="Engine.SubFieldDecomposer"/> turns each carried
/// composite value back into its leaves.
///
/// <para>Every field the message carried is enabled with its value or leaf decomposition, every
/// field it did not carry is disabled and cleared, the MTI tile takes the message's MTI and the
/// carried headers take their values.</para>
/// </summary>
public static class ParsedMessageImport
{
    /// <summary>
    /// Stages <paramref name="message"/> onto <paramref name="fields"/> (mutated in place).
    /// </summary>
    /// <param name="asStaticValues">
    ///   True marks every carried field as GenerationMethod.Static; false leaves the carried
    ///   fields' generation settings as they are.
    /// </param>
    /// <returns>Notes collected while staging: fields this profile does not declare and the
    /// decomposer's notes.</returns>
    public static IReadOnlyList<string> Apply(
        IsoMessage message,
        IReadOnlyCollection<FieldDefinition> fields,
        IReadOnlyCollection<HeaderDefinition> headers,
        bool asStaticValues)
    {
        var notes = new List<string>();

        // Clean slate first: whatever the profile declared but the message didn't carry goes
        // back to hidden. The MTI tile (FieldNumber 0) never round-trips through the message.
        foreach (var field in fields.Where(f => f.FieldNumber != 0))
        {
            field.AllowDE = false;
            if (field.IsParentField)
            {
                ClearSubFieldValues(field.SubFields);
                Engine.SubFieldEnabling.Prune(field.SubFields);
            }
            else
                field.Value = string.Empty;
        }

        // MTI first.
        var mti = fields.FirstOrDefault(f => f.FieldNumber == 0);
        // A blank MTI leaves the MTI tile as it was: it is neither cleared nor enabled.
        if (mti is not null && !string.IsNullOrWhiteSpace(message.Mti))
        {
            mti.Value = message.Mti;
            mti.AllowDE = true;
            if (asStaticValues) MakeStatic(mti);
        }

        // Fields are matched only by FieldNumber. When several definitions share a number, only
        // the first one receives the value.
        foreach (var carried in message.Fields)
        {
            var field = fields.FirstOrDefault(f => f.FieldNumber == carried.Key);
            if (field is null)
            {
                notes.Add($"The message carries DE-{carried.Key}, which this profile does not " +
                          "declare - left out.");
                continue;
            }
            field.AllowDE = true;
            if (asStaticValues) MakeStatic(field);

            if (!field.IsParentField)
                field.Value = carried.Value;
            else
            {
                // The decomposer fills the leaf values, and Reset then re-derives which sub-fields
                // are enabled so that only carried parts show.
                var result = Engine.SubFieldDecomposer.Decompose(field, carried.Value);
                notes.AddRange(result.Notes);
                // Show nothing the message did not carry.
                Engine.SubFieldEnabling.Reset(field.SubFields);
            }
        }

        // Carried headers that this profile does not declare are skipped without a note, unlike
        // undeclared fields.
        foreach (var carried in message.Headers)
        {
            var header = headers.FirstOrDefault(h => h.Name == carried.Key);
            if (header is null) continue;
            header.Value = carried.Value;
            header.AllowDE = true;
        }

        return notes;
    }

    /// <summary>Marks a field and all its leaves as static values with no copy source.</summary>
    private static void MakeStatic(FieldDefinition field)
    {
        field.GenerateMethod = GenerationMethod.Static;
        // Constant on the wire.
        field.CardDataItem = Cards.CardDataItem.Automatic;
        field.CopyFromField = 0;
        foreach (var sf in Engine.FieldSnapshot.Leaves(field.SubFields))
        {
            sf.GenerateMethod = GenerationMethod.Static;
            sf.CopyFromField = 0;
        }
    }

    private static void ClearSubFieldValues(IEnumerable<IsoSubField> subFields)
    {
        foreach (var sf in subFields)
        {
            if (sf.IsParentField) ClearSubFieldValues(sf.SubFields);
            else sf.Value = string.Empty;
        }
    }
}
