/*
 * Holds layout numbers and pure helpers for the achievement part of the skills screen: a
 * two-column category grid, height rules and category labels. Achievements gets states from
 * AchievementRules, drops any outside the chosen category and sorts what is left.
 * AchievementCategory maps ids to the fixed names in AchievementCategories, and CategoryText turns
 * those names into localized labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Skills
{
    public static class SkillsLayoutRules
    {
        /// <summary>
        /// These are the same action id and default binding that SkillsInventory.Init registers.
        /// </summary>
        public const string InventorySkillsAction = "skills.open";
        public const string InventorySkillsDefault = "None";
        public const int CategoryColumns = 2;
        public const float CategoryCardHeight = 32f;
        public const float CategoryGap = 2f;
        /// <summary>
        /// Each grid row is a 32 card plus a 2 gap, 34 in all.
        /// </summary>
        public const float CategoryRowHeight = CategoryCardHeight + CategoryGap;
        public const float CategoryBarInset = 10f;
        public const float CategoryBarBottom = 3f;
        public const float CategoryBarHeight = 3f;
        public const float TrackColumnWidth = 92f;
        public const float ProgressColumnWidth = 90f;
        public const float TextListWidth = 262f;

        public static int CategoryColumn(int index)
        {
            // Cards fill left, then right, so index 5 sits in column 1.
            return index % 2;
        }

        public static int CategoryRows(int count)
        {
            // Rows round up: 5 categories need 3 rows, and 6 also need 3.
            return (count + 1) / 2;
        }

        public static float CategoryGridHeight(int count)
        {
            // Example: 6 categories give 3 rows of 34, so 102 high.
            return CategoryRows(count) * CategoryRowHeight;
        }

        public static bool TrophyTileShowsIcon(bool collected)
        {
            return collected;
        }

        public static string CategoryMeta(int done, int total)
        {
            // Invariant culture keeps the counts as plain digits, e.g. "3 / 10".
            return done.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture);
        }

        public static float HostBodyHeight(float panelHeight)
        {
            // Panel height less 90, at least 240: 600 gives 510, 300 gives 240.
            return Math.Max(240f, panelHeight - ProgressColumnWidth);
        }

        public static float AchievementListHeight(float bodyHeight)
        {
            // Body height less 218, at least 100: 510 gives 292.
            return Math.Max(100f, bodyHeight - 218f);
        }

        public static readonly string[] AchievementCategories = { "Bosses", "Exploration", "Creatures", "Gathering", "Crafting & food", "Building" };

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
                // Names not listed here are shown as passed.
                default: return category;
            }
        }

        public static string AchievementCategory(string id)
        {
            switch (id)
            {
                case "forsaken_hunter": return "Bosses";
                case "iron_will": case "first_blood": case "deer_slayer": return "Creatures";
                case "timber": case "angler": case "stonemason": return "Gathering";
                case "cook": return "Crafting & food";
                case "home_sweet_home": return "Building";
                // Any id not listed falls into Exploration.
                default: return "Exploration";
            }
        }

        public static List<AchievementState> Achievements(IDictionary<string, string> data, AchievementTab filter, string category)
        {
            var states = AchievementRules.GetStates(data, filter);
            // A null or empty category keeps all states.
            if (!string.IsNullOrEmpty(category)) states.RemoveAll(s => AchievementCategory(s.Def.Id) != category);
            states.Sort((a, b) =>
            {
                // Unfinished entries come first because false sorts before true, then the higher
                // Fraction, then ordinal id order, so ties always sort the same way.
                var order = a.Done.CompareTo(b.Done);
                if (order != 0) return order;
                order = b.Fraction.CompareTo(a.Fraction);
                return order != 0 ? order : string.CompareOrdinal(a.Def.Id, b.Def.Id);
            });
            return states;
        }
    }
}
