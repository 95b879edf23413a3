/*
 * Wraps a spec profile and its optional id, exposing display strings that are read from the
 * profile each time they are accessed, so they track later changes to it.
 */
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views
{
    public sealed class SpecProfileListItem
    {
        public SpecProfileListItem(SpecProfile profile, int? profileId)
        {
            Profile = profile;
            ProfileId = profileId;
        }

        public SpecProfile Profile { get; }

        public int? ProfileId { get; }

        public string Name => Profile.Name;

        public string Version => Profile.Version.ToString();

        public string Description => Profile.Description;

        /// <summary>
        /// The count is read on every access, so a profile holding 12 fields shows "12 fields".
        /// </summary>
        public string FieldCountLabel => $"{Profile.Fields.Count} fields";
    }
}
