using System.Text.Json;

namespace GalmeVik.Core.Cards;

/// <summary>
/// How the test's safe config lays out field 35 out of the card's Track 2 fields: the component order, the
/// separator character, which components are off, and the Other Data text. The test parses a layout written as JSON;
/// with none set, or an unreadable one, the default layout applies — every component on, in the default sequence.
/// </summary>
public sealed class Track2Layout
{
    // Component keys as used in the layout JSON.
    public const string PanKey = "pan";
    public const string SeparatorKey = "sep";
    public const string ExpiryKey = "expiry";
    public const string ServiceKey = "service";
    public const string PvkiKey = "pvki";
    public const string PvvKey = "pvv";
    public const string CvvKey = "cvv";
    public const string OtherKey = "other";

    /// Track 2 data field (DE 35) maximum length.
    public const int MaxDataLength = 37;

    /// <summary>The component sequence a layout defaults to — each component once.</summary>
    public static readonly IReadOnlyList<string> DefaultOrder =
    [
        PanKey, SeparatorKey, ExpiryKey, ServiceKey, PvkiKey, PvvKey, CvvKey, OtherKey,
    ];

    /// The layout a test falls back to when no layout is set: every component on, in the default sequence.
    public static Track2Layout Default { get; } = new() { IsDefault = true };

    /// <summary>
    /// Only the shared Default instance sets this; every parsed layout reports false, even one that
    /// equals the default.
    /// </summary>
    public bool IsDefault { get; private init; }

    /// Component sequence.
    public IReadOnlyList<string> Order { get; init; } = DefaultOrder;

    /// The separator character.
    public string Separator { get; init; } = "=";

    /// Components excluded from the Track 2 composition.
    public IReadOnlySet<string> Off { get; init; } = new HashSet<string>();

    /// Text composed as the Other Data component.
    public string OtherData { get; init; } = string.Empty;

    /// <summary>
    /// Parses the layout JSON the test sends; an empty or unreadable one gives <see cref="Default"/>.
    /// </summary>
    public static Track2Layout Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }

        try
        {
            // Malformed JSON throws JsonException, caught below so that the default layout
            // applies.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var order = new List<string>();
            if (root.TryGetProperty("order", out var orderElement) && orderElement.ValueKind == JsonValueKind.Array)
            {
                // Blank entries are dropped, but duplicates and unknown keys are kept; an unknown
                // key composes as empty, and a duplicate key appears twice.
                order.AddRange(orderElement.EnumerateArray()
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(key => key.Length > 0));
            }

            // A key listed in "off" is skipped in Compose wherever it appears in the order,
            // including the separator.
            var off = new HashSet<string>();
            if (root.TryGetProperty("off", out var offElement) && offElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in offElement.EnumerateArray())
                {
                    var key = item.GetString();
                    if (key is not null && key.Length > 0)
                    {
                        off.Add(key);
                    }
                }
            }

            // Keys the order does not mention are appended in the default sequence.
            foreach (var key in DefaultOrder.Where(key => !order.Contains(key)))
            {
                // Every default component therefore appears at least once, e.g. an order of
                // ["pan","expiry"] becomes pan, expiry, sep, service, pvki, pvv, cvv, other.
                order.Add(key);
            }

            // GetString and TryGetProperty throw InvalidOperationException for a non-string value
            // or a root that is not an object; both are caught below so that the default applies.
            return new Track2Layout
            {
                Order = order,
                Separator = root.TryGetProperty("separator", out var sepElement) ? sepElement.GetString() ?? "=" : "=",
                Off = off,
                OtherData = root.TryGetProperty(OtherKey, out var otherElement) ? otherElement.GetString() ?? string.Empty : string.Empty,
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Default;
        }
    }

    /// <summary>
    /// The output uses the same property names Parse reads, so a layout parses back to the same
    /// order, separator, off set and other data.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new { separator = Separator, order = Order, off = Off, other = OtherData });

    /// <summary>
    /// Composes the Track 2 data field from the card's values — each enabled component's value trimmed and
    /// concatenated in order.
    /// </summary>
    public string Compose(Track2Values values) =>
        string.Concat(Order.Where(key => !Off.Contains(key)).Select(key => (ValueFor(key, values) ?? string.Empty).Trim()));

    /// <summary>The raw value for one component key; empty for an unknown key.</summary>
    public string ValueFor(string key, Track2Values values) => key switch
    {
        PanKey => values.Pan,
        SeparatorKey => Separator,
        ExpiryKey => values.Expiry,
        ServiceKey => values.ServiceCode,
        PvkiKey => values.Pvki,
        PvvKey => values.Pvv,
        CvvKey => values.Cvv,
        OtherKey => OtherData,
        _ => string.Empty,
    };
}

/// <summary>
/// The card's values for the Track 2 components: the primary account number, expiry, service code, PVKI, PVV, CVV.
/// </summary>
public sealed record Track2Values(
    string? Pan,
    string? Expiry,
    string? ServiceCode,
    string? Pvki,
    string? Pvv,
    string? Cvv);
