/*
 * Writes a readable dump of an ISO message to a logger: any headers, then the MTI, then each field
 * in ascending field-number order, labelled with its name from the spec profile. A field whose
 * definition has subfields is also split into fixed-width slices. Field 55 is also decoded as EMV
 * tag data through LogEmv.
 */
using GalmeVik.Core.Iso8583.Models;
using Microsoft.Extensions.Logging;
using GalmeVik.Core.Iso8583.Engine;

public static class IsoLogger
{
    public static void LogMessage(
        IsoMessage message,
        SpecProfile spec,
        ILogger logger)
    {
        logger.LogInformation("====== ISO MESSAGE ======");

        // Headers
        if (message.Headers.Any())
        {
            logger.LogInformation("---- Headers ----");

            foreach (var header in message.Headers)
            {
                logger.LogInformation(
                    $"HDR ({header.Key}): {header.Value}");
            }
        }

        // MTI
        logger.LogInformation(
            $"MTI: {message.Mti}");

        // Fields
        logger.LogInformation("---- Fields ----");

        // Sorting by key keeps field output in numeric order, whatever order Fields stores them
        // in.
        foreach (var field in message.Fields.OrderBy(f => f.Key))
        {
            var def = spec.GetField(field.Key);
            // A field missing from the spec is still logged, labelled Unknown, and skips subfield
            // splitting because def is null.
            var fieldName = def?.Name ?? "Unknown";

            logger.LogInformation(
                $"F{field.Key} ({fieldName}): {field.Value}");

            // SubFields
            if (def?.SubFields?.Any() == true)
            {
                // Subfields are consecutive fixed-length slices starting at position 0. For
                // example, lengths 4 and 6 over a 12-character value yield characters 0-3 and 4-9,
                // and the last 2 characters are not logged.
                int offset = 0;

                foreach (var sub in def.SubFields)
                {
                    // Stops at the first subfield that would run past the end of the value, so
                    // Substring stays in range; any later subfields are not logged.
                    if (offset + sub.Length > field.Value.Length)
                    {
                        logger.LogWarning(
                            $"   ↳ Subfield {sub.Name} exceeds available data");
                        break;
                    }

                    var value = field.Value.Substring(offset, sub.Length);
                    offset += sub.Length;

                    logger.LogInformation(
                        $"   ↳ {sub.Name.PadRight(30)} : {value}");
                }
            }

            // EMV Parsing (Field 55)
            if (field.Key == 55)
            {
                LogEmv(field.Value, fieldName, logger);
            }
        }

        logger.LogInformation("=========================");
    }

    private static void LogEmv(string hex, string fieldName, ILogger logger)
    {
        logger.LogInformation($"   ↳ EMV Data ({fieldName}):");

        try
        {
            // Any exception while parsing, naming or formatting tags is caught below and logged as
            // an error, so a bad field 55 does not stop the rest of the dump.
            var tags = EmvParser.Parse(hex);

            foreach (var tag in tags)
            {
                var name = EmvTags.GetName(tag.Key);

                logger.LogInformation(
                    $"      {tag.Key.PadRight(6)} {name.PadRight(45)} : {tag.Value}");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to parse EMV field");
        }
    }
}
