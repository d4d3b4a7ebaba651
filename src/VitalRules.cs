using System;
using System.Globalization;
using System.Linq;

namespace CyriBex.Skills
{
    /// <summary>
    /// Pure vital arithmetic, testable without the game running.
    /// </summary>
    public static class VitalRules
    {
        public const float One = 1f;

        /// <summary>Valheim's base health and stamina.</summary>
        public const float BaseHealth = 25f, BaseStamina = 75f;
        /// <summary>Limits for rate settings.</summary>
        public const float RateMin = 0f, RateMax = 3f, RateStep = .05f;
        /// <summary>
        /// Floor for the health and duration multipliers in Apply.
        /// </summary>
        public const float FoodMin = .05f;
        public const float HealthMin = 1f, HealthMax = 200f, StaminaMin = 1f, StaminaMax = 300f, StatStep = 1f;
        public const int FoodSlots = 3;

        /// <summary>The default point below which the same food may be eaten again.</summary>
        public const float EatAgain = .5f;
        public const float EatMin = 0f, EatMax = 1f;
        /// <summary>
        /// Slots are clamped to SlotMin..SlotMax, while the shown icon count may reach ShownMax.
        /// </summary>
        public const int SlotMin = 1, SlotMax = 5, ShownMax = 8;

        /// <summary>
        /// A server lacking the mod cannot read a client-only value. Joined clients
        /// therefore use Valheim's own value locally instead of self-granting.
        /// </summary>
        public static float Effective(bool client, bool serverHasValue, float value, float game)
        {
            // Only a client whose server lacks the value falls back. Client, no server value,
            // value 2 and game 1 give 1; a host or a server with the value uses value.
            return client && !serverHasValue ? game : value;
        }

        /// <summary>Whether a finite value differs from the game's value.</summary>
        public static bool Differs(float value, float game)
        {
            // A non-finite value never counts as changed.
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value - game) > .0001f;
        }

        /// <summary>An absolute value applies only with a known baseline and a real change.</summary>
        public static bool AbsoluteOn(bool known, float setting, float game)
        {
            return known && Differs(setting, game);
        }

        /// <summary>
        /// Keeps a saved value that differs from the declared default; otherwise
        /// takes the captured one.
        /// </summary>
        public static float Kept(float saved, float declared, float captured)
        {
            // A saved value equal to the declared default is treated as never chosen: saved 25,
            // declared 25, captured 30 give 30, while saved 40 stays 40.
            return Differs(saved, declared) ? saved : captured;
        }

        /// <summary>The stored pair for the key, or the legacy value when none is stored.</summary>
        public static float Declared(string stamp, string key, float legacy)
        {
            float value;
            return TryPair(stamp, key, out value) ? value : legacy;
        }

        /// <summary>The stamp after a reading, keeping both pairs. Never a write.</summary>
        public static string Remember(string stamp, string key, float value)
        {
            // Other keys leave the stamp untouched, with null read as empty.
            if (key != "base_health" && key != "base_stamina")
            {
                return stamp ?? "";
            }

            float health, stamina;
            var hasHealth = TryPair(stamp, "base_health", out health);
            var hasStamina = TryPair(stamp, "base_stamina", out stamina);
            // The new reading replaces only its own pair; the other pair is read back and kept.
            if (key == "base_health") { health = value; hasHealth = true; }
            else { stamina = value; hasStamina = true; }

            // The stamp is rebuilt from the two pairs alone, health first, e.g.
            // "base_health=25,base_stamina=75". Anything else it held is dropped.
            var next = "";
            if (hasHealth) next = "base_health=" + health.ToString("R", CultureInfo.InvariantCulture);
            if (hasStamina)
            {
                if (next.Length > 0) next += ",";
                next += "base_stamina=" + stamina.ToString("R", CultureInfo.InvariantCulture);
            }

            return next;
        }

