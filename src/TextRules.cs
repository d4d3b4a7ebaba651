using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Skills
{
    /// <summary>A text the player has read. String-only, so it can be ranked without the game loaded.</summary>
    public sealed class DiscoveredText
    {
        public string Id;
        public string Title;
        public string Body;
        public TextKind Kind;
    }

    /// <summary>How a read text is classified, and how the Texts page is fetched, filtered and grouped.</summary>
    public static class TextRules
    {
        /// <summary>Remember what this text is, so a runestone still opened years later is a runestone.</summary>
        public const string KindPrefix = "mw.text.kind.";

        /// <summary>Remember where a runestone had been found: one key per world, so worlds never collide.</summary>
        public const string LocationPrefix = "mw.text.location.";

        /// <summary>Keeps a learned dream after the client restarts.</summary>
        public const string DreamPrefix = "mw.text.dream.";

        /// <summary>The order the groups reads in.</summary>
        public static readonly TextKind[] GroupOrder = { TextKind.Runestone, TextKind.Hugin, TextKind.Dream };

        /// <summary>A runestone's title carries control bytes the renderer does not draw.</summary>
        public static string CleanLabel(string label)
        {
            // Only U+0016 is removed; a null label becomes an empty string.
            return (label ?? "").Replace("\u0016", "");
        }

        public static string Group(TextKind kind)
        {
            switch (kind)
            {
                case TextKind.Runestone: return Lang.T("skills.runestones", "Runestones");
                case TextKind.Hugin:     return Lang.T("skills.hugin", "Hugin");
                case TextKind.Dream:     return Lang.T("skills.dreams", "Dreams");
                // Other, and any value not listed above, falls under the generic Texts heading.
                default:                 return Lang.T("skills.texts", "Texts");
            }
        }

        public static TextKind Kind(
            IDictionary<string, string> data, string label, IEnumerable<string> tutorialLabels)
        {
            var clean = CleanLabel(label);
            string stored;
            TextKind kind;
            // A stored kind wins only if it names a defined member. Enum.TryParse also accepts
            // numbers such as "42" that are not one.
            if (data != null && data.TryGetValue(KindPrefix + clean, out stored)
                && Enum.TryParse(stored, out kind) && Enum.IsDefined(typeof(TextKind), kind))
            {
                return kind;
            }

            // Labels are compared cleaned on both sides. A text with no stored kind and no
            // tutorial match is Other.
            if (tutorialLabels == null || !tutorialLabels.Any(l => CleanLabel(l) == clean))
            {
                return TextKind.Other;
            }

            return TextKind.Hugin;
        }

        /// <summary>
        /// Filters, then sorts by group and title. The id is the final, decisive
        /// tiebreak, so two texts sharing a title never swap between calls.
        /// </summary>
        public static List<DiscoveredText> Filter(IEnumerable<DiscoveredText> entries, string query)
        {
            query = (query ?? "").Trim();
            // An empty or blank query keeps every non-null entry. Groups are ordered by the enum's
            // numeric value.
            return (entries ?? Enumerable.Empty<DiscoveredText>())
                .Where(e => e != null
                    && (query.Length == 0 || Contains(e.Title, query) || Contains(e.Body, query)))
                .OrderBy(e => e.Kind)
                .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Id, StringComparer.Ordinal)
                .ToList();
        }

        private static bool Contains(string value, string query)
        {
            return (value ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string LocationKey(string label, long world)
        {
            // World 42 and label "Stone" give "mw.text.location.42:Stone".
            return LocationPrefix + world.ToString(CultureInfo.InvariantCulture) + ":" + CleanLabel(label);
        }

        public static void SaveLocation(
            IDictionary<string, string> data, string label, long world, float x, float y, float z)
        {
            // Nothing is written for an empty label or a non-finite coordinate, so an earlier
            // location stays as it was.
            if (data == null || string.IsNullOrEmpty(CleanLabel(label))
                || !Finite(x) || !Finite(y) || !Finite(z))
            {
                return;
            }

            // "R" round-trips each float, and the invariant culture keeps '.' as the decimal mark,
            // so ';' never appears inside a number. Example: "1.5;30;-2.25".
            data[LocationKey(label, world)] =
                x.ToString("R", CultureInfo.InvariantCulture) + ";"
                + y.ToString("R", CultureInfo.InvariantCulture) + ";"
                + z.ToString("R", CultureInfo.InvariantCulture);
        }

        public static bool TryLocation(
            IDictionary<string, string> data, string label, long world,
            out float x, out float y, out float z)
        {
            x = y = z = 0f;
            string stored;
            if (data == null || !data.TryGetValue(LocationKey(label, world), out stored) || stored == null)
            {
                return false;
            }

            // If a later part fails to parse, earlier outputs keep their parsed values; only the
            // return value says they are usable.
            var parts = stored.Split(';');
            // Exactly three parts are required. A parsed NaN or Infinity is rejected like a
            // missing entry.
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                && Finite(x) && Finite(y) && Finite(z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
