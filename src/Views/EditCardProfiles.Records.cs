using System.Collections.Generic;

namespace GalmeVik.Views
{
    /// <summary>
    /// A single option for one of the key dropdowns: an Id and its Description.
    /// ToString() is the Description, which is all an editable ComboBox needs to display.
    /// </summary>
    public sealed record KeyOption(int Id, string Description)
    {
        public override string ToString() => Description;
    }

    /// <summary>Result of a "Recalculate keys" run.</summary>
    public sealed record RecalcReport(
        IReadOnlyList<string> Updated,
        IReadOnlyList<string> Skipped)
    {
        /// <summary>Short summary listing calculated and skipped keys.</summary>
        public string Summary
        {
            get
            {
                // An empty Updated list still yields a sentence, so Summary is never an empty
                // string.
                string result = Updated.Count > 0
                    ? $"Calculated {string.Join(", ", Updated)}."
                    : "Nothing was calculated.";
                // Skipped keys follow a blank line, one "  - " bullet per line; with none skipped
                // the result is just the first sentence, e.g. "Calculated A, B."
                if (Skipped.Count > 0)
                    result += "\n\nSkipped:\n  - " + string.Join("\n  - ", Skipped);
                return result;
            }
        }
    }
}
