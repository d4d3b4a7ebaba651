/*
 * Runs line tension on the local player's hooked fish and keeps their catch log. Each FixedUpdate
 * of an owned float with a catch advances a Line in Lines. A terrain linecast every half second
 * marks snags, FishingLoopRules.Tension moves the tension, and at 1 the fish is released and
 * counted as a failure. Catches take two steps: FishingFloat.Catch leaves a Receipt in Pending
 * keyed by the fish's ZDOID. A later pickup through Humanoid.Pickup or Fish.RPC_Pickup records it
 * in custom data only if the player's count of that item and quality rose. Build lists those
 * records in a strip tab, and both tables empty when the local player changes.
 */
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CyriBex.Skills
{
    /// <summary>Gives a hooked fish line tension that the player holds by blocking, shows bites
    /// and snags, and keeps a catch log of the fish the local player has landed.</summary>
    internal static class FishingLoop
    {
        /// <summary>
        /// Id of the catch log tab registered with KitHostStrip.
        /// </summary>
        internal const string TabId = "catch_log";

        /// <summary>
        /// Per-float tension state, dropped when the catch is gone, the tension breaks the line, or
        /// the float is destroyed.
        /// </summary>
        private static readonly Dictionary<FishingFloat, Line> Lines = new Dictionary<FishingFloat, Line>();
        /// <summary>
        /// Receipts waiting for a pickup, keyed by the fish's network id; emptied when it reaches
        /// 32 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, Receipt> Pending = new Dictionary<ZDOID, Receipt>();

        /// <summary>
        /// Tension runs 0 to 1; ProbeAt is when the next snag check may run; Bucket is the last
        /// shown fifth of tension, starting at -1 so the first step always shows.
        /// </summary>
        private sealed class Line
        {
            public float Tension;
            public float ProbeAt;
            public bool Snag;
            public int Bucket = -1;
        }

        /// <summary>
        /// Key is the custom-data key the catch counts under; Item and Quality select the stacks
        /// Count sums; Before holds that sum just before a pickup; Until is the Time.time after
        /// which the receipt is stale.
        /// </summary>
        private sealed class Receipt
        {
            public string Key;
            public string Item;
            public int Quality;
            public int Before;
            public float Until;
        }

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.fishing");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "fishing loop");
            // Build fills the tab, which is offered only while a local player exists.
            KitHostStrip.Register(TabId, Lang.T("skills.catch_log", "Catch log"), "fish", Build, null,
                () => Player.m_localPlayer != null, 290);
            // Empties both tables and removes this instance's patches.
            Ledger.Add("fishing loop", delegate
            {
                Lines.Clear();
                Pending.Clear();
                harmony.UnpatchSelf();
            });
        }

        /// <summary>How many of a thing, at one quality, the player carries. Read before a
        ///  pickup and again after, so only a pickup that adds to it counts as a catch.</summary>
        private static int Count(Humanoid player, Receipt receipt)
        {
            // Sums stacks whose shared name and quality both match, so other qualities never
            // count. Example: stacks of 2 and 3 at quality 1 give 5.
            int total = 0;
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item.m_shared.m_name == receipt.Item && item.m_quality == receipt.Quality)
                    total += item.m_stack;
            }
            return total;
        }

        /// <summary>
        /// Lists record keys in ordinal order, skipping unreadable records. The list is made before
        /// the player check, so with no player the tab is empty. A row shows the localized item
        /// name when the prefab resolves, otherwise the prefab name taken from the key.
        /// </summary>
        private static void Build(RectTransform body)
        {
            KitList list = Kit.List(body, Mathf.Max(200f, body.rect.height - 20f));
            Player player = Player.m_localPlayer;
            if (player == null) return;
            var keys = new List<string>(player.m_customData.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                if (!key.StartsWith(FishingLoopRules.CatchPrefix, StringComparison.Ordinal)) continue;
                int count;
                int best;
                if (!FishingLoopRules.Read(player.m_customData[key], out count, out best)) continue;
                GameObject prefab = ZNetScene.instance == null
                    ? null
                    : ZNetScene.instance.GetPrefab(key.Substring(FishingLoopRules.CatchPrefix.Length));
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                string item = drop == null
                    ? key.Substring(FishingLoopRules.CatchPrefix.Length)
                    : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                list.AddRow(item).Meta = Lang.T("skills.catch_record", "{0} · best {1}", count, best);
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
            [HarmonyPrefix]
            private static void Update(FishingFloat __instance)
            {
                // Only the float's network owner, and only for the local player's float, runs
                // tension; during an attack or a bow draw the update is skipped and tension holds.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner()) return;
                if (!ReferenceEquals(__instance.GetOwner(), Player.m_localPlayer)
                    || Player.m_localPlayer == null) return;
                if (Player.m_localPlayer.InAttack() || Player.m_localPlayer.IsDrawingBow()) return;

                Fish fish = __instance.GetCatch();
                // No catch means no line; dropping the entry resets tension for the next hook.
                if (fish == null) { Lines.Remove(__instance); return; }
                Line line;
                if (!Lines.TryGetValue(__instance, out line)) Lines[__instance] = line = new Line();

                // Blocking while HaveStamina(0f) holds counts as reeling for Tension.
                bool steady = Player.m_localPlayer.IsBlocking() && Player.m_localPlayer.HaveStamina(0f);
                if (Time.time >= line.ProbeAt)
                {
                    // Snag checks run at most every half second, and between checks the last
                    // result stands.
                    line.ProbeAt = Time.time + 0.5f;
                    // A line from the rod's tip to the float that passes through terrain is a snag.
                    Transform tip = __instance.GetRodTop(Player.m_localPlayer);
                    bool snag = tip != null && Physics.Linecast(tip.position, __instance.transform.position,
                        LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
                    // The snag message shows only when a snag begins, not on each probe that still
                    // finds one.
                    if (snag && !line.Snag) HudPickup.Show("skills.fishing.snag", Lang.T("skills.line_snag", "Snag"));
                    line.Snag = snag;
                }

                // A fish without an item drop counts as quality 1.
                int quality = fish.m_itemDrop == null ? 1 : fish.m_itemDrop.m_itemData.m_quality;
                // The step is Time.fixedDeltaTime because this runs before FixedUpdate.
                line.Tension = FishingLoopRules.Tension(line.Tension, Time.fixedDeltaTime,
                    steady, fish.IsEscaping() || line.Snag, quality,
                    Player.m_localPlayer.GetSkillFactor(global::Skills.SkillType.Fishing));
                // At full tension the float drops the catch, the fish is unhooked, a fishing
                // failure stat is added, the player is told, and the line state is dropped.
                if (line.Tension >= 1f)
                {
                    __instance.SetCatch(null);
                    fish.OnHooked(null);
                    Game.instance.IncrementPlayerStat(PlayerStatType.FishingFail, 1f, false);
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Lang.T("skills.line_lost", "Line tension lost the fish"));
                    Lines.Remove(__instance);
                    return;
                }

                // Tension is shown in fifths, so the message changes only on 20% steps. Example:
                // 0.47 is bucket 2 and shows "Tension 40%"; 0.55 is still bucket 2 and shows
                // nothing new; 0.61 moves to bucket 3 and shows 60%.
                int bucket = (int)(line.Tension * 5f);
                if (bucket == line.Bucket) return;
                line.Bucket = bucket;
                HudPickup.Show("skills.fishing.tension", Lang.T("skills.line_tension", "Tension {0}%", bucket * 20));
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.OnDestroy))]
            [HarmonyPostfix]
            private static void Destroyed(FishingFloat __instance)
            {
                // A destroyed float drops its line state.
                Lines.Remove(__instance);
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
            [HarmonyPrefix]
            private static void BeforeNibble(FishingFloat __instance, out float __state)
            {
                // The nibble time is captured so the postfix can tell whether this RPC changed it.
                __state = __instance.m_nibbleTime;
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
            [HarmonyPostfix]
            private static void Bite(FishingFloat __instance, bool correctBait, float __state)
            {
                // An unchanged nibble time means no nibble was registered, so no cue is given.
                if (__instance.m_nibbleTime == __state) return;
                // Only a correct-bait nibble with a nibbler on the local player's float shows
                // "Bite" and calls FishBite.Heard, which checks the fish bite toggle itself.
                if (Player.m_localPlayer != null && correctBait && __instance.m_nibbler != null
                    && ReferenceEquals(__instance.GetOwner(), Player.m_localPlayer))
                {
                    HudPickup.Show("skills.fishing.bite", Lang.T("skills.bite", "Bite"));
                    FishBite.Heard();
                }
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
            [HarmonyPrefix]
            private static void Catch(Fish fish, Character owner)
            {
                // Landing a fish for the local player only leaves a receipt; the count moves at
                // the later pickup.
                if (!ReferenceEquals(owner, Player.m_localPlayer) || fish == null) return;
                Remember(fish);
            }

            /// <summary>
            /// Used when no fresh receipt exists: true when FishingFloat.FindFloat gives a float
            /// the local player owns.
            /// </summary>
            private static bool LocalCatch(Fish fish)
            {
                FishingFloat flo = FishingFloat.FindFloat(fish);
                return flo != null && ReferenceEquals(flo.GetOwner(), Player.m_localPlayer);
            }

            /// <summary>
            /// Takes the item from the fish's own drop or else from its pickup item; without item
            /// data it remembers nothing and returns null. A second call for the same fish replaces
            /// its receipt.
            /// </summary>
            private static Receipt Remember(Fish fish)
            {
                ItemDrop drop = fish.m_itemDrop != null ? fish.m_itemDrop
                    : fish.m_pickupItem == null ? null : fish.m_pickupItem.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                ItemDrop.ItemData item = drop.m_itemData;
                // Reaching 32 waiting receipts drops them all, so the table stays bounded.
                if (Pending.Count >= 32) Pending.Clear();
                // Example: a fish whose prefab name is X is recorded under "mw.skills.catch.v1.X";
                // the receipt goes stale 30 seconds after this call.
                var receipt = new Receipt { Key = FishingLoopRules.CatchPrefix + Utils.GetPrefabName(fish.gameObject),
                    Item = item.m_shared.m_name, Quality = item.m_quality, Until = Time.time + 30f };
                Pending[fish.GetZDOID()] = receipt;
                return receipt;
            }

            // A fish the local player picks up counts as a catch when the pickup adds to the inventory.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyPrefix]
            private static void BeforePickup(Humanoid __instance, GameObject go, out Pickup __state)
            {
                // A default state leaves Receipt null, which tells AfterPickup to do nothing.
                __state = default(Pickup);
                if (__instance != Player.m_localPlayer || go == null) return;
                Fish catchFish = go.GetComponent<Fish>();
                if (catchFish == null) return;
                ZDOID id = catchFish.GetZDOID();
                Receipt receipt;
                bool pending = Pending.TryGetValue(id, out receipt);
                // A stale receipt is removed; the pickup can then count only if the fish is still
                // on the local player's float, through a receipt made for this pickup alone.
                bool fresh = pending && Time.time <= receipt.Until;
                bool provisional = false;
                if (!fresh)
                {
                    if (pending) Pending.Remove(id);
                    if (!FishingLoopRules.ArmProvisional(fresh, LocalCatch(catchFish))) return;
                    receipt = Remember(catchFish);
                    if (receipt == null) return;
                    provisional = true;
                }
                // The count before the pickup is stored on the receipt and compared in
                // AfterPickup.
                receipt.Before = Count(__instance, receipt);
                __state = new Pickup { Id = id, Receipt = receipt, Provisional = provisional };
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
            [HarmonyPostfix]
            private static void AfterPickup(Humanoid __instance, Pickup __state)
            {
                Receipt receipt = __state.Receipt;
                if (receipt == null) return;
                bool grew = Count(__instance, receipt) > receipt.Before;
                if (grew)
                {
                    // The receipt is consumed once; a later growing pickup for the same id finds
                    // nothing to remove and records nothing.
                    if (!Pending.Remove(__state.Id)) return;
                    Dictionary<string, string> data = Player.m_localPlayer.m_customData;
                    string previous;
                    data.TryGetValue(receipt.Key, out previous);
                    // Example: previous "4:2" with quality 3 gives "5:3"; no previous record gives
                    // "1:3".
                    data[receipt.Key] = FishingLoopRules.Record(previous, receipt.Quality);
                    return;
                }
                // A pickup that added nothing keeps a receipt from Catch for another try but drops
                // a provisional one.
                if (!FishingLoopRules.RetainPending(__state.Provisional, grew))
                    Pending.Remove(__state.Id);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            private static void Changed()
            {
                // A new local player starts with empty line and receipt tables.
                Lines.Clear();
                Pending.Clear();
            }

            // A fish picked up through its own RPC is counted the same way.
            [HarmonyPatch(typeof(Fish), nameof(Fish.RPC_Pickup))]
            [HarmonyPrefix]
            private static void LegacyBefore(Fish __instance, out Pickup __state)
            {
                // This path counts only a receipt from Catch that is still within its 30 seconds;
                // unlike BeforePickup it never makes a provisional one.
                __state = default(Pickup);
                Player player = Player.m_localPlayer;
                Receipt receipt;
                if (player == null || !Pending.TryGetValue(__instance.GetZDOID(), out receipt)) return;
                if (Time.time > receipt.Until) { Pending.Remove(__instance.GetZDOID()); return; }
                receipt.Before = Count(player, receipt);
                __state = new Pickup { Id = __instance.GetZDOID(), Receipt = receipt };
            }

            [HarmonyPatch(typeof(Fish), nameof(Fish.RPC_Pickup))]
            [HarmonyPostfix]
            private static void LegacyAfter(Pickup __state)
            {
                // Reuses AfterPickup with the local player, so counting and recording are shared
                // with the Humanoid path.
                if (Player.m_localPlayer != null) AfterPickup(Player.m_localPlayer, __state);
            }
        }

        /// <summary>
        /// Carries the fish id, its receipt and whether that receipt was made for this pickup alone
        /// from prefix to postfix through Harmony's __state.
        /// </summary>
        private struct Pickup
        {
            public ZDOID Id;
            public Receipt Receipt;
            public bool Provisional;
        }
    }

    public static class FishingLoopRules
    {
        /// <summary>
        /// Prefix of every catch record key in custom data; Build lists the keys that start with
        /// it.
        /// </summary>
        public const string CatchPrefix = "mw.skills.catch.v1.";

        /// <summary>A pickup with no fresh receipt is taken as a catch only when the fish is
        ///  hooked on the local player's float.</summary>
        public static bool ArmProvisional(bool waiting, bool hooked) { return !waiting && hooked; }

        /// <summary>A pending receipt survives a pickup that added nothing, unless it was made for
        ///  that pickup alone.</summary>
        public static bool RetainPending(bool provisional, bool grew) { return !provisional && !grew; }

        /// <summary>Line tension after a step: it falls while the player does not reel, rises while
        ///  the fish escapes or the line is snagged (faster for better fish, slower with skill), and
        ///  creeps up while reeling otherwise; kept between 0 and 1.</summary>
        public static float Tension(float held, float dt, bool reeling, bool escaping, int quality, float skill)
        {
            // A value that fails SkillPerkRules.Finite, or a step that is not positive, resets
            // tension to 0.
            if (!SkillPerkRules.Finite(held) || !SkillPerkRules.Finite(dt) || dt <= 0f) return 0f;
            quality = Math.Max(1, Math.Min(quality, 5));
            skill = SkillPerkRules.Finite(skill) ? Math.Max(0f, Math.Min(skill, 1f)) : 0f;
            // Example: reeling while a quality 3 fish escapes with skill 0.4 gives 0.2 × 1.3 × 0.8
            // = 0.208 per second. Not reeling gives -0.3, and calm reeling gives 0.025.
            float rate = !reeling ? -0.3f
                : escaping ? 0.2f * (1f + (quality - 1) * 0.15f) * (1f - skill * 0.5f)
                : 0.025f;
            // Each step counts at most 0.1 seconds, so one long frame moves tension by at most
            // 0.032 up or 0.03 down.
            return Math.Max(0f, Math.Min(1f, held + rate * Math.Min(dt, 0.1f)));
        }

        /// <summary>"count:quality" for one fish, count locale-fixed, capped at a million, quality at
        ///  one through a hundred.</summary>
        public static string Record(string previous, int quality)
        {
            // A quality outside 1 to 100, or an unreadable previous record, leaves the record as
            // it was.
            if (quality < 1 || quality > 100) return previous;
            int count = 0;
            int best = 0;
            if (!string.IsNullOrEmpty(previous) && !Read(previous, out count, out best)) return previous;
            return Math.Min(1000000, count + 1).ToString(CultureInfo.InvariantCulture) + ":"
                + Math.Max(best, quality).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only two plain digit fields, a count of 1 to a million and a best of 1 to 100;
        /// signs, spaces and extra colons fail. Example: "3:2" reads, while "3: 2" and "0:5" do
        /// not.
        /// </summary>
        public static bool Read(string text, out int count, out int best)
        {
            count = best = 0;
            if (text == null) return false;
            string[] parts = text.Split(':');
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out count)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out best)
                && count >= 1 && count <= 1000000 && best >= 1 && best <= 100;
        }
    }
}
