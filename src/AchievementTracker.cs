/*
 * Hooks the game's stat counters, store purchases, cooking and fish pickups with Harmony postfixes
 * and turns each event into progress on a named achievement, held on the local character's custom
 * data through AchievementRules. Every recorded change and every pin switch raises
 * TrackingChanged, which Init wires to SyncGoals. SyncGoals compares the ids already on the HUD
 * dock with the pins now saved, takes down released rows, adds new ones and, when a released goal
 * was finished, shows a timed completion row. Init must run before any of this takes effect, and
 * the teardown it registers with Ledger undoes the patches, the handler and the dock rows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    // Achievements that fill in from play instead of being ticked off in a list someone wrote. Each one is a number on the save,
    // advanced by Harmony hooks on the game's own stat counters, and pinned goals are shown on the HUD dock.
    public static class AchievementTracker
    {
        /// <summary>
        /// Null until Init runs and again after the Ledger teardown; Init checks it to refuse a
        /// second patching pass.
        /// </summary>
        private static Harmony _harmony;

        // The goal rows currently on the dock, in the order they were put there. Kept in memory rather than on the save.
        private static readonly List<string> ShownPins = new List<string>();

        /// <summary>
        /// Applied only through PatchAll(typeof(Patches)) in Init; each postfix runs after the
        /// patched game method has returned.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.IncrementStat))]
            private static void OnIncrementStat(PlayerStatType stat, float amount)
            {
                // The amount is passed on unchanged, so each distance stat adds whatever the game
                // reported to the same long_walk total; stats not listed here add nothing.
                switch (stat)
                {
                    case PlayerStatType.Tree:
                    case PlayerStatType.TreeTier0:
                    case PlayerStatType.Logs:
                        AchievementTracker.Record("timber", amount);
                        break;
                    case PlayerStatType.DistanceWalk:
                    case PlayerStatType.DistanceRun:
                    case PlayerStatType.DistanceSail:
                        AchievementTracker.Record("long_walk", amount);
                        break;
                    case PlayerStatType.MineHits:
                    case PlayerStatType.Mines:
                    case PlayerStatType.MineTier0:
                        AchievementTracker.Record("stonemason", amount);
                        break;
                    case PlayerStatType.HitsTakenEnemies:
                        AchievementTracker.Record("iron_will", amount);
                        break;
                }
            }

            // A kill is reported under its own creature name as well, which is what lets a Deer count towards a badge of its own.
            [HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.IncrementStatEnemy))]
            private static void OnIncrementStatEnemy(string name, float amount)
            {
                // Every reported kill adds to first_blood; the name test is a case-insensitive
                // substring match, so any creature name containing the word in any case also feeds
                // deer_slayer.
                AchievementTracker.Record("first_blood", amount);
                if (!string.IsNullOrEmpty(name) && name.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0)
                    AchievementTracker.Record("deer_slayer", amount);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.IncrementStatBuildPiecePlaced))]
            private static void OnIncrementStatBuildPiecePlaced(string name, float amount)
            {
                // Every placed piece counts towards home_sweet_home, whose goal is 1, so the first
                // placement finishes it; a name containing "stone" in any case also adds to
                // stonemason, which the mining stats feed too.
                AchievementTracker.Record("home_sweet_home", amount);
                if (!string.IsNullOrEmpty(name) &&
                    name.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0)
                    AchievementTracker.Record("stonemason", amount);
            }

            /// <summary>
            /// Counts one per call of the store's purchase method; the trader goal is 1, so the
            /// first call completes it.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
            private static void OnBuySelectedItem() => AchievementTracker.Record("trader", 1f);

            // Only a dish that is not the overcooked item counts, so burning food progresses nothing.
            [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "SpawnItem")]
            private static void OnCookSpawnItem(CookingStation __instance, string name)
            {
                // A station without an overcooked item passes null, and CountsAsCooked then
                // accepts any non-empty spawned name.
                ItemDrop burnt = __instance.m_overCookedItem;

                if (AchievementRules.CountsAsCooked(name, burnt != null ? burnt.name : null))
                    AchievementTracker.Record("cook", 1f);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Fish), nameof(Fish.Pickup))]
            private static void OnFishPickup() => AchievementTracker.Record("angler", 1f);

            // The pins are read off the local character's custom data, so the dock is rebuilt each time the local player is set.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            private static void PlayerChanged() => AchievementTracker.RestorePins();
        }

        // Fires whenever a pin is turned on or off or progress moves, so the tracked list on the HUD can repaint.
        public static event Action TrackingChanged;

        /// <summary>
        /// For example "timber" is tracked on the dock as "skills.ach.timber"; DoneKey shares the
        /// prefix, so no goal id can be "done" without sharing its dock key.
        /// </summary>
        private static string GoalKey(string id) => "skills.ach." + id;

        /// <summary>
        /// With no local player the list is empty.
        /// </summary>
        public static List<AchievementState> Tracked() { return AchievementRules.Tracked(Player.m_localPlayer?.m_customData); }

        // Pinning an achievement shows it in the tracked block; unpinning takes it back off, whatever its progress.
        public static void Track(string id, bool on)
        {
            // With no local player the null data makes SetPinned return at once, yet the event
            // still fires and SyncGoals, seeing no pins, takes every goal row off the dock.
            AchievementRules.SetPinned(Player.m_localPlayer?.m_customData, id, on);
            TrackingChanged?.Invoke();
        }

        public static void Init()
        {
            // After the Ledger teardown clears _harmony, a later Init patches and subscribes
            // again.
            if (_harmony != null) return;
            _harmony = new Harmony("modauthor.cyribex.skills.achievements");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "skills achievements");
            TrackingChanged += SyncGoals;
            // The teardown unhooks SyncGoals, removes every goal and completion row from the dock,
            // removes the patches and finally drops every remaining TrackingChanged subscriber.
            Ledger.Add("skills achievements tracker", () =>
            {
                TrackingChanged -= SyncGoals;
                ClearGoals();
                if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
                TrackingChanged = null;
            });
            // Puts pins already saved on the current character onto the dock at once instead of
            // waiting for the first event.
            SyncGoals();
        }

        // Runs when the local player changes: rows left on the dock would otherwise keep the previous character's goals on
        // screen, so they are all taken down and put back from the character now current.
        internal static void RestorePins()
        {
            SkillGainFeed.Reset();
            // ClearGoals empties ShownPins first, so the SyncGoals that follows finds nothing
            // released, announces nothing, and adds a row for each pin of the new character.
            ClearGoals();
            SyncGoals();
        }

        // Puts pinned goals onto the HUD dock and takes released ones off it. Each pin gets its own dock row, in pin order.
        //
        // A goal released because it was finished is announced: a shared row shows "<name> complete" for four seconds, timed
        // on the unscaled clock.
        private static void SyncGoals()
        {
            // Null with no local player; the rules calls below then treat it as no pins and no
            // progress.
            Dictionary<string, string> data = Player.m_localPlayer?.m_customData;
            // Must be taken from ShownPins before the loop below edits that list.
            List<string> finished = AchievementRules.Released(ShownPins, data);
            // For example with timber pinned at 499, recording 1 writes 500, SetProgress unpins
            // it, and here it comes back released and at its goal, so the line becomes timber's
            // complete text.
            string completedLine = AchievementRules.CompletedLine(finished, data);

            for (int i = 0; i < finished.Count; i++) { HudDock.Untrack(GoalKey(finished[i])); ShownPins.Remove(finished[i]); }

            // GetPinnedIds may rewrite the saved order key; rows are added in the saved pin order.
            List<string> pins = AchievementRules.GetPinnedIds(data);
            for (int i = 0; i < pins.Count; i++)
            {
                string id = pins[i];
                // Rows already shown stay where they are, so a new pin is appended after them
                // rather than sorted in.
                if (ShownPins.Contains(id)) continue;

                // The row gets a function rather than text, so GoalLine reads current progress
                // each time it is called.
                HudDock.Track(GoalKey(id), () => GoalLine(id));
                ShownPins.Add(id);
            }

            // With no finished goal the completion row, if any, keeps its old text and deadline.
            if (string.IsNullOrEmpty(completedLine)) return;
            _done = completedLine;
            // A later completion within the four seconds replaces the text and restarts the clock;
            // unscaled time keeps counting while the game's time scale is changed or zero.
            _doneUntil = Time.unscaledTime + AchievementRules.CompletionHold;
            // Stops a second dock entry under DoneKey when another goal finishes while the row
            // exists.
            if (_doneRow) return;
            HudDock.Track(DoneKey, DoneLine);
            _doneRow = true;
        }

        // An id that is no longer among the definitions gets an empty line.
        private static string GoalLine(string id)
        {
            // Find matches ids case-insensitively; with no local player the progress reads 0.
            AchievementDef def = AchievementRules.Find(id);
            return def == null ? "" : AchievementRules.TrackText(def, AchievementRules.GetProgress(Player.m_localPlayer?.m_customData, id));
        }

        // The completion row says nothing once its four seconds are up; the row itself stays until the goals are cleared.
        private const string DoneKey = "skills.ach.done";
        /// <summary>
        /// True while a dock entry under DoneKey exists; ClearGoals resets it.
        /// </summary>
        private static bool   _doneRow;
        private static string _done;
        /// <summary>
        /// Unscaled time at which the notice goes blank.
        /// </summary>
        private static float  _doneUntil;

        private static string DoneLine()
        {
            // Checked on every call, so the text disappears by itself once the deadline passes,
            // with no event needed.
            if (string.IsNullOrEmpty(_done) || Time.unscaledTime >= _doneUntil) return "";
            return _done;
        }

        private static void ClearGoals()
        {
            for (int i = 0; i < ShownPins.Count; i++) HudDock.Untrack(GoalKey(ShownPins[i]));
            ShownPins.Clear();
            if (_doneRow) HudDock.Untrack(DoneKey);
            _doneRow = false;
            _done = null;
        }

        // The boss count is recomputed from the defeated bosses rather than being counted up on its own.
        public static void SyncBosses()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;

            // SetProgress overwrites rather than adds, so repeated calls never inflate the count;
            // reaching 8 unpins forsaken_hunter like any other goal.
            int defeated = ProgressivePowers.Defeated();
            AchievementRules.SetProgress(p.m_customData, "forsaken_hunter", defeated);
            TrackingChanged?.Invoke();
        }

        // Progress is a float on the achievement, which is what lets one table carry both counts and distances.
        public static void Record(string id, float amount)
        {
            // Zero and negative amounts are dropped before anything is read, so no event fires for
            // them and progress only grows through here.
            if (amount <= 0f) return;
            Player p = Player.m_localPlayer;
            // Without a local player or its custom data the amount is lost, not held back for
            // later.
            if (p == null || p.m_customData == null) return;
            // AddProgress goes through SetProgress, which can unpin the goal; the event then lets
            // SyncGoals take the row down and announce it.
            AchievementRules.AddProgress(p.m_customData, id, amount);
            TrackingChanged?.Invoke();
        }
    }
}
