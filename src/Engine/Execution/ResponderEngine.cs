using GalmeVik.Core.Crypto;
using GalmeVik.Core.Iso8583.Engine;
using GalmeVik.Core.Iso8583.Models;
using GalmeVik.Data.Models;
using GalmeVik.Data.Repositories;

namespace GalmeVik.Engine.Execution;

/// <summary>
/// The responder's matching and response building. It finds which of the
/// candidate test-cases a request matches, and answers with that
/// test-case's own response template.
///
/// A rule matches when every enabled field it defines equals the request.
/// Empty values are wildcards.
///
/// On DE 55 the response's tag 91 can be worked out from the request's ARQC
/// with a card key and placed into the response's ICC data.
/// </summary>
public static class ResponderEngine
{
    /// <summary>The keys used to work out tag 91 in a response.</summary>
    public sealed record IssuerKeys(
        string AcKey,
        string Pan,
        string PanSeqNo,
        ArpcBuilder.Method Method = ArpcBuilder.Method.Method1,
        string? Csu = null);

    /// <summary>The field that carries the ICC data.</summary>
    private const int IccField = 55;
    private const string IssuerAuthTag = "91";

    /// <summary>
    /// Whether a test-case's request fields match a received message. MTI is
    /// matched too when the test-case declares one, and counts as a condition.
    /// </summary>
    public static RuleEvaluation Evaluate(TestCase rule, IsoMessage incoming)
    {
        string? mtiMismatch = null;
        if (!string.IsNullOrWhiteSpace(rule.Mti)
            && !string.Equals(rule.Mti.Trim(), incoming.Mti?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            mtiMismatch = $"expects MTI {rule.Mti.Trim()}, got {incoming.Mti}";
        }

        var differences = Compare(rule.FieldValuesJson, incoming);
        // Counts exactly the fields Compare checks, plus one for a declared MTI; for a rule with
        // two filled fields and an MTI this is 3.
        var conditions = CountConditions(rule.FieldValuesJson)
                         + (!string.IsNullOrWhiteSpace(rule.Mti) ? 1 : 0);

        return new RuleEvaluation(
            rule,
            Matches: mtiMismatch is null && differences.Count == 0,
            Conditions: conditions,
            Differences: differences,
            MtiMismatch: mtiMismatch);
    }

    /// <summary>
    /// The test-case a request should be answered with, or <c>null</c> when
    /// none of the candidates fit.
    /// </summary>
    /// <param name="rules">
    /// Candidates in the order they should be tried; the first match wins.
    /// </param>
    public static (RuleEvaluation? Match, IReadOnlyList<RuleEvaluation> All) SelectRule(
        IEnumerable<TestCase> rules, IsoMessage incoming)
    {
        // Every candidate is evaluated, even after a match, so the full list can report why the
        // earlier ones failed.
        var evaluated = rules.Select(rule => Evaluate(rule, incoming)).ToList();
        // The first match in the given order wins, so a rule with fewer conditions placed earlier
        // beats a more specific later one.
        return (evaluated.FirstOrDefault(e => e.Matches), evaluated);
    }

    public sealed record RuleEvaluation(
        TestCase Rule,
        bool Matches,
        int Conditions,
        List<Mismatch> Differences,
        string? MtiMismatch)
    {
        public string Describe()
        {
            if (Matches) return $"{Rule.Name}: matches on {Conditions} condition(s)";
            // A non-matching rule with no MTI mismatch always has at least one difference, so
            // Differences[0] exists on this branch.
            return MtiMismatch is null
                ? $"{Rule.Name}: {Differences.Count} field(s) differ - {Differences[0]}"
                : $"{Rule.Name}: {MtiMismatch}";
        }
    }

    private static int CountConditions(string? fieldValuesJson)
        => StoredFieldReader.Read(fieldValuesJson)
            .Count(f => f.Enabled && !string.IsNullOrWhiteSpace(f.Value));

    /// <summary>
    /// Every enabled request field the incoming message does not match. Empty
    /// if it matches.
    /// </summary>
    public static List<Mismatch> Compare(string? requestFieldValuesJson, IsoMessage incoming)
    {
        var differences = new List<Mismatch>();
        foreach (var field in StoredFieldReader.Read(requestFieldValuesJson))
        {
            if (!field.Enabled || string.IsNullOrWhiteSpace(field.Value)) continue;

            // A field absent from the request leaves actual null and is compared as empty, so an
            // enabled, non-blank rule field never matches a missing field.
            incoming.Fields.TryGetValue(field.FieldNumber, out var actual);
            actual ??= string.Empty;
            // Both sides are trimmed and compared case-insensitively, so "00 " matches "00" and
            // hex values match in either case.
            if (!string.Equals(actual.Trim(), field.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                differences.Add(new Mismatch(field.FieldNumber, field.Name, field.Value, actual));
        }
        return differences;
    }

    public sealed record Mismatch(int FieldNumber, string Name, string Expected, string Actual)
    {
        public override string ToString()
            => $"DE {FieldNumber} ({Name}): expected \"{Expected}\", got \"{Actual}\"";
    }

    public sealed record ResponseBuild(
        IsoMessage Message,
        ArpcBuilder.ArpcContext? Arpc,
        string? ArpcSkippedReason);

    /// <summary>
    /// The response an incoming request earns. The template is the carrier;
    /// every enabled field is generated from how it is configured.
    /// </summary>
    public static ResponseBuild BuildResponse(
        string? responseFieldValuesJson, string? responseMti,
        IsoMessage incoming, IssuerKeys? issuer = null, CardProfileDto? card = null)
    {
        var message = new IsoMessage { Mti = ResolveMti(responseMti, incoming.Mti) };

        var stored = StoredFieldReader.Read(responseFieldValuesJson);

        // Plain fields first, so the response code is in place before tag 91
        // is computed over it.
        foreach (var sf in stored)
        {
            // Only fields without subfields are handled in this pass; fields with subfields are
            // handled in the next loop.
            if (!sf.Enabled || sf.HasSubFields) continue;
            var plain = PlainValue(sf, incoming, card);
            // An empty generated value leaves the field out of the response rather than sending it
            // blank; an echo of a field the request lacks is therefore dropped.
            if (!string.IsNullOrEmpty(plain)) message.Fields[sf.FieldNumber] = plain;
        }

        ArpcBuilder.ArpcContext? arpc = null;
        string? arpcSkipped = null;
        foreach (var sf in stored)
        {
            if (!sf.Enabled || !sf.HasSubFields) continue;
            var def = FieldSnapshot.Materialize(sf.Element!);
            // A definition that cannot be materialised is left out of the response.
            if (def is null) continue;

            if (sf.FieldNumber == IccField)
            {
                (arpc, arpcSkipped) = FillIssuerAuthentication(def, incoming, message, issuer);
            }

            // The ICC definition is read only after tag 91 has been written into its leaf, so the
            // composed DE 55 carries the computed value; reading it earlier would send the
            // template's tag 91.
            var composed = def.Value;
            if (!string.IsNullOrEmpty(composed)) message.Fields[sf.FieldNumber] = composed;
        }
        return new ResponseBuild(message, arpc, arpcSkipped);
    }

    private static string PlainValue(StoredField field, IsoMessage incoming, CardProfileDto? card) =>
        field.Method switch
        {
            GenerationMethod.Echo   => incoming.Fields.TryGetValue(field.FieldNumber, out var e) ? e : string.Empty,
            GenerationMethod.Copy   => field.CopyFrom > 0 && incoming.Fields.TryGetValue(field.CopyFrom, out var c) ? c : string.Empty,
            GenerationMethod.CardData => Core.Cards.CardFieldMap.Resolve(field.CardItem, field.FieldNumber, card, field.MaxLength) ?? string.Empty,
            GenerationMethod.Auto   => Core.Cards.CardFieldMap.Resolve(field.CardItem, field.FieldNumber, card, field.MaxLength)
                                       ?? Generation.AutoFieldGenerator.Generate(field.DataType, field.MaxLength),
            _ => field.Value,
        };

    /// <summary>
    /// Tag 91, worked out from the request's ICC data, the response code and
    /// the card's Application Cryptogram Key.
    /// </summary>
    /// <remarks>
    /// When there is no key, or the inputs are incomplete, the response keeps
    /// tag 91 as the template generated it and the reason is returned.
    /// </remarks>
    private static (ArpcBuilder.ArpcContext? Arpc, string? SkippedReason) FillIssuerAuthentication(
        FieldDefinition responseIcc, IsoMessage incoming, IsoMessage response, IssuerKeys? issuer)
    {
        // Only a tag 91 leaf that is allowed in the field and has no generation method of its own
        // is filled here; a leaf with a generation method set is left as it is.
        var leaf = FieldSnapshot.Leaves(responseIcc.SubFields!)
            .FirstOrDefault(leaf => leaf.AllowDE
                && leaf.GenerateMethod == GenerationMethod.Auto
                && FieldSnapshot.TagOf(leaf.Name).Equals(IssuerAuthTag, StringComparison.OrdinalIgnoreCase));

        // The template does not ask for it - a test-case that does not
        // participate in an ARQC exchange is still a perfectly good match.
        if (leaf is null) return (null, null);

        if (issuer is null || string.IsNullOrWhiteSpace(issuer.AcKey))
            return (null,
                $"tag {IssuerAuthTag} is set to Auto but the test case has no linked card with an AC key.");

        if (!incoming.Fields.TryGetValue(IccField, out var requestIcc) || string.IsNullOrWhiteSpace(requestIcc))
            return (null,
                $"tag {IssuerAuthTag} is set to Auto but the request carried no DE-55.");

        // Case-insensitive and keeping the first occurrence: EMV data can repeat
        // a tag at the top level and nested templates do too.
        var datasets = TlvParser.Parse(requestIcc)
            .GroupBy(t => t.Tag, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

        try
        {
            // DE 39 comes from the response built in the first pass, not from the request; when
            // the template sets no response code, an empty string goes into the computation.
            response.Fields.TryGetValue(39, out var responseCode);
            var arpc = ArpcBuilder.Compute(datasets,
                issuer.AcKey, issuer.Pan, issuer.PanSeqNo, responseCode ?? string.Empty,
                method: issuer.Method, csu: issuer.Csu);
            leaf.Value = arpc.IssuerAuthenticationData;
            return (arpc, null);
        }
        catch (Exception ex)
        {
            // The failure is reported as the skip reason rather than raised.
            return (null, $"tag {IssuerAuthTag} could not be computed: {ex.Message}");
        }
    }

    /// <summary>
    /// The MTI the response carries: the test-case's configured one when
    /// present, otherwise mirrored from the request with the function bumped
    /// one ahead (1804 -> 1814, 1200 -> 1210).
    /// </summary>
    public static string? ResolveMti(string? configured, string? requestMti)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
        // A null MTI, one not exactly four characters long, or one whose third character is not a
        // digit is returned as it came, with no function bump.
        if (requestMti is not { Length: 4 } mti || !int.TryParse(mti[2].ToString(), out var fn))
            return requestMti;
        // Adds one to the third MTI digit and wraps 9 to 0, so 1200 becomes 1210 and 1890 becomes
        // 1800; the other three digits are copied unchanged.
        return mti[..2] + ((fn + 1) % 10) + mti[3];
    }
}
