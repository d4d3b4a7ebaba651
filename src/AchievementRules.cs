/*
 * Defines the fixed achievement table and the rules for keeping achievement state in a
 * string-to-string dictionary: progress as invariant-culture numbers, pins as "true" or "false"
 * flags, and a comma-separated pin order key. SetPinned keeps at most three unfinished pins by
 * unflagging the oldest, SetProgress releases a pin once its goal is reached, and GetPinnedIds
 * rewrites the order key whenever it drifts from the flags. Released and CompletedLine let a
 * caller tell goals that were finished apart from goals merely unpinned, while TrackText and
 * FormatProgress build the HUD and window text. Export and Import copy only keys of these three
 * kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Skills
{
    // One row of the achievements window: a definition together with the progress and pin read off the save.
    public sealed class AchievementState
    {
        public AchievementDef Def      { get; set; }
        public float          Progress { get; set; }           // kills or metres, depending on the achievement
        /// <summary>
        /// Without a definition the goal falls back to 1, so such a state is done once progress
        /// reaches 1.
        /// </summary>
        public float          Goal     => Def == null ? 1f : Def.Goal;
        public bool           Done     => Progress >= Goal;
        public bool           Pinned   { get; set; }           // shown in the tracked block

        /// <summary>
        /// For example 6400 of 20000 gives 0.32; a goal of zero or less gives 0 instead of
        /// dividing.
        /// </summary>
        public float Fraction => Goal <= 0f ? 0f : Math.Min(1f, Math.Max(0f, Progress / Goal));
        public string FormattedProgress => AchievementRules.FormatProgress(Def, Progress);
    }

    // Pins, goals and progress as plain data, so there is one place these rules live.
    public static class AchievementRules
    {
        /// <summary>
        /// Table order is the order of the achievements window and the fallback order for flagged
        /// pins the order key does not name; the long_walk goal of 20000 is metres, shown as 20 km.
        /// </summary>
        public static readonly AchievementDef[] Definitions = {
            new AchievementDef("timber", "Timber!", 500f),
            new AchievementDef("forsaken_hunter", "Forsaken Hunter", 8f),
            new AchievementDef("long_walk", "Long Walk", 20000f, "km"),
            new AchievementDef("angler", "Angler", 50f),
            new AchievementDef("stonemason", "Stonemason", 400f),
            new AchievementDef("iron_will", "Iron Will", 100f),
            new AchievementDef("first_blood", "First Blood", 1f),
            new AchievementDef("deer_slayer", "Deer Slayer", 20f),
            new AchievementDef("home_sweet_home", "Home Sweet Home", 1f),
            new AchievementDef("trader", "Trader", 1f),
            new AchievementDef("cook", "Short Order Cook", 25f),
        };

        /// <summary>
        /// Enforced by eviction in SetPinned and again as a cap in Tracked.
        /// </summary>
        public const int MaxPinned = 3;

        // How long a finished goal is still shown on its own before the row is taken down.
        public const float CompletionHold = 4f;

        // A dish counts as cooked unless nothing was spawned or what was spawned is the overcooked item.
        public static bool CountsAsCooked(string spawned, string overcooked)
        {
            // Compared ordinally: a spawned name equal to the overcooked name gives false, while a
            // null overcooked name gives true for any non-empty dish.
            return !string.IsNullOrEmpty(spawned) && !string.Equals(spawned, overcooked, StringComparison.Ordinal);
        }

        // Progress and pins go in the character's own custom data.
        public const string ProgressPrefix = "mw.ach.p.";
        public const string PinnedPrefix = "mw.ach.pin.";

        /// <summary>
        /// A linear, case-insensitive scan of the table; null, empty and unknown ids give null,
        /// which callers treat as not a goal.
        /// </summary>
        public static AchievementDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            for (int i = 0; i < Definitions.Length; i++)
                if (string.Equals(Definitions[i].Id, id, StringComparison.OrdinalIgnoreCase)) return Definitions[i];

            return null;
        }

        /// <summary>
        /// A known id is appended in the table's spelling, so any casing reads the same key; an
        /// unknown id is appended as given.
        /// </summary>
        public static string KeyProgress(string id) { return ProgressPrefix + (Find(id)?.Id ?? id); }
        public static string KeyPinned(string id) { return PinnedPrefix + (Find(id)?.Id ?? id); }

        // The order the pins were made in, kept as its own key beside the pin flags.
        public const string PinOrderKey = "mw.ach.order";

        public static float GetProgress(IDictionary<string, string> customData, string id)
        {
            if (customData == null || string.IsNullOrEmpty(id)) return 0f;
            string raw;
            float value;
            // A missing key and text that does not parse in the invariant culture both read as 0,
            // so a damaged value restarts progress rather than throwing.
            if (customData.TryGetValue(KeyProgress(id), out raw) &&
                float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return 0f;
        }

        public static void SetProgress(IDictionary<string, string> customData, string id, float value)
        {
            if (customData == null || string.IsNullOrEmpty(id)) return;

            AchievementDef def = Find(id);
            // An unknown id still has its value stored and is checked against a goal of 1, though
            // its SetPinned call then does nothing.
            float goal = def != null ? def.Goal : 1f;
            // Negative values become 0, and the write keeps at most two decimals, so a small delta
            // can round away: 10 plus 0.004 is written back as "10".
            float clamped = Math.Max(0f, value);

            customData[KeyProgress(id)] = clamped.ToString("0.##", CultureInfo.InvariantCulture);

            // Finishing one releases its own pin, so the three slots only ever hold work still in hand. AddProgress goes
            // through here too, so a goal reached by play gives up its slot at once.
            if (clamped >= goal) SetPinned(customData, id, false);
        }

        public static float AddProgress(IDictionary<string, string> customData, string id, float delta)
        {
            // Only positive deltas are applied; the returned sum is the unrounded one and can
            // differ from the two-decimal text stored.
            if (customData == null || string.IsNullOrEmpty(id) || delta <= 0f) return 0f;
            float next = GetProgress(customData, id) + delta;
            SetProgress(customData, id, next);
            return next;
        }

        public static bool IsPinned(IDictionary<string, string> customData, string id)
        {
            if (customData == null || string.IsNullOrEmpty(id)) return false;
            string raw;
            // Only the text "true" in any case counts as pinned; a missing key or any other value
            // is unpinned.
            return customData.TryGetValue(KeyPinned(id), out raw) &&
                   string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        // Returns false for an unknown id and for pinning a goal that is already reached - that one is unpinned instead.
        // When the three slots are full, the oldest pins are taken off to make room for the new one.
        public static bool SetPinned(IDictionary<string, string> customData, string id, bool pinned)
        {
            if (customData == null || string.IsNullOrEmpty(id)) return false;

            AchievementDef def = Find(id);
            if (def == null) return false;
            // Keys use the table's spelling of the id, so "Timber" and "timber" pin the same
            // entry.
            id = def.Id;

            if (!pinned)
            {
                // Unpinning writes an explicit "false" rather than deleting the key, then rebuilds
                // the order from the flags so the id drops out of it.
                customData[KeyPinned(id)] = "false";
                WriteOrder(customData, ActivePins(customData));
                return true;
            }

            // A finished goal cannot be pinned: its flag is cleared and the order rebuilt as for
            // an unpin, but false tells the caller the pin was refused.
            if (GetProgress(customData, id) >= def.Goal) { customData[KeyPinned(id)] = "false"; WriteOrder(customData, ActivePins(customData)); return false; }

            // A goal already pinned keeps its place in the order.
            if (IsPinned(customData, id)) return true;

            // Eviction follows the saved order: with a, b and c pinned in that order, pinning d
            // flags a false and stores the order b,c,d; the loop also clears several when more
            // than three flags were set.
            List<string> current = ActivePins(customData);
            while (current.Count >= MaxPinned)
            {
                string oldest = current[0];
                customData[KeyPinned(oldest)] = "false";
                current.RemoveAt(0);
            }

            customData[KeyPinned(id)] = "true";
            current.Add(id);
            WriteOrder(customData, current);
            return true;
        }

        // Toggles the pin and hands back what the row ended up as, so the caller can repaint without reading the customData
        // again. A finished goal asked to be pinned stays off.
        public static bool TogglePin(IDictionary<string, string> customData, string id)
        {
            bool pinned = IsPinned(customData, id);
            SetPinned(customData, id, !pinned);
            // Read back from the data, because SetPinned's result says whether the call was
            // accepted, not which flag ended up stored.
            return IsPinned(customData, id);
        }

        // The pins still wanted, in pin order. When the saved order no longer matches, it is rewritten so the next reader
        // sees the same list.
        public static List<string> GetPinnedIds(IDictionary<string, string> customData)
        {
            List<string> ids = ActivePins(customData);

            // The comparison is ordinal and positional, so a case or order difference in the
            // stored key triggers a rewrite; with no pins WriteOrder deletes the key.
            if (customData != null && !SameOrder(ReadOrder(customData), ids)) WriteOrder(customData, ids);
            return ids;
        }

        // The ids that were shown before and are no longer pinned now.
        public static List<string> Released(IList<string> pinnedBefore, IDictionary<string, string> customData)
        {
            // Reading the pins here can also rewrite the order key, through GetPinnedIds.
            HashSet<string> now = new HashSet<string>(GetPinnedIds(customData), StringComparer.OrdinalIgnoreCase);
            List<string> released = new List<string>();
            if (pinnedBefore == null) return released;
            for (int i = 0; i < pinnedBefore.Count; i++)
            {
                string id = pinnedBefore[i];
                if (!string.IsNullOrEmpty(id) && !now.Contains(id)) released.Add(id);
            }
            return released;
        }

        // The completion line for the last released pin that was finished rather than unpinned, or null when none of them
        // were - taking a pin off is not a claim that the goal got done.
        public static string CompletedLine(IList<string> released, IDictionary<string, string> customData)
        {
            string line = null;
            if (released == null) return null;
            for (int i = 0; i < released.Count; i++)
            {
                AchievementDef def = Find(released[i]);
                // Progress is checked again so that unpinning an unfinished goal gives nothing;
                // with timber and angler both released and both finished, angler's text wins
                // because it comes later, and passing the goal as progress makes TrackText take
                // its complete branch.
                if (def != null && GetProgress(customData, def.Id) >= def.Goal) line = TrackText(def, def.Goal);
            }
            return line;
        }

        // The whole line for a goal, progress included - it is what both the tracked block and the completion line say.
        public static string TrackText(AchievementDef def, float progress)
        {
            if (def == null) return "";
            // At or past the goal the line is only the localized complete text around the shown
            // name, with no figures.
            if (progress >= def.Goal) return Lang.T("skills.complete", "{0} complete", def.Shown ?? "");
            string bar = FormatProgress(def, progress);
            // For example timber at 12 gives its shown name, two spaces and "12 / 500".
            return string.IsNullOrEmpty(bar) ? (def.Shown ?? "") : def.Shown + "  " + bar;
        }

        // Every flagged id that still names a real goal and is not yet reached, in pin order. The saved order leads and any
        // flagged goal the order does not name yet follows it, in definition order. Nothing is erased here.
        private static List<string> ActivePins(IDictionary<string, string> customData)
        {
            List<string> ids = new List<string>();
            if (customData == null) return ids;

            // The first loop adds every named table id to kept, even unflagged or finished ones,
            // so a repeated id in the order key is used once and the second loop never re-adds an
            // id the order already named.
            HashSet<string> kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> order = ReadOrder(customData);
            for (int i = 0; i < order.Count; i++)
            {
                AchievementDef def = Find(order[i]);
                if (def != null && kept.Add(def.Id) && IsPinned(customData, def.Id) && GetProgress(customData, def.Id) < def.Goal)
                    ids.Add(def.Id);
            }
            // For example flags set on cook and timber with the order key "cook" give [cook,
            // timber]: cook from the order, timber appended in table order.
            for (int i = 0; i < Definitions.Length; i++)
            {
                string id = Definitions[i].Id;
                if (kept.Add(id) && IsPinned(customData, id) && GetProgress(customData, id) < Definitions[i].Goal) ids.Add(id);
            }
            return ids;
        }

        private static List<string> ReadOrder(IDictionary<string, string> customData)
        {
            List<string> ids = new List<string>();
            string raw;
            // A missing or empty key gives an empty list; spaces around ids are trimmed and empty
            // pieces skipped, so "a, ,b" reads as [a, b].
            if (customData == null || !customData.TryGetValue(PinOrderKey, out raw) || string.IsNullOrEmpty(raw)) return ids;
            string[] split = raw.Split(',');
            for (int i = 0; i < split.Length; i++)
            {
                string id = split[i].Trim();
                if (id.Length > 0) ids.Add(id);
            }
            return ids;
        }

        private static void WriteOrder(IDictionary<string, string> customData, IList<string> ids)
        {
            if (customData == null) return;
            // An empty list removes the key entirely rather than storing an empty string.
            if (ids == null || ids.Count == 0) { customData.Remove(PinOrderKey); return; }
            customData[PinOrderKey] = string.Join(",", ids);
        }

        private static bool SameOrder(IList<string> stored, IList<string> pins)
        {
            if (stored == null || pins == null || stored.Count != pins.Count) return false;
            for (int i = 0; i < pins.Count; i++) if (!string.Equals(stored[i], pins[i], StringComparison.Ordinal)) return false;
            return true;
        }


        public static int PinnedCount(IDictionary<string, string> customData)
        {
            // Goes through GetPinnedIds, so counting can also rewrite the order key.
            return GetPinnedIds(customData).Count;
        }

        public static int DoneCount(IDictionary<string, string> customData)
        {
            if (customData == null) return 0;
            int done = 0;
            // Counts every table entry at or past its goal from stored progress, pinned or not.
            for (int i = 0; i < Definitions.Length; i++)
            {
                float progress = GetProgress(customData, Definitions[i].Id);
                if (progress >= Definitions[i].Goal) done++;
            }
            return done;
        }

        // "12 / 20" or "6.4 / 20 km", with no number at all for something already reached - repeating a figure next to a full
        // bar says the same thing twice. Distances are stored in metres.
        public static string FormatProgress(AchievementDef def, float progress)
        {
            if (def == null) return "";
            if (progress >= def.Goal) return "";

            if (string.Equals(def.Unit, "km", StringComparison.OrdinalIgnoreCase))
            {
                // For example 6400 metres gives "6.4 / 20 km", with one decimal for the progress,
                // floored like the counts, and none for the goal; the unit test is case-insensitive.
                float km = (float)Math.Floor(progress / 100f) / 10f;
                float goal = def.Goal / 1000f;
                return km.ToString("0.#", CultureInfo.InvariantCulture) + " / "
                    + goal.ToString("0", CultureInfo.InvariantCulture) + " km";
            }

            // Counts are floored, so 12.9 shows as 12 rather than rounding up to a figure not yet
            // reached.
            return Math.Floor(progress).ToString("0", CultureInfo.InvariantCulture) + " / " + def.Goal.ToString("0", CultureInfo.InvariantCulture);
        }

        public static AchievementState GetState(IDictionary<string, string> customData, AchievementDef def)
        {
            if (def == null) return null;
            float progress = GetProgress(customData, def.Id);
            // Pinned is the raw flag, not checked against progress, which is why the filters below
            // also look at Done.
            return new AchievementState { Def = def, Progress = progress, Pinned = IsPinned(customData, def.Id) };
        }

        public static List<AchievementState> GetStates(IDictionary<string, string> customData, AchievementTab tab = AchievementTab.All)
        {
            List<AchievementState> list = new List<AchievementState>();
            for (int i = 0; i < Definitions.Length; i++)
            {
                AchievementState state = GetState(customData, Definitions[i]);
                // All keeps every entry; Tracked needs a set flag and an unfinished goal,
                // regardless of the saved order.
                if (tab == AchievementTab.Active && state.Done) continue;
                if (tab == AchievementTab.Done && !state.Done) continue;
                if (tab == AchievementTab.Tracked && (state.Done || !state.Pinned)) continue;
                list.Add(state);
            }
            return list;
        }

        // What actually appears in the tracked block, in pin order, dropping anything whose goal has since been met.
        public static List<AchievementState> Tracked(IDictionary<string, string> customData)
        {
            List<AchievementState> shown = new List<AchievementState>();
            List<string> ids = GetPinnedIds(customData);
            for (int i = 0; i < ids.Count; i++)
            {
                AchievementState state = GetState(customData, Find(ids[i]));
                if (state == null || state.Done || !state.Pinned) continue;
                shown.Add(state);
                // Caps the list even when more than three flags are set in the data.
                if (shown.Count >= MaxPinned) break;
            }
            return shown;
        }

        public static Dictionary<string, string> Export(IDictionary<string, string> customData)
        {
            Dictionary<string, string> exported = new Dictionary<string, string>(StringComparer.Ordinal);
            if (customData == null) return exported;

            foreach (KeyValuePair<string, string> entry in customData)
            {
                // Only the three kinds of achievement key are copied, by exact prefix or exact
                // key, so other custom-data entries stay behind.
                if (entry.Key.StartsWith(ProgressPrefix, StringComparison.Ordinal) ||
                    entry.Key.StartsWith(PinnedPrefix, StringComparison.Ordinal) ||
                    entry.Key == PinOrderKey)
                    exported[entry.Key] = entry.Value;
            }
            return exported;
        }

        public static void Import(IDictionary<string, string> target, IDictionary<string, string> source)
        {
            if (target == null || source == null) return;

            foreach (KeyValuePair<string, string> entry in source)
            {
                // Overwrites matching keys in the target but deletes none, so an entry present
                // only in the target survives the import.
                if (entry.Key.StartsWith(ProgressPrefix, StringComparison.Ordinal) ||
                    entry.Key.StartsWith(PinnedPrefix, StringComparison.Ordinal) ||
                    entry.Key == PinOrderKey)
                    target[entry.Key] = entry.Value;
            }
        }
    }
}
