/*
 * Stores, per Power, an attuned flag and a zero-padded numeric stamp in a string dictionary, and
 * uses them to order the attuned powers from oldest to newest. OrderedChoices does the work: it
 * filters the earned list, reads the flags and, in its writing pass, stamps unstamped attuned
 * powers and drops the stamps of switched-off ones. Reconcile, Set and StonePick use the writing
 * pass, Running the read-only one, and Newest cuts the ordered list to the limit. Next hands out
 * stamps one past the newest and renumbers them when the counter nears its maximum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Skills
{
    // Which earned Powers are attuned, and which of them stay in effect under the limit.
    //
    // Each power is its own save key rather than one key holding them all, so switching one writes only that power's flag
    // and stamp. More than the limit can be attuned; the oldest are held out while the limit is exceeded.
    public static class AttunementRules
    {
        public const string FlagPrefix = "mw.ski.attuned.";
        public const string OrderPrefix = "mw.ski.attunedat.";

        public const int DefaultLimit = 3;

        // Limits are kept between 0 and 9; a float that is not a finite number falls back to the default.
        public static int Limit(int limit) { return Math.Max(0, Math.Min(9, limit)); }

        public static int Limit(float limit)
        {
            // For example 4.7 truncates to 4, -2 becomes 0 and 12 becomes 9; clamping in float
            // first keeps the cast within int range.
            return float.IsNaN(limit) || float.IsInfinity(limit) ? DefaultLimit : Limit((int)Math.Max(0f, Math.Min(9f, limit)));
        }

        // A power with no readable flag counts as attuned.
        public static bool IsAttuned(IDictionary<string, string> data, string power)
        {
            string raw; bool on;
            // An unparsable value counts as attuned too; only a text that bool.TryParse reads as
            // false, in any case and with surrounding spaces allowed, turns the power off.
            return data == null || !data.TryGetValue(FlagPrefix + power, out raw) || !bool.TryParse(raw, out on) || on;
        }

        // A missing or unreadable stamp reads as 0.
        private static long Order(IDictionary<string, string> data, string power)
        {
            string raw; long value;
            // NumberStyles.None accepts digits only, so a sign or spaces make the stamp read as 0,
            // as does a stored zero, and 0 means unstamped.
            return data.TryGetValue(OrderPrefix + power, out raw) &&
                   long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0 ? value : 0;
        }

        // One past the newest stamp among the given powers, so the next one stamped is the most recent.
        private static long Next(IDictionary<string, string> data, IEnumerable<string> earned)
        {
            long newest = 0;
            // Copied into a list because it is walked more than once and may be sorted below.
            List<string> list = new List<string>(earned);
            foreach (string power in list) newest = Math.Max(newest, Order(data, power));

            // Once the counter is close to running out, the stamped powers are renumbered from 1 in their current order.
            if (newest >= long.MaxValue - list.Count - 1)
            {
                // Unstamped powers stay unstamped: stamps 5 and 9 plus a missing one become 1 and
                // 2 with the third still missing, and the result is 3.
                list.RemoveAll(power => Order(data, power) == 0);
                list.Sort((a, b) => { int order = Order(data, a).CompareTo(Order(data, b)); return order != 0 ? order : string.CompareOrdinal(a, b); });

                newest = 0;
                // D19 pads to 19 digits, the width of long.MaxValue, so every stamp has the same
                // length.
                foreach (string power in list) data[OrderPrefix + power] = (++newest).ToString("D19", CultureInfo.InvariantCulture);
            }

            return newest + 1;
        }

        // The attuned Powers among those earned, oldest first, so the last entry is always the newest. Only "GP_" powers that
        // are available count; a switched-off one is left out, and when stamping its stamp is removed. When stamping, attuned
        // powers without a stamp get one. Stamped powers sort before unstamped ones, then by stamp, then by name.
        private static List<string> OrderedChoices(IDictionary<string, string> data, IEnumerable<string> earned,
                                                   Func<string, bool> available, Func<string, bool> switchedOff, bool stampMissing)
        {
            // The sorted set drops duplicates in earned and gives ordinal name order.
            SortedSet<string> mine = new SortedSet<string>(StringComparer.Ordinal);
            List<string> holding = new List<string>();
            if (data == null) return holding;

            if (earned != null)
            {
                foreach (string power in earned)
                {
                    // The "GP_" test is ordinal, so the case must match.
                    if (string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal)) continue;
                    if (available != null && !available(power)) continue;

                    if (switchedOff != null && switchedOff(power))
                    {
                        // With its stamp gone, a switched-off power that comes back later is
                        // stamped anew as the newest.
                        if (stampMissing) data.Remove(OrderPrefix + power);
                        continue;
                    }

                    mine.Add(power);
                }
            }

            foreach (string power in mine)
                if (IsAttuned(data, power)) holding.Add(power);

            if (stampMissing)
            {
                // Next looks at every filtered power, attuned or not, and unstamped attuned ones
                // are stamped in name order: with newest stamp 4, unstamped GP_B and GP_A get GP_A
                // 5 and GP_B 6.
                long next = Next(data, mine);
                foreach (string power in holding)
                    if (Order(data, power) == 0) data[OrderPrefix + power] = (next++).ToString("D19", CultureInfo.InvariantCulture);
            }

            holding.Sort((a, b) =>
            {
                long orderA = Order(data, a), orderB = Order(data, b);

                // Stamped beats unstamped no matter how the stamps compare.
                int result = (orderA == 0).CompareTo(orderB == 0);
                if (result == 0) result = orderA.CompareTo(orderB);
                return result != 0 ? result : string.CompareOrdinal(a, b);
            });
            return holding;
        }

        // Keeps the newest `limit` entries; a limit of 0 keeps them all.
        private static List<string> Newest(List<string> choices, int limit)
        {
            limit = Limit(limit);
            // Five choices under a limit of 3 lose the first two, which are the oldest; a negative
            // limit clamps to 0 and keeps all.
            if (limit > 0 && choices.Count > limit) choices.RemoveRange(0, choices.Count - limit);
            return choices;
        }

        // The limit only trims what is returned - the flags of the extras are kept, so they come back if the limit rises.
        public static List<string> Reconcile(IDictionary<string, string> data, IEnumerable<string> earned, int limit,
                                             Func<string, bool> available = null, Func<string, bool> switchedOff = null)
        {
            return Newest(OrderedChoices(data, earned, available, switchedOff, true), limit);
        }

        // The same answer as Reconcile, read without writing anything.
        public static List<string> Running(IDictionary<string, string> data, IEnumerable<string> earned, int limit,
                                           Func<string, bool> available = null)
        {
            return Newest(OrderedChoices(data, earned, available, null, false), limit);
        }

        private static bool CanAttune(IDictionary<string, string> data, IList<string> earned, string power,
                                      Func<string, bool> available, Func<string, bool> switchedOff = null)
        {
            // earned.Contains compares exactly, so the name must match an earned entry.
            if (data == null || earned == null || power == null || !earned.Contains(power)) return false;
            if (available != null && !available(power)) return false;
            return switchedOff == null || !switchedOff(power);
        }

        // Refused for a power that is not earned, not available or switched off.
        public static bool Set(IDictionary<string, string> data, IList<string> earned, string power, bool enabled,
                               int limit, Func<string, bool> available = null, Func<string, bool> switchedOff = null)
        {
            if (!CanAttune(data, earned, power, available, switchedOff)) return false;

            // The writing pass runs first, so current is stamped and ordered before the limit
            // check.
            List<string> current = OrderedChoices(data, earned, available, switchedOff, true);

            if (enabled && !IsAttuned(data, power))
            {
                // Turning one on when the limit is reached turns the oldest attuned one off, and stamps the new one newest.
                limit = Limit(limit);
                // With a limit of 3 and GP_A, GP_B, GP_C attuned oldest first, enabling GP_D flags
                // GP_A false, and GP_D is stamped after GP_C.
                if (limit > 0 && current.Count >= limit)
                    data[FlagPrefix + current[0]] = "false";
                data[OrderPrefix + power] = Next(data, earned).ToString("D19", CultureInfo.InvariantCulture);
            }

            // Turning a power off, or enabling one already attuned, writes only the flag and keeps
            // its stamp.
            data[FlagPrefix + power] = enabled ? "true" : "false";
            return true;
        }

        // Attunes the power and stamps it as the newest. The stamping pass runs first so that the other attuned powers are
        // stamped before this one is placed behind them.
        public static bool StonePick(IDictionary<string, string> data, IList<string> earned, string power,
                                     Func<string, bool> available = null)
        {
            if (!CanAttune(data, earned, power, available)) return false;

            // The list is discarded; only the stamping side effects are wanted.
            OrderedChoices(data, earned, available, null, true);

            // Unlike Set, an already attuned power is restamped as newest and no older power is
            // switched off, so the attuned count can exceed the limit and Newest then holds the
            // oldest out.
            data[OrderPrefix + power] = Next(data, earned).ToString("D19", CultureInfo.InvariantCulture);
            data[FlagPrefix + power] = "true";
            return true;
        }
    }
}
