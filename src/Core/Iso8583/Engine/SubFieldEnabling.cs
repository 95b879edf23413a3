using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Core.Iso8583.Engine
{
    /// <summary>
    /// Which sub-fields a message builds from, once a field composes a value up out of its parts.
    /// </summary>
    /// <remarks>
    /// A sub-field is kept where it has a structural role, where it is cut from its parent by a width it
    /// owns, or where it says something of its own - a written value, a generation method other than static,
    /// or an enabled child. <see cref="Reset"/> restores every sub-field before a message is built.
    /// </remarks>
    public static class SubFieldEnabling
    {
        /// <summary>Disables every sub-field the composition leaves to the built data element.</summary>
        public static void Prune(IEnumerable<IsoSubField> subFields)
        {
            foreach (var sub in subFields)
            {
                Prune(sub.SubFields);

                // Children are pruned first, so a parent's Contributes sees its children's updated
                // state.
                if (sub.AllowDE && !Keep(sub))
                    sub.AllowDE = false;
            }
        }

        /// <summary>Restores every sub-field, so a message built after a pruning draws what one would have drawn alone.</summary>
        public static void Reset(IEnumerable<IsoSubField> subFields)
        {
            foreach (var sub in subFields)
            {
                Reset(sub.SubFields);
                // Reset sets the state from Keep rather than to true, so it can also disable;
                // children go first for the same reason as Prune.
                sub.AllowDE = Keep(sub);
            }
        }

        /// <summary>Keeps the enabled state in step with the value typed into a sub-field and its ancestors.</summary>
        public static void ValueChanged(IsoSubField leaf)
        {
            leaf.AllowDE = Keep(leaf);

            // Each ancestor is reevaluated bottom-up because a parent counts as contributing only
            // while some child is enabled.
            for (var ancestor = leaf.ParentSubField; ancestor is not null; ancestor = ancestor.ParentSubField)
                ancestor.AllowDE = Keep(ancestor);
        }

        /// <summary>Whether this sub-field should be built with.</summary>
        public static bool Keep(IsoSubField sub)
        {
            // Structural roles, meaning every role but Element, are always kept whatever their
            // value.
            return sub.Role != SubFieldRole.Element
                   || IsPositional(sub)
                   || Contributes(sub);
        }

        /// <summary>
        /// Whether the sub-field says something the data element's own value does not - and so may refine it.
        /// </summary>
        private static bool Contributes(IsoSubField sub)
        {
            if (sub.IsParentField)
            {
                return sub.SubFields.Any(child => child.AllowDE);
            }

            // A whitespace-only value counts as empty, so only a non-static generator keeps such a
            // leaf.
            return !string.IsNullOrWhiteSpace(sub.Value) || sub.GenerateMethod != GenerationMethod.Static;
        }

        /// <summary>
        /// Whether the sub-field is cut from its parent's composed value by a width it owns.
        /// </summary>
        private static bool IsPositional(IsoSubField sub)
        {
            var parent = sub.ParentSubField;
            var composition = parent is null
                ? sub.ParentField?.EffectiveComposition ?? SubFieldComposition.Concat
                : parent.EffectiveComposition;

            return composition == SubFieldComposition.Fixed;
        }
    }
}
