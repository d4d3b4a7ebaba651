/*
 * Keeps each granted power's on/off flag and its activation sequence in a string dictionary, and
 * caps how many are on at once. Reconcile keeps only earned "GP_" powers that are available and
 * sets aside switched-off ones, writes a canonical flag for every owned power, numbers any active
 * power without a sequence, then switches off the lowest-numbered until the count fits the limit.
 * Set reconciles, gives a newly enabled power the next sequence, writes its flag and reconciles
 * again. Sequences are stored as 19-digit zero-padded strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Skills
{
	// Pure attunement persistence: flags, exact possession and activation order, but
	// no player objects so the exact tap/evict rule stays unit-tested.
	public static class AttunementRules
	{
		public const int DefaultLimit = 3;
		public const string FlagPrefix = "mw.ski.attuned.";
		public const string OrderPrefix = "mw.ski.attunedat.";

		/// <summary>
		/// Clamps to 0..9; the float overload maps NaN or infinity to DefaultLimit and truncates,
		/// so 2.7 gives 2.
		/// </summary>
		public static int Limit(int limit) { return Math.Max(0, Math.Min(9, limit)); }
		public static int Limit(float limit) { return float.IsNaN(limit) || float.IsInfinity(limit) ? DefaultLimit : (int)Math.Max(0f, Math.Min(9f, limit)); }
		/// <summary>
		/// Null data, a missing key or an unparsable value all count as attuned.
		/// </summary>
		public static bool IsAttuned(IDictionary<string, string> data, string power) { string raw; bool on; return data == null || !data.TryGetValue(FlagPrefix + power, out raw) || !bool.TryParse(raw, out on) || on; }
		private static long Order(IDictionary<string, string> data, string power)
		{
			string raw; long n;
			// NumberStyles.None rejects signs and whitespace; anything missing, unparsable or not
			// positive reads as 0, meaning unordered.
			return !data.TryGetValue(OrderPrefix + power, out raw) || !long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0 ? 0 : n;
		}
		private static long Next(IDictionary<string, string> data, IEnumerable<string> earned)
		{
			var max = 0L;
			var powers = new List<string>(earned);
			foreach (var power in powers) max = Math.Max(max, Order(data, power));
			// Near overflow, powers that have a sequence are renumbered 1, 2, 3… in their existing
			// order, so the values returned afterwards stay small and still sort after them.
			if (max >= long.MaxValue - powers.Count - 1) // Preserve the player's order, then start a fresh monotonic range.
			{
				powers.RemoveAll(power => Order(data, power) == 0);
				powers.Sort((a, b) => { var order = Order(data, a).CompareTo(Order(data, b)); return order == 0 ? string.CompareOrdinal(a, b) : order; });
				max = 0;
				foreach (var power in powers) data[OrderPrefix + power] = (max = checked(max + 1)).ToString("D19", CultureInfo.InvariantCulture);
			}
			return max + 1;
		}

		public static List<string> Reconcile(IDictionary<string, string> data, IEnumerable<string> earned, int limit, Func<string, bool> available = null, Func<string, bool> switchedOff = null)
		{
			var owned = new SortedSet<string>(StringComparer.Ordinal);
			var dormant = new List<string>();
			if (earned != null) foreach (var power in earned) if (!string.IsNullOrEmpty(power) && power.StartsWith("GP_", StringComparison.Ordinal) && (available == null || available(power))) { if (switchedOff != null && switchedOff(power)) dormant.Add(power); else owned.Add(power); }
			var active = new List<string>();
			if (data == null) return active;
			foreach (var power in dormant) data.Remove(OrderPrefix + power);
			var next = Next(data, owned);

			foreach (var power in owned)
			{
				var on = IsAttuned(data, power);
				data[FlagPrefix + power] = on ? "true" : "false"; // missing means on; persist the canonical boolean
				if (on)
				{
					if (Order(data, power) == 0) data[OrderPrefix + power] = (next++).ToString("D19", CultureInfo.InvariantCulture); // preserve legacy flag order once
					active.Add(power);
				}
			}
			active.Sort((a, b) => { var order = Order(data, a).CompareTo(Order(data, b)); return order == 0 ? string.CompareOrdinal(a, b) : order; });
			limit = Limit(limit);
			// A limit of 0 means no cap; with limit 3 and four active, the lowest-sequence power
			// is switched off.
			while (limit > 0 && active.Count > limit) { data[FlagPrefix + active[0]] = "false"; active.RemoveAt(0); }
			return active;
		}

		public static bool Set(IDictionary<string, string> data, IList<string> earned, string power, bool enabled, int limit, Func<string, bool> available = null, Func<string, bool> switchedOff = null)
		{
			// Returns false and writes nothing for null input or a power that is not earned, not
			// available or switched off.
			if (data == null || earned == null || power == null || !earned.Contains(power) || (available != null && !available(power)) || (switchedOff != null && switchedOff(power))) return false;
			Reconcile(data, earned, limit, available, switchedOff);
			// The fresh sequence is above every other, so the second Reconcile evicts an older
			// power instead of this one; a power already on keeps its place.
			if (enabled && !IsAttuned(data, power)) data[OrderPrefix + power] = Next(data, earned).ToString("D19", CultureInfo.InvariantCulture);
			data[FlagPrefix + power] = enabled ? "true" : "false";
			Reconcile(data, earned, limit, available, switchedOff);
			return true;
		}
	}
}
