/*
 * Turns a stored CardProfile into a flat row for the editor's list, keeping its Id, name, masked
 * PAN and description.
 */
using GalmeVik.Data.Models;

namespace GalmeVik.Views
{
    /// <summary>Card profile row shown in the editor's list.</summary>
    public sealed class CardProfileListItem
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string PanMasked { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;

        /// <summary>
        /// Builds the row by copying the four fields straight across, with no formatting or checks.
        /// </summary>
        public static CardProfileListItem FromEntity(CardProfile profile) => new()
        {
            Id = profile.Id,
            Name = profile.Name,
            PanMasked = profile.PanMasked,
            Description = profile.Description,
        };
    }
}
