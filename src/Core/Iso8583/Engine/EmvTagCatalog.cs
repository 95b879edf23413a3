namespace GalmeVik.Core.Iso8583.Engine;

/// <summary>
/// Friendly names for the EMV/ICC data tags commonly found in DE 55.
///
/// A TLV has no name inside the field, so a name is metadata looked up by tag rather than
/// something carried on the value.
/// </summary>
public static class EmvTagCatalog
{
    /// <summary>
    /// Lookups ignore case, so "9f26" and "9F26" give the same name.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["9F26"] = "Authorization Request Cryptogram",
        ["9F27"] = "Cryptogram Information Data",
        ["9F37"] = "Unpredictable Number",
        ["9F36"] = "Application Transaction Counter",
        ["9C"] = "Transaction Type",
        ["95"] = "Terminal Verification Results",
        ["9A"] = "Transaction Date",
        ["9F02"] = "Transaction Amount",
        ["5F2A"] = "Transaction Currency Code",
        ["82"] = "Application Interchange Profile",
        ["8A"] = "Issuer Response Code",
        ["9F1A"] = "Terminal Country Code",
        ["9F10"] = "Issuer Application Data",
        ["9F34"] = "Cardholder Verification Method Result",
        ["9F33"] = "Terminal Capabilities",
        ["9F35"] = "Terminal Type",
        ["9F1E"] = "Interface Device Serial Number",
        ["4F"] = "ICC Application ID",
        ["9F41"] = "Transaction Sequence Counter",
        ["9F53"] = "Transaction Category Code",
        ["84"] = "Dedicated File Name",
        ["9F09"] = "Application Version Number",
        ["9F03"] = "Amount, Other",
        ["91"] = "Issuer Authentication Data",
        ["71"] = "Issuer Script 1",
        ["72"] = "Issuer Script 2",
        ["9F60"] = "Authenticated Application Data",
        ["96"] = "Kernel Identifier-Terminal",
    };

    /// <summary>
    /// Never returns null; unknown tags get a fixed placeholder name.
    /// </summary>
    public static string Name(string tag)
        => Names.TryGetValue(tag, out var name) ? name : "Unknown tag";
}
