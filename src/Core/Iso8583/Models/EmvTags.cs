using System;
using System.Collections.Generic;

namespace GalmeVik.Core.Iso8583.Models;

/// <summary>
/// Lookup from EMV tag hex strings to display names. It is used only to label tags and never to
/// parse them.
/// </summary>
public static class EmvTags
{
    /// <summary>
    /// Keys are uppercase hex, and the default comparer is ordinal and case-sensitive, so "9f02"
    /// does not match "9F02". Indexer initializers overwrite silently, so a repeated key keeps the
    /// last name instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> Tags = new()
    {
        // Application Template and Directory
        ["61"] = "Application Template",
        ["4F"] = "Application Identifier (Card)",
        ["50"] = "Application Label",
        ["5F2D"] = "Language Preference",
        ["6F"] = "FCI Template",
        ["70"] = "EMV Proprietary Template",
        ["71"] = "Issuer Script Template 1",
        ["72"] = "Issuer Script Template 2",
        ["73"] = "Directory Discretionary Template",
        ["77"] = "Response Message Template Format 2",
        ["80"] = "Response Message Template Format 1",
        ["83"] = "Command Template",
        ["84"] = "Dedicated File Name",
        ["87"] = "Application Priority Indicator",
        ["88"] = "Short File Identifier",
        ["89"] = "Authorisation Code",
        ["8A"] = "Authorisation Response Code",
        ["91"] = "Issuer Authentication Data",
        ["92"] = "Issuer Public Key Remainder",
        ["94"] = "Application File Locator",
        ["95"] = "Terminal Verification Results",
        ["9A"] = "Transaction Date",
        ["9C"] = "Transaction Type",
        ["9D"] = "Directory Definition File Name",
        ["A5"] = "FCI Proprietary Template",
        ["BF0C"] = "FCI Issuer Discretionary Data",

        // Cardholder Data
        ["57"] = "Track 2 Data",
        ["5A"] = "Primary Account Number",
        ["5F20"] = "Cardholder Name",
        ["5F24"] = "Application Expiration Date",
        ["5F25"] = "Application Effective Date",
        ["5F28"] = "Issuer Country Code",
        ["5F30"] = "Service Code",
        ["5F34"] = "PAN Sequence Number",
        ["9F0B"] = "Cardholder Name Extended",

        // Static Authentication
        ["8F"] = "CA Public Key Index",
        ["9F08"] = "Application Version Number (ICC)",
        ["9F09"] = "Application Version Number (Terminal)",
        ["9F0D"] = "Issuer Action Code Default",
        ["9F0E"] = "Issuer Action Code Denial",
        ["9F0F"] = "Issuer Action Code Online",
        ["9F11"] = "Issuer Code Table Index",
        ["9F42"] = "Application Currency Code",
        ["9F44"] = "Application Currency Exponent",
        ["9F45"] = "Data Authentication Code",
        ["9F46"] = "ICC Public Key Certificate",
        ["9F47"] = "ICC Public Key Exponent",
        ["9F48"] = "ICC Public Key Remainder",
        ["9F49"] = "DDOL",
        ["9F4A"] = "SDA Tag List",

        // Dynamic Authentication
        ["8C"] = "CDOL1",
        ["8D"] = "CDOL2",
        ["9F4B"] = "Signed Dynamic Application Data",
        ["9F4C"] = "ICC Dynamic Number",

        // Issuer Authentication
        ["9F10"] = "Issuer Application Data",
        ["9F18"] = "Issuer Script Identifier",
        ["86"] = "Issuer Script Command",
        ["9F4D"] = "Log Entry",
        ["9F4F"] = "Log Format",

        // Terminal Configuration
        ["9F06"] = "Application Identifier (Terminal)",
        ["9F33"] = "Terminal Capabilities",
        ["9F35"] = "Terminal Type",
        ["9F1A"] = "Terminal Country Code",
        ["9F1B"] = "Terminal Floor Limit",
        ["9F1C"] = "Terminal Identification",
        ["9F1D"] = "Terminal Risk Management Data",
        ["9F1E"] = "IFD Serial Number",
        ["9F40"] = "Additional Terminal Capabilities",

        // Transaction Processing
        ["82"] = "Application Interchange Profile",
        ["9F15"] = "Merchant Category Code",
        ["9F16"] = "Merchant Identifier",
        ["9F26"] = "Application Cryptogram",
        ["9F27"] = "Cryptogram Information Data",
        ["9F34"] = "CVM Results",
        ["9F36"] = "Application Transaction Counter (ATC)",
        ["9F37"] = "Unpredictable Number",
        ["9F38"] = "PDOL",
        ["9F39"] = "POS Entry Mode",
        ["9F3A"] = "Amount Reference Currency",
        ["9F3B"] = "Application Reference Currency",
        ["9F43"] = "Application Reference Currency Exponent",

        // Offline PIN
        ["8E"] = "CVM List",
        ["9F07"] = "Application Usage Control",
        ["9F2D"] = "ICC PIN Encipherment PK Certificate",
        ["9F2E"] = "ICC PIN Encipherment PK Exponent",
        ["9F2F"] = "ICC PIN Encipherment PK Remainder",
        ["9F12"] = "Application Preferred Name",
        ["9F13"] = "Last Online ATC Register",
        ["9F14"] = "Lower Consecutive Offline Limit",
        ["9F17"] = "PIN Try Counter",

        // Transaction Amounts and Others
        ["9F02"] = "Amount Authorised",
        ["9F03"] = "Amount Other",
        ["9F05"] = "Application Discretionary Data",
        ["9F01"] = "Acquirer Identifier",
        ["5F2A"] = "Transaction Currency Code",

        // Extended / Other
        ["9F1F"] = "Track 1 Data",
        ["9F41"] = "Transaction Sequence Counter",
        ["9F4E"] = "Merchant Name/Location",
        ["5F50"] = "Issuer URL",
        ["5F53"] = "IBAN",
        ["5F54"] = "Bank Identifier Code",
        ["42"] = "Issuer Identification Number",
        ["5F55"] = "Issuer Country Code (2)",
        ["5F56"] = "Issuer Country Code (3)",
        ["9F22"] = "CA Public Key Index (Issuer)",
        ["9F32"] = "Issuer Public Key Exponent",
        ["90"] = "Issuer Public Key Certificate",
        ["93"] = "Signed Static Application Data",
    };

    public static string GetName(string tag)
    {
        // Any tag not in the table gets "Unknown Tag". A null tag throws ArgumentNullException
        // from TryGetValue.
        return Tags.TryGetValue(tag, out var name) ? name : "Unknown Tag";
    }
}
