/*
 * Manages the local player's fishing through Harmony patches on the game's fishing types. While a
 * fish is hooked, the float's fixed update builds line tension and lets the fish go once tension
 * reaches 1. A catch is remembered as a receipt keyed by the fish's network id. When a pickup
 * makes the inventory grow, the receipt becomes a count and best-quality record in the player's
 * custom data, and the catch log strip lists those records. LegacyAttunement reads orphaned config
 * entries to find which boss powers were switched off under old settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Skills
{
    internal static class FishingLoop
    {
        /// <summary>Per-float line state: tension, snag probe timing and the last shown tension step.</summary>
        private sealed class Line { public float Tension; public float ProbeAt; public bool Snag; public int Bucket = -1; }
        /// <summary>
        /// Keyed by float instance; entries leave when the catch is gone, the line breaks, the
        /// float is destroyed or the local player changes.
        /// </summary>
        private static readonly Dictionary<FishingFloat, Line> Lines = new Dictionary<FishingFloat, Line>();

        /// <summary>A remembered catch awaiting pickup; it expires after a short window.</summary>
        private sealed class Receipt { public string Key, Item; public int Quality, Before; public float Until; }
        /// <summary>
        /// Keyed by the fish's ZDOID, so a later pickup of the same fish object can find its
        /// receipt.
        /// </summary>
        private static readonly Dictionary<ZDOID, Receipt> Pending = new Dictionary<ZDOID, Receipt>();

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.fishing");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "fishing loop");
            KitHostStrip.Register("catch_log", Lang.T("skills.catch_log", "Catch log"), "fish", Build,
                null, () => Player.m_localPlayer != null, 290);
            // The teardown clears both tables and removes every patch this harmony instance
            // applied.
            Ledger.Add("fishing loop", () => { Lines.Clear(); Pending.Clear(); harmony.UnpatchSelf(); });
        }

        /// <summary>A fish can arrive as an ItemDrop or PickupItem; pickup can also be disabled. Count the inventory
        /// delta instead of trusting humanoid RPC side effects or a missing ItemDrop projection.</summary>
        private static int Count(Humanoid player, Receipt receipt)
        {
            // Sums stacks whose name and quality match the receipt; pickup code compares this
            // total before and after to tell whether the fish reached the inventory.
            int count = 0;
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == receipt.Item && item.m_quality == receipt.Quality) count += item.m_stack;
            return count;
        }

        private static void Build(RectTransform body)
        {
            // The list is at least 200 high, even in a small body.
            var list = Kit.List(body, Mathf.Max(200f, body.rect.height - 20f));
            var player = Player.m_localPlayer;
            if (player == null) return;
            var keys = new List<string>(player.m_customData.Keys);
            // Ordinal sort keeps row order stable between builds.
            keys.Sort(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                int count, best;
                // Skips keys without the catch prefix and values that fail Read's range checks.
                if (!key.StartsWith(FishingLoopRules.CatchPrefix, StringComparison.Ordinal) ||
                    !FishingLoopRules.Read(player.m_customData[key], out count, out best)) continue;
                var prefab = ZNetScene.instance?.GetPrefab(key.Substring(FishingLoopRules.CatchPrefix.Length));
                var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // Falls back to the raw prefab name when the prefab or its ItemDrop cannot be
                // found.
                var name = item == null ? key.Substring(FishingLoopRules.CatchPrefix.Length) : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                // Meta shows the catch count, then the best quality caught, for example "4 · best
                // 3".
                list.AddRow(name).Meta = Lang.T("skills.catch_record", "{0} · best {1}", count, best);
            }
        }

        private static class Patches
        {
            /// <summary>Owner-side line tension while a fish is hooked.</summary>
            [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
            [HarmonyPrefix]
            private static void Update(FishingFloat __instance)
            {
                // Only the owning local player's float is processed; other peers' floats are left
                // to them.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() ||
                    __instance.GetOwner() != Player.m_localPlayer || Player.m_localPlayer == null) return;
                // Keep the charge while attacking or drawing a bow.
                if (Player.m_localPlayer.InAttack() || Player.m_localPlayer.IsDrawingBow()) return;
                var fish = __instance.GetCatch();
                // Dropping the state here means the next hook starts from zero tension.
                if (fish == null) { Lines.Remove(__instance); return; }
                Line line;
                if (!Lines.TryGetValue(__instance, out line)) Lines[__instance] = line = new Line();
                // Reeling means blocking with stamina left; otherwise Tension eases at 0.30 per
                // second.
                bool reeling = Player.m_localPlayer.IsBlocking() && Player.m_localPlayer.HaveStamina();
                // Two probes per second is ample for a ray from one transform to another and avoids a
                // per-frame cast. Terrain between rod and float counts as a snag.
                if (Time.time >= line.ProbeAt)
                {
                    // ProbeAt starts at 0, so the first tick probes at once.
                    line.ProbeAt = Time.time + 0.5f;
                    var rod = __instance.GetRodTop(Player.m_localPlayer);
                    bool terrain = rod != null && Physics.Linecast(rod.position, __instance.transform.position,
                        LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
                    // The snag notice appears only on the change from clear to snagged.
                    if (terrain && !line.Snag) HudPickup.Show("skills.fishing.snag", Lang.T("skills.line_snag", "Snag"));
                    line.Snag = terrain;
                }
                int quality = fish.m_itemDrop == null ? 1 : fish.m_itemDrop.m_itemData.m_quality;
                // Escaping or snagged, quality 3 and skill factor 0.5 give 0.20 × 1.30 × 0.75 =
                // 0.195 per second. Each step is capped at 0.1 s of time, so tension rises from 0
                // to 1 in about 5.1 s.
                line.Tension = FishingLoopRules.Tension(line.Tension, Time.fixedDeltaTime,
                    reeling, fish.IsEscaping() || line.Snag, quality,
                    Player.m_localPlayer.GetSkillFactor(global::Skills.SkillType.Fishing));
                // Tension is clamped to 1, so this fires exactly when the clamp is reached.
                if (line.Tension >= 1f)
                {
                    // Release the fish.
                    __instance.SetCatch(null);
                    // Unhooks the fish as well as clearing the float's catch, and counts the
                    // attempt as a failed fishing stat.
                    fish.OnHooked(null);
                    Game.instance.IncrementPlayerStat(PlayerStatType.FishingFailed);
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Lang.T("skills.line_lost", "Line tension lost the fish"));
                    Lines.Remove(__instance);
                    return;
                }
                // Steps of 0.2: tension 0.45 gives bucket 2, shown as 40%. Bucket starts at -1, so
                // the first value is always shown.
                int bucket = (int)(line.Tension * 5f);
                if (bucket == line.Bucket) return;
                line.Bucket = bucket;
                HudPickup.Show("skills.fishing.tension", Lang.T("skills.line_tension", "Tension {0}%", bucket * 20));
            }

            [HarmonyPatch(typeof(FishingFloat), "OnDestroy")]
            [HarmonyPostfix]
            private static void Destroyed(FishingFloat __instance) { Lines.Remove(__instance); }

            /// <summary>Remember the nibble time to tell whether vanilla accepted the bite.</summary>
            [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
            [HarmonyPrefix]
            private static void BeforeNibble(FishingFloat __instance, out float __state) { __state = __instance.m_nibbleTime; }

            [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
            [HarmonyPostfix]
            private static void Bite(FishingFloat __instance, bool correctBait, float __state)
            {
                // __state holds the nibble time from before the call, so an unchanged time means
                // vanilla rejected the bite.
                if (__instance.m_nibbleTime == __state) return; // vanilla ignores distant or stale RPCs
                if (Player.m_localPlayer != null && correctBait && __instance.m_nibbler != null &&
                    __instance.GetOwner() == Player.m_localPlayer) HudPickup.Show("skills.fishing.bite", Lang.T("skills.bite", "Bite"));
            }

            /// <summary>Only catches by the local player are remembered.</summary>
            [HarmonyPatch(typeof(FishingFloat), "Catch")]
            [HarmonyPrefix]
            private static void Catch(Fish fish, Character owner)
            {
                if (owner != Player.m_localPlayer || fish == null) return;
                Remember(fish);
            }

            private static bool LocalCatch(Fish fish)
            {
                // Lets a pickup arm a receipt for a fish still on the local player's line when no
                // catch receipt was recorded.
                var floatObject = FishingFloat.FindFloat(fish);
                return floatObject != null && floatObject.GetOwner() == Player.m_localPlayer;
            }

            private static Receipt Remember(Fish fish)
            {
                var drop = fish.m_itemDrop != null ? fish.m_itemDrop
                    : fish.m_pickupItem == null ? null : fish.m_pickupItem.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                var item = drop.m_itemData;
                // At 32 receipts the whole table is emptied instead of evicting one entry.
                if (Pending.Count >= 32) Pending.Clear();
                var receipt = new Receipt { Key = FishingLoopRules.CatchPrefix + Utils.GetPrefabName(fish.gameObject),
                    Item = item.m_shared.m_name, Quality = item.m_quality, Until = Time.time + 30f };
                Pending[fish.GetZDOID()] = receipt;
                return receipt;
            }

            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyPrefix]
            private static void BeforePickup(Humanoid __instance, GameObject go, out Pickup __state)
            {
                // A default Pickup has a null Receipt, which makes the postfix do nothing.
                __state = default(Pickup);
                if (__instance != Player.m_localPlayer || go == null) return;
                var fish = go.GetComponent<Fish>();
                if (fish == null) return;
                var id = fish.GetZDOID();
                Receipt receipt;
                bool hadReceipt = Pending.TryGetValue(id, out receipt);
                bool fresh = hadReceipt && Time.time <= receipt.Until;
                bool provisional = false;
                if (!fresh)
                {
                    if (hadReceipt) Pending.Remove(id);
                    // fresh is always false here, so this reduces to whether the fish hangs on the
                    // local player's line.
                    if (!FishingLoopRules.ArmProvisional(fresh, LocalCatch(fish))) return;
                    receipt = Remember(fish);
                    if (receipt == null) return;
                    provisional = true;
                }
                // Snapshot taken before vanilla runs the pickup; the postfix compares against it.
                receipt.Before = Count(__instance, receipt);
                __state = new Pickup { Id = id, Receipt = receipt, Provisional = provisional };
            }

            [HarmonyPatch(typeof(Humanoid), "Pickup")]
            [HarmonyPostfix]
            private static void AfterPickup(Humanoid __instance, Pickup __state)
            {
                var receipt = __state.Receipt;
                if (receipt == null) return;
                bool accepted = Count(__instance, receipt) > receipt.Before;
                if (accepted)
                {
                    // If the receipt was removed meanwhile, for example by the 32 cap or a player
                    // change, nothing is recorded, so a receipt counts at most once.
                    if (!Pending.Remove(__state.Id)) return;
                    var ledger = Player.m_localPlayer.m_customData;
                    string old;
                    ledger.TryGetValue(receipt.Key, out old);
                    // Record adds one to the count and keeps the higher quality: old "3:2" with
                    // quality 3 becomes "4:3". An unreadable old value is kept unchanged.
                    ledger[receipt.Key] = FishingLoopRules.Record(old, receipt.Quality);
                    return;
                }
                // With accepted false this keeps a non-provisional receipt for another try before
                // expiry, and drops a provisional one.
                if (!FishingLoopRules.RetainPending(__state.Provisional, accepted))
                    Pending.Remove(__state.Id);
            }

            /// <summary>Line and pickup state belong to the local player; clear them when it changes.</summary>
            [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
            [HarmonyPostfix]
            private static void Changed() { Lines.Clear(); Pending.Clear(); }

            /// <summary>
            /// Covers pickup through the fish's RPC. This path only uses existing receipts and
            /// never arms a provisional one.
            /// </summary>
            [HarmonyPatch(typeof(Fish), "RPC_Pickup")]
            [HarmonyPrefix]
            private static void LegacyBefore(Fish __instance, out Pickup __state)
            {
                __state = default(Pickup);
                var player = Player.m_localPlayer;
                Receipt receipt;
                if (player == null || !Pending.TryGetValue(__instance.GetZDOID(), out receipt)) return;
                // Expired receipts are discarded here rather than left for the size cap.
                if (Time.time > receipt.Until) { Pending.Remove(__instance.GetZDOID()); return; }
                receipt.Before = Count(player, receipt);
                __state = new Pickup { Id = __instance.GetZDOID(), Receipt = receipt };
            }

            [HarmonyPatch(typeof(Fish), "RPC_Pickup")]
            [HarmonyPostfix]
            private static void LegacyAfter(Pickup __state)
            {
                // Reuses the main postfix, measuring the local player's inventory against the
                // snapshot taken in LegacyBefore.
                if (Player.m_localPlayer != null) AfterPickup(Player.m_localPlayer, __state);
            }
        }

        /// <summary>
        /// Carries the receipt from a prefix to its postfix through Harmony's __state.
        /// </summary>
        private struct Pickup { public ZDOID Id; public Receipt Receipt; public bool Provisional; }
    }

    public static class LegacyAttunement
    {
        /// <summary>
        /// Each legacy Settings key maps to the guardian power it switched.
        /// </summary>
        private static readonly Dictionary<string, string> Powers = new Dictionary<string, string>
        {   // Legacy config keys mapped to the powers they switched.
            { "eikthyr_passive", "GP_Eikthyr" }, { "elder_passive", "GP_TheElder" }, { "bonemass_passive", "GP_Bonemass" },
            { "moder_passive", "GP_Moder" }, { "yagluth_passive", "GP_Yagluth" }, { "queen_passive", "GP_Queen" },
            { "fader_passive", "GP_Fader" }, { "north_passive", "GP_DeepNorth" } };

        /// <summary>Where the captured legacy switch-offs are kept.</summary>
        private static readonly ConfigDefinition Input = new ConfigDefinition("Migration", "passive_switches_v1");

        public static string[] Capture(ConfigFile config)
        {
            // Reads ConfigFile's non-public OrphanedEntries by reflection and throws if that
            // dictionary cannot be obtained.
            var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
            if (orphans == null) throw new InvalidOperationException("Cannot retain legacy Skills attunement preferences");
            string previous; orphans.TryGetValue(Input, out previous);
            // The earlier capture is a comma-separated list of power names stored under Migration.
            var on = new HashSet<string>((previous ?? "").Split(','), StringComparer.Ordinal);
            var off = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var row in Powers)
            {
                string value; bool enabled;
                // A power counts as off if an earlier capture listed it, or if its legacy Settings
                // entry parses as false.
                if (on.Contains(row.Value) || orphans.TryGetValue(new ConfigDefinition("Settings", row.Key), out value)
                    && bool.TryParse(value, out enabled) && !enabled) off.Add(row.Value);
            }
            // The SortedSet gives ordinal order: an earlier "GP_Moder" plus eikthyr_passive=false
            // yields "GP_Eikthyr,GP_Moder".
            var legacy = new List<string>(off).ToArray();
            // Writes back and saves only when something is off; an empty result leaves the config
            // file untouched.
            if (legacy.Length != 0) { orphans[Input] = string.Join(",", legacy); config.Save(); }
            return legacy;
        }
    }
}
