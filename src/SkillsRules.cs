/*
 * Holds the layout numbers and decision rules behind the skills and achievements panel, computed
 * from plain inputs. SkillsLayoutRules sizes the category grid and lists, maps achievement ids to
 * categories, and filters and orders achievement states. SkillsPageRules decides whether a key
 * press shows the inventory, only switches its tab or is ignored. It also picks where focus lands
 * after a list rebuild and builds the owner key that tells a player or world change apart.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Skills;

/// Translation asset names, panel glyphs, and layout coordinates remain fixed here.
public static class SkillsLayoutRules
{
    public const string InventorySkillsAction = "skills.open";
    public const string InventorySkillsDefault = "None";
    public const int CategoryColumns = 2;
    public const float CategoryCardHeight = 32;
    public const float CategoryGap = 2;
    /// Card pitch plus its coloured underline.
    public const float CategoryRowHeight = CategoryCardHeight + CategoryGap;
    /// The visible progress rail sits along the card's own bottom stroke.
    public const float CategoryBarInset = 10;
    public const float CategoryBarBottom = 3;
    public const float CategoryBarHeight = 3;
    public const float TrackColumnWidth = 92;
    public const float ProgressColumnWidth = 90;
    public const float TextListWidth = 262;

    /// <summary>
    /// Cards fill the grid row by row, so index 3 lands in column 1 of row 1.
    /// </summary>
    public static int CategoryColumn(int index)
    {
        return index % CategoryColumns;
    }

    /// Smallest row count holding every category. The grid grows past its
    /// old one-row height once there are more categories than columns,
    /// so callers must reserve this much instead of an approximation.
    public static int CategoryRows(int count)
    {
        // Integer ceiling of count over the column count: 5 categories give (5 + 1) / 2 = 3 rows,
        // and 0 give 0.
        return (count + CategoryColumns - 1) / CategoryColumns;
    }

    /// Pixel height the category grid needs for a given category count.
    public static float CategoryGridHeight(int count)
    {
        // Example: 6 categories need 3 rows of 34 pixels, 102 in all.
        return CategoryRows(count) * CategoryRowHeight;
    }

    /// <summary>
    /// Uncollected trophies show no icon.
    /// </summary>
    public static bool TrophyTileShowsIcon(bool collected)
    {
        return collected;
    }

    /// Compact "done / total" trophy-summary fragment. Invariant culture so
    /// the column stays aligned under every locale's digit grouping.
    public static string CategoryMeta(int done, int total)
    {
        return done.ToString(System.Globalization.CultureInfo.InvariantCulture)
             + " / " + total.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// Vertical space the host body needs.
    public static float HostBodyHeight(float panelHeight)
    {
        // Panel height less 90, floored at 240: a 400-pixel panel gives 310 and a 300-pixel panel
        // gives 240.
        return Math.Max(240, panelHeight - ProgressColumnWidth);
    }

    /// Achievement rows fill the space the fixed controls above them do not
    /// use, so a taller window grows the list instead of leaving it at
    /// its old hard-coded height.
    public static float AchievementListHeight(float bodyHeight)
    {
        // 218 pixels go to the controls above the list; a 400-pixel body leaves 182, and any body
        // under 318 gets the 100-pixel floor.
        return Math.Max(100, bodyHeight - 218);
    }

    /// English display names for every achievement category. The stored
    /// category itself stays the English key, so this stays a pure
    /// presentation mapping rather than a second source of truth.
    public static string CategoryText(string category)
    {
        switch (category)
        {
            case "Bosses": return Lang.T("skills.bosses", "Bosses");
            case "Exploration": return Lang.T("skills.exploration", "Exploration");
            case "Creatures": return Lang.T("skills.creatures", "Creatures");
            case "Gathering": return Lang.T("skills.gathering", "Gathering");
            case "Crafting & food": return Lang.T("skills.crafting_food", "Crafting & food");
            case "Building": return Lang.T("skills.building", "Building");
            // Unknown categories are shown as their raw key.
            default: return category;
        }
    }

    /// Each achievement's objective category, derived from its id rather
    /// than stored on AchievementDef.
    public static string AchievementCategory(string id)
    {
        switch (id)
        {
            case "forsaken_hunter": return "Bosses";
            case "iron_will":
            case "first_blood":
            case "deer_slayer": return "Creatures";
            case "timber":
            case "angler":
            case "stonemason": return "Gathering";
            case "cook": return "Crafting & food";
            case "home_sweet_home": return "Building";
            // Any id not listed here falls into Exploration.
            default: return "Exploration";
        }
    }

    /// The achievement list under the tab filter and the category filter.
    /// They compose by intersection: an achievement shows only when both
    /// agree. With no category chosen only the tab filter applies.
    public static List<AchievementState> Achievements(
        IDictionary<string, string> data,
        AchievementTab filter,
        string category)
    {
        // The category filter removes entries from the list GetStates returned, before sorting.
        List<AchievementState> states = AchievementRules.GetStates(data, filter);
        if (!string.IsNullOrEmpty(category))
            states.RemoveAll(delegate(AchievementState state)
            {
                return AchievementCategory(state.Def.Id) != category;
            });
        // Completed last, then the ones closest to done first -- so the
        // achievement you are chasing is the first thing you see. Ties fall
        // back to a FIXED ordering, ordinal by id: equal-progress rows
        // otherwise swap places on every refresh.
        states.Sort(delegate(AchievementState a, AchievementState b)
        {
            // false sorts before true, so unfinished achievements come first; within each group a
            // higher Fraction comes first.
            int byDone = a.Done.CompareTo(b.Done);
            if (byDone != 0) return byDone;
            int byProgress = b.Fraction.CompareTo(a.Fraction);
            if (byProgress != 0) return byProgress;
            return string.CompareOrdinal(a.Def.Id, b.Def.Id);
        });
        return states;
    }

    /// Dropdown entries, in display order. Static on purpose: an
    /// achievement with a category nobody registered here simply never
    /// appears once that filter is active -- the list is curated, not
    /// discovered, and a typo'd category cannot break the rest.
    public static readonly string[] AchievementCategories = new string[]
    {
        "Bosses", "Exploration", "Creatures", "Gathering", "Crafting & food", "Building"
    };

}

public static class SkillsPageRules
{
    /// When the inventory owns the screen, only the tab is switched.
    public static InventoryOpen DecideOpen(bool ready, bool blocked, bool inventoryVisible)
    {
        // Readiness is checked first, then an open inventory, then the block, so an open inventory
        // switches tab even when a fresh open would be blocked.
        if (!ready) return InventoryOpen.Ignore;
        if (inventoryVisible) return InventoryOpen.TabOnly;
        return blocked ? InventoryOpen.Ignore : InventoryOpen.Show;
    }

    public static bool OpenBlocked(
        bool dead,
        bool cutscene,
        bool teleporting,
        bool menu,
        bool store,
        bool map,
        bool textViewer,
        bool freeFly,
        bool barber)
    {
        // Any one condition blocks a fresh open.
        return dead || cutscene || teleporting || menu || store || map || textViewer ||
            freeFly || barber;
    }

    public static FocusTarget RestoreFocus(string focusedId, IList<string> before, IList<string> after)
    {
        // With nothing focused there is no focus target; an id still present keeps focus;
        // otherwise the nearest surviving id after the old position is tried, then before it, and
        // failing that focus falls back to the control.
        if (focusedId == null) return new FocusTarget { Kind = FocusKind.None };
        if (after.Contains(focusedId)) return new FocusTarget { Kind = FocusKind.Toggle, Id = focusedId };
        int old = before.IndexOf(focusedId);
        if (old >= 0)
        {
            // Example: before a, b, c and after a, c with b focused gives c; with only a left it
            // scans back to a.
            for (int i = old + 1; i < before.Count; i++)
                if (after.Contains(before[i]))
                    return new FocusTarget { Kind = FocusKind.Toggle, Id = before[i] };
            for (int i = old - 1; i >= 0; i--)
                if (after.Contains(before[i]))
                    return new FocusTarget { Kind = FocusKind.Toggle, Id = before[i] };
        }
        // Also reached when the focused id was in neither list.
        return new FocusTarget { Kind = FocusKind.Control };
    }

    public static string Owner(long playerId, long worldUid)
    {
        // Player id 0 yields null; otherwise the key is the player id and world uid joined by a
        // colon.
        return playerId == 0 ? null : playerId.ToString() + ":" + worldUid;
    }

    public static bool IsNewOwner(string last, string current)
    {
        // Ordinal comparison, so two nulls count as the same owner, while null against any key
        // counts as new.
        return !string.Equals(last, current, StringComparison.Ordinal);
    }
}
