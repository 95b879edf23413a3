using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Repositories;

namespace GalmeVik.Engine.Execution;

/// <summary>
/// Turns a test case's parsed request fields plus its configured reversal spec into the
/// concrete message.
/// </summary>
/// <remarks>
/// The configured values are resolved first, against the request's fields. An entry that
/// copies another request field, or echoes its own, then takes that value from the request;
/// when the request does not carry it the field is left out and named in the notes. A
/// configured field that still resolves to nothing is also left out and named, rather than
/// sent empty.
/// </remarks>
public static class ReversalBuilder
{
    /// <summary>The built message, with notes on the configured fields that were left out.</summary>
    public sealed record ReversalBuild(
        IsoMessage Message,
        int Echoed,
        IReadOnlyList<string> Notes,
        int Copied = 0);

    public static ReversalBuild Build(
        string reversalFieldValuesJson,
        string reversalMti,
        IsoMessage original,
        TestCaseValueResolver resolver,
        CardProfileDto? card,
        int testCaseId)
    {
        var notes = new List<string>();
        // The MTI is fixed before any fields are read, so an empty or unparsable spec still yields
        // a message with a valid reversal MTI.
        var message = new IsoMessage { Mti = ResolveMti(reversalMti, original.Mti), SpecProfileName = original.SpecProfileName };

        var stored = StoredFieldReader.Read(reversalFieldValuesJson);
        if (stored.Count == 0)
        {
            notes.Add("The reversal has no fields defined, so only its MTI was built.");
        }

        // resolve the configured values against the request fields first; the Copy and
        // Echo entries below override them
        var (fields, headers) = resolver.ResolveTestCaseValues(
            reversalFieldValuesJson, card, testCaseId, original.Fields);

        // These resolved values are only a base; the Copy and Echo loop below may overwrite or
        // remove them.
        foreach (var (fieldNumber, value) in fields)
        {
            message.Fields[fieldNumber] = value;
        }

        // Request headers go in first so that headers resolved from the reversal spec replace any
        // with the same name.
        foreach (var (name, value) in original.Headers)
        {
            message.Headers[name] = value;
        }

        foreach (var (name, value) in headers)
        {
            message.Headers[name] = value;
        }

        var echoed = 0;
        var copied = 0;
        foreach (var entry in stored)
        {
            // Copy and Echo are how the reversal pulls from the original request, so they
            // are tried first. A field that is neither has its value resolved above.
            if (entry.Enabled && entry.CopyFrom > 0)
            {
                // copy this field from another field of the original request
                if (original.Fields.TryGetValue(entry.CopyFrom, out var source) && !string.IsNullOrEmpty(source))
                {
                    message.Fields[entry.FieldNumber] = source;
                    copied++;
                }
                else
                {
                    // Removal drops any value resolved earlier, so a failed copy leaves the field
                    // out instead of sending the configured value.
                    message.Fields.Remove(entry.FieldNumber);
                    notes.Add($"DE-{entry.FieldNumber} is set to copy DE-{entry.CopyFrom} but the " +
                              "original request did not carry it - left out.");
                }
            }
            else if (entry.Enabled && entry.Echo)
            {
                // carry the request value of this same field through
                if (original.Fields.TryGetValue(entry.FieldNumber, out var carried) &&
                    !string.IsNullOrEmpty(carried))
                {
                    message.Fields[entry.FieldNumber] = carried;
                    echoed++;
                }
                else
                {
                    message.Fields.Remove(entry.FieldNumber);
                    notes.Add($"DE-{entry.FieldNumber} is set to echo but the original request " +
                              "did not carry it - left out.");
                }
            }
        }

        // call out the configured fields that resolved to nothing
        foreach (var entry in stored)
        {
            // Copy and Echo entries already wrote their own note when they failed, so they are
            // skipped here to avoid a duplicate.
            if (!entry.Enabled || entry.Echo || entry.CopyFrom > 0 || message.Fields.ContainsKey(entry.FieldNumber))
            {
                continue;
            }

            // A missing or unreadable generateMethod defaults to the enum's zero value, which
            // gives the generic note unless that value is Copy.
            notes.Add(FieldSnapshot.ReadEnum<GenerationMethod>(entry.Element, "generateMethod").GetValueOrDefault() == GenerationMethod.Copy
                ? $"DE-{entry.FieldNumber} is set to copy from the request but no source " +
                  "field was chosen - left out."
                : $"DE-{entry.FieldNumber} resolved to nothing - left out.");
        }

        return new ReversalBuild(message, echoed, notes, copied);
    }

    /// <summary>
    /// The configured reversal MTI, or as a fallback the request MTI with its class digit
    /// set to 4, 0200 to 0400.
    /// </summary>
    public static string ResolveMti(string configured, string requestMti)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        // Example: "0200" becomes "0" + "4" + "00" = "0400". Any length other than four is
        // returned as it is, and null becomes an empty string.
        return requestMti is { Length: 4 }
            ? requestMti[0] + "4" + requestMti[2..]
            : requestMti ?? string.Empty;
    }
}