        private static bool TryPair(string stamp, string key, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(stamp) || string.IsNullOrEmpty(key)) return false;
            foreach (var part in stamp.Split(','))
            {
                var split = part.IndexOf('=');
                // Parts without '=' or with an empty key are skipped. The first part with the key
                // decides, so an unparseable one hides any later match.
                if (split <= 0 || !string.Equals(part.Substring(0, split).Trim(), key, StringComparison.Ordinal)) continue;
                return float.TryParse(part.Substring(split + 1).Trim(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
            }

            return false;
        }

        /// <summary>
        /// An unchanged setting keeps the baseline; a changed one either multiplies
        /// the baseline or replaces it.
        /// </summary>
        public static float Chosen(float baseline, float setting, float game, bool multiply)
        {
            if (!Differs(setting, game))
            {
                return baseline;
            }

            // With baseline 25 and setting 1.5, multiplying gives 37.5 and replacing gives 1.5.
            return multiply ? baseline * setting : setting;
        }

        /// <summary>
        /// Scales a stamina modifier by a factor; a factor of one leaves it unchanged.
        /// </summary>
        public static float StaminaModifier(float modifier, float factor)
        {
            // The factor scales the full multiplier 1 + modifier: modifier .1 and factor .5 give
            // 1.1 × .5 − 1 = −.45.
            return Differs(factor, 1f) ? (1f + modifier) * factor - 1f : modifier;
        }

        /// <summary>Rounds away from zero and clamps to the slot range.</summary>
        public static int Slots(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // A corrupt value is the vanilla capacity, never more.
                return FoodSlots;
            }

            // 2.5 rounds to 3, and 5.6 rounds to 6, which clamps to 5. Anything below 1 becomes 1.
            var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return rounded < SlotMin ? SlotMin : rounded > SlotMax ? SlotMax : rounded;
        }

        /// <summary>
        /// Whether another meal may be eaten: its remaining time is below the burn
        /// times the point, or below zero when nothing burns.
        /// </summary>
        public static bool CanEatAgain(float timeLeft, float burn, float point)
        {
            // With burn 1200 and point .5, a meal may be eaten again once under 600 remain. With
            // no burn, only a negative remaining time allows it.
            return burn <= 0f ? timeLeft < 0f : timeLeft < burn * point;
        }

        /// <summary>A food made of nothing restores nothing.</summary>
        public static bool IsFood(Food food)
        {
            return food.Health > 0f || food.Stamina > 0f || food.Eitr > 0f || food.Duration > 0f;
        }

        /// <summary>
        /// Multiplies each baseline component; health and duration never go below
        /// the food minimum.
        /// </summary>
        public static Food Apply(Food baseline, float health, float stamina, float eitr, float duration)
        {
            return new Food
            {
                Health = Chosen(baseline.Health, Math.Max(FoodMin, health), 1f, true),
                Stamina = Chosen(baseline.Stamina, stamina, 1f, true),
                Eitr = Chosen(baseline.Eitr, eitr, 1f, true),
                Duration = Chosen(baseline.Duration, Math.Max(FoodMin, duration), 1f, true),
            };
        }

        /// <summary>
        /// The number of food icons shown: the clamped slots or the foods eaten,
        /// whichever is larger, capped.
        /// </summary>
        public static int Shown(int slots, int eaten)
        {
            // Slots are clamped but the eaten count is not, so more foods than slots still show,
            // up to ShownMax.
            if (slots < SlotMin) slots = SlotMin;
            if (slots > SlotMax) slots = SlotMax;
            if (eaten < 0) eaten = 0;
            var count = slots > eaten ? slots : eaten;
            return count > ShownMax ? ShownMax : count;
        }

        /// <summary>
        /// A custom food row is used for more than three slots, once the cap is applied.
        /// </summary>
        public static bool CustomFoodRow(int slots, bool capApplied)
        {
            return slots > FoodSlots && capApplied;
        }

        /// <summary>
        /// The remaining whole seconds: rounded down below a minute, rounded up
        /// from a minute on.
        /// </summary>
        public static int TimerSecond(float time, float rate)
        {
            // A non-positive or NaN rate counts as one.
            if (rate <= 0f || float.IsNaN(rate)) rate = 1f;
            // Time 59.7 gives 59 seconds and 60.2 gives 61. A negative or NaN total becomes 0.
            var total = time / rate;
            if (float.IsNaN(total) || total < 0f) total = 0f;
            // Keeps the int cast from overflowing on very large totals; an infinite total also
            // stops here.
            if (total >= int.MaxValue) return int.MaxValue;
            return (int)(total >= 60f ? Math.Ceiling(total) : Math.Floor(total));
        }

        /// <summary>
        /// The remaining time as minutes from a minute on, otherwise as seconds.
        /// </summary>
        public static string TimeLeft(float time, float rate)
        {
            var second = TimerSecond(time, rate);
            // Minutes round up from the already rounded seconds: 60 gives "1m", 61 gives "2m", and
            // 59 gives "59s".
            return second >= 60
                ? Math.Ceiling(second / 60f).ToString(CultureInfo.InvariantCulture) + "m"
                : second.ToString(CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>A food's health, stamina, eitr and duration.</summary>
        public struct Food
        {
            public float Health, Stamina, Eitr, Duration;
        }
    }
}
