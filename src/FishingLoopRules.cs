using System;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Skills
{
    public static class FishingLoopRules
    {
        /// <summary>Prefix of the character data keys holding catch records, followed by the fish prefab name.</summary>
        public const string CatchPrefix = "mw.skills.catch.v1.";

        /// <summary>Arm a provisional receipt only when none is waiting and the fish hangs on the local player's line.
        /// A receipt that is not provisional is kept while the inventory has not grown.</summary>
        public static bool ArmProvisional(bool waiting, bool hooked) { return !waiting & hooked; }
        /// <summary>
        /// Only a non-provisional receipt whose pickup left the inventory the same is kept.
        /// </summary>
        public static bool RetainPending(bool provisional, bool grew) { return !provisional && !grew; }

        /// <summary>Tension eases while not reeling, creeps while reeling and climbs faster while the fish escapes
        /// or the line snags; higher quality fish and lower skill climb faster.</summary>
        public static float Tension(float held, float dt, bool reeling, bool escaping, int quality, float skill)
        {
            // A non-finite tension, a non-finite dt, or a dt of 0 or less resets tension to 0.
            if (!SkillPerkRules.Finite(held) || !SkillPerkRules.Finite(dt) || dt <= 0f) return 0f;
            quality = Math.Max(1, Math.Min(quality, 5));
            skill = SkillPerkRules.Finite(skill) ? Math.Max(0f, Math.Min(skill, 1f)) : 0f;
            // Per second: -0.30 when not reeling, 0.025 when reeling calmly. Escaping or snagged
            // at quality 3 and skill 0.4 gives 0.20×1.30×0.80 = 0.208, about 4.8 s from 0 to loss.
            // Escaping matters only while reeling.
            float rate = !reeling ? -0.30f : escaping ? 0.20f * (1f + (quality - 1) * 0.15f) * (1f - skill * 0.50f) : 0.025f;
            // dt is capped at 0.1 s, so one long step cannot jump the tension.
            return Math.Max(0f, Math.Min(1f, held + rate * Math.Min(dt, 0.1f)));
        }

        /// <summary>count:bestQuality; an unreadable previous value is left as it is.</summary>
        public static string Record(string previous, int quality)
        {
            // An out-of-range quality leaves the previous text as it is. The count stops rising at
            // 1000000.
            if (quality < 1 || quality > 100) return previous;
            int count = 0, best = 0;
            if (!string.IsNullOrEmpty(previous) && !Read(previous, out count, out best)) return previous;
            return Math.Min(1000000, count + 1).ToString(CultureInfo.InvariantCulture) + ":" +
                Math.Max(best, quality).ToString(CultureInfo.InvariantCulture);
        }

        public static bool Read(string text, out int count, out int best)
        {
            count = best = 0;
            if (text == null) return false;
            var parts = text.Split(':');
            // NumberStyles.None rejects signs and spaces. "0:3" and "2:101" fail the range checks.
            return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out count)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out best) && count >= 1 && count <= 1000000 && best >= 1 && best <= 100;
        }
    }
}
