/*
 * Harmony postfixes note, in the local player's custom data, what kind of text was just read
 * (runestone, Hugin or dream) and, for runestones, where the stone stood in the current world.
 * Snapshot later merges the game's known texts with the stored dream entries into plain
 * DiscoveredText records, using the stored kinds to classify them. Init must run first so the
 * patches are in place; both halves share only the custom-data keys built from the TextRules
 * prefixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Skills
{
    /// <summary>Records when THIS player reads a text.</summary>
    internal static class TextDiscovery
    {
        /// <summary>
        /// May be null; ReadStone then falls back to the stone's own m_label.
        /// </summary>
        private static readonly MethodInfo RandomText =
            AccessTools.Method(typeof(RuneStone), "GetRandomText");

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.texts");
            harmony.PatchAll(typeof(Patches));
            CyriBex.Core.LedgerTrack.Patch(harmony, "discovered texts");
        }

        /// <summary>Every text this player has discovered, including dreams.</summary>
        internal static List<DiscoveredText> Snapshot()
        {
            var result = new List<DiscoveredText>();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return result;
            }

            // Used by TextRules.Kind: a text with no stored kind whose label matches a tutorial
            // label counts as Hugin, otherwise Other, so without a Tutorial instance unrecorded
            // texts are all Other.
            var tutorialLabels = Tutorial.instance == null
                ? new string[0]
                : Tutorial.instance.m_texts.Select(t => t.m_label).ToArray();

            foreach (var known in player.GetKnownTexts())
            {
                result.Add(new DiscoveredText
                {
                    Id = TextRules.CleanLabel(known.Key),
                    Title = Localize(TextRules.CleanLabel(known.Key)),
                    Body = Localize(known.Value),
                    Kind = TextRules.Kind(player.m_customData, known.Key, tutorialLabels),
                });
            }

            // Dreams are not among the known texts; they exist only as the entries the Dream patch
            // writes, and their full key serves as the Id.
            foreach (var dream in player.m_customData.Where(kv =>
                kv.Key.StartsWith(TextRules.DreamPrefix, StringComparison.Ordinal)))
            {
                var body = Localize(dream.Value);
                // A body over 64 characters is cut to 61 plus "..." so the title is exactly 64; a
                // 100-character dream gets a 64-character title.
                result.Add(new DiscoveredText
                {
                    Id = dream.Key,
                    Title = body.Length > 64 ? body.Substring(0, 61) + "..." : body,
                    Body = body,
                    Kind = TextKind.Dream,
                });
            }

            return result;
        }

        internal static string Localize(string value)
        {
            // Null comes back as an empty string on both paths.
            return Localization.instance == null ? value ?? "" : Localization.instance.Localize(value ?? "");
        }

        private static void RecordKind(string label, TextKind kind)
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(label))
            {
                return;
            }

            // The label is cleaned the same way TextRules.Kind cleans it, so the lookup finds this
            // key; a later read of the same label overwrites the kind.
            player.m_customData[TextRules.KindPrefix + TextRules.CleanLabel(label)] = kind.ToString();
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
            private static void ReadStone(RuneStone __instance, Humanoid character, bool hold)
            {
                // Held interactions and other characters are ignored.
                if (hold || Player.m_localPlayer == null || character != Player.m_localPlayer)
                {
                    return;
                }

                var roll = RandomText == null
                    ? null
                    : RandomText.Invoke(__instance, null) as RuneStone.RandomRuneText;
                // A rolled random text supplies the label when there is one; otherwise the stone's
                // fixed label is used.
                var label = roll == null ? __instance.m_label : roll.m_label;
                if (string.IsNullOrEmpty(label))
                {
                    return;
                }

                RecordKind(label, TextKind.Runestone);

                // The kind is already saved; only the location needs the world UID, so it is
                // skipped without a ZNet instance.
                if (ZNet.instance == null)
                {
                    return;
                }

                var position = __instance.transform.position;
                TextRules.SaveLocation(Player.m_localPlayer.m_customData,
                    label, ZNet.instance.GetWorldUID(),
                    position.x, position.y, position.z);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Raven), "Talk")]
            private static void ReadHugin(Raven.RavenText ___m_currentText)
            {
                if (___m_currentText == null)
                {
                    return;
                }

                RecordKind(___m_currentText.m_label, TextKind.Hugin);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(DreamTexts), nameof(DreamTexts.GetRandomDreamText))]
            private static void Dream(DreamTexts.DreamText __result)
            {
                if (Player.m_localPlayer == null || string.IsNullOrEmpty(__result?.m_text))
                {
                    return;
                }

                // Key and value both come from the dream text, so reading the same dream twice
                // keeps a single entry.
                Player.m_localPlayer.m_customData[TextRules.DreamPrefix + __result.m_text] = __result.m_text;
            }
        }
    }
}
