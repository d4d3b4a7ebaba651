using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Skills
{
	public sealed class AchievementDef
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public float Goal { get; set; }
		public string Unit { get; set; }
		public string Icon { get; set; }

		// Shown is the player's-eye title: a language lookup keyed on the id that falls
		// back to Title.
		public string Shown => CyriBex.Core.Lang.Derived("skills.achievement." + Id, Title);

		public AchievementDef(string id, string title, float goal, string unit = "", string icon = null)
		{
			Id = id;
			Title = title;
			Goal = goal;
			Unit = unit ?? "";
			Icon = icon ?? id;
		}
	}

	public sealed class AchievementState
	{
		public AchievementDef Def { get; set; }
		public float Progress { get; set; }
		/// <summary>
		/// With no definition the goal counts as 1, so Done needs progress of at least 1.
		/// </summary>
		public float Goal => Def == null ? 1f : Def.Goal;
		public bool Done => Progress >= Goal;

		public bool Pinned { get; set; }

		/// <summary>
		/// Always between 0 and 1. A goal of zero or less gives 0 rather than dividing by it.
		/// </summary>
		public float Fraction => Goal <= 0 ? 0f : Math.Min(1f, Math.Max(0f, Progress / Goal));

		// "0.42 / 1 km" for the distance tally, "12 / 25" for a count
		public string FormattedProgress => AchievementRules.FormatProgress(Def, Progress);
	}

	// Pure achievement math and persistence. Progress and the pin live in the character's
	// customData under reserved mw.ach.* keys, so they round-trip with the character
	// and the plugin stores nothing of its own.
	//
	// Every pin goes through TogglePin/SetPinned, which keep the pin flags and the
	// click order in step.
	public static class AchievementRules
	{
		/// <summary>
		/// The array order is the fallback order for pins the stored click order does not name, and
		/// the listing order of GetStates.
		/// </summary>
		public static readonly AchievementDef[] Definitions = new[]
		{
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
		/// Matches case-insensitively and returns the definition itself, so callers can take def.Id
		/// as the canonical spelling. Null or empty gives null.
		/// </summary>
		public static AchievementDef Find(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			for (var i = 0; i < Definitions.Length; i++)
				if (string.Equals(Definitions[i].Id, id, StringComparison.OrdinalIgnoreCase))
					return Definitions[i];
			return null;
		}

		// customData keys. Progress and the pin are separate keys, so unpinning
		// does not erase what was already earned.
		public const string ProgressPrefix = "mw.ach.p.";
		public const string PinnedPrefix = "mw.ach.pin.";
		public static string KeyProgress(string id) { return ProgressPrefix + (Find(id)?.Id ?? id); }
		public static string KeyPinned(string id) { return PinnedPrefix + (Find(id)?.Id ?? id); }

		// Click order of the pinned goals, a comma list of ids, oldest first. Kept
		// apart from the progress and pin keys, and preserved by Export.
		public const string PinOrderKey = "mw.ach.order";

		public const int MaxPinned = 3;

		public const float CompletionHold = 4f;

		public static float GetProgress(IDictionary<string, string> customData, string id)
		{
			string raw;
			float f;
			// A missing key or a value that does not parse reads as 0. The invariant culture keeps
			// "0.5" readable whatever the machine's locale.
			return customData != null && !string.IsNullOrEmpty(id)
				&& customData.TryGetValue(KeyProgress(id), out raw)
				&& float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f)
				? f : 0f;
		}

		public static void SetProgress(IDictionary<string, string> customData, string id, float value)
		{
			if (customData == null || string.IsNullOrEmpty(id)) return;
			var def = Find(id);
			var goal = def == null ? 1f : def.Goal;
			// Negative values are stored as 0. "0.##" keeps two decimals, so 3.14159 is saved as
			// "3.14".
			var clamped = Math.Max(0f, value);
			customData[KeyProgress(id)] = clamped.ToString("0.##", CultureInfo.InvariantCulture);
			// A finished goal has nothing to track, so it leaves the slots.
			if (clamped >= goal) SetPinned(customData, id, false);
		}

		public static float AddProgress(IDictionary<string, string> customData, string id, float delta)
		{
			// Zero or negative deltas change nothing and return 0, not the current progress.
			// Otherwise the return is the unrounded sum.
			if (customData == null || string.IsNullOrEmpty(id) || delta <= 0f) return 0f;
			var next = GetProgress(customData, id) + delta;
			SetProgress(customData, id, next);
			return next;
		}

		public static bool IsPinned(IDictionary<string, string> customData, string id)
		{
			if (customData == null || string.IsNullOrEmpty(id)) return false;
			string raw;
			// Only the text "true", in any case, counts as pinned. Any other value or a missing
			// key is unpinned.
			return customData.TryGetValue(KeyPinned(id), out raw)
				&& string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
		}

		// The one place a pin changes. Pinning a fourth unpins the oldest rather than
		// refusing the click. Returns whether the goal is pinned once the call settles.
		public static bool SetPinned(IDictionary<string, string> customData, string id, bool pinned)
		{
			if (customData == null || string.IsNullOrEmpty(id)) return false;
			var def = Find(id);
			if (def == null) return false;
			// From here every key is written under the definition's spelling of the id, whatever
			// casing the caller passed.
			id = def.Id;
			if (!pinned)
			{
				customData[KeyPinned(id)] = "false";
				WriteOrder(customData, ActivePins(customData));
				return false;
			}

			// A goal that is already met has nothing to track.
			if (GetProgress(customData, id) >= def.Goal)
			{
				customData[KeyPinned(id)] = "false";
				WriteOrder(customData, ActivePins(customData));
				return false;
			}

			// Pinning a goal that is already pinned keeps its click position.
			if (IsPinned(customData, id)) return true;

			var order = ActivePins(customData);
			// Drops the oldest pins until there is room. With a, b and c pinned, pinning d leaves
			// b, c, d.
			while (order.Count >= MaxPinned)
			{
				var oldest = order[0];
				customData[KeyPinned(oldest)] = "false";
				order.RemoveAt(0);
			}
			customData[KeyPinned(id)] = "true";
			order.Add(id);
			WriteOrder(customData, order);
			return true;
		}

		public static bool TogglePin(IDictionary<string, string> customData, string id)
		{
			var on = IsPinned(customData, id);
			SetPinned(customData, id, !on);
			// Reads the flag back, so a goal that is already met reports false after the toggle.
			return IsPinned(customData, id);
		}

		// The pinned goals in click order, oldest first. The stored order is rewritten
		// when it no longer matches the live pins.
		public static List<string> GetPinnedIds(IDictionary<string, string> customData)
		{
			var order = ActivePins(customData);
			// Writes only when the stored list differs, so reading the pins does not touch
			// customData each time. A stored entry cased unlike the definition id also differs,
			// because SameOrder compares ordinally, and gets rewritten.
			if (customData != null && !SameOrder(ReadOrder(customData), order)) WriteOrder(customData, order);
			return order;
		}

		// The goals in pinnedBefore that are no longer pinned.
		public static List<string> Released(IList<string> pinnedBefore, IDictionary<string, string> customData)
		{
			// Case-insensitive, so an entry in pinnedBefore spelled in other casing still matches
			// the canonical pin id.
			var now = new HashSet<string>(GetPinnedIds(customData), StringComparer.OrdinalIgnoreCase);
			var released = new List<string>();
			if (pinnedBefore == null) return released;
			for (var i = 0; i < pinnedBefore.Count; i++)
			{
				var id = pinnedBefore[i];
				if (!string.IsNullOrEmpty(id) && !now.Contains(id)) released.Add(id);
			}
			return released;
		}

		// The completion line for a released goal that is met, naming the last
		// one that did when more than one resolved.
		public static string CompletedLine(IList<string> released, IDictionary<string, string> customData)
		{
			string line = null;
			if (released == null) return null;
			for (var i = 0; i < released.Count; i++)
			{
				var def = Find(released[i]);
				if (def != null && GetProgress(customData, def.Id) >= def.Goal)
					line = TrackText(def, def.Goal);
			}
			return line;
		}

		// One pinned goal's row.
		public static string TrackText(AchievementDef def, float progress)
		{
			if (def == null) return "";
			// Any progress at or past the goal shows the completion text instead of a bar.
			if (progress >= def.Goal) return CyriBex.Core.Lang.T("skills.complete", "{0} complete", def.Shown ?? "");
			var bar = FormatProgress(def, progress);
			return string.IsNullOrEmpty(bar) ? (def.Shown ?? "") : def.Shown + "  " + bar;
		}

		// The live pin list: pinned and not yet met. The stored order comes first,
		// then any pinned goal it does not name, in definition order.
		private static List<string> ActivePins(IDictionary<string, string> customData)
		{
			var ids = new List<string>();
			if (customData == null) return ids;
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Unknown ids and repeats are skipped. A stored id that is unpinned or already met
			// drops out, even if its flag still says true.
			foreach (var raw in ReadOrder(customData))
			{
				var def = Find(raw);
				if (def == null || !seen.Add(def.Id)) continue;
				if (IsPinned(customData, def.Id) && GetProgress(customData, def.Id) < def.Goal) ids.Add(def.Id);
			}
			for (var i = 0; i < Definitions.Length; i++)
			{
				var id = Definitions[i].Id;
				if (!seen.Add(id)) continue;
				if (IsPinned(customData, id) && GetProgress(customData, id) < Definitions[i].Goal) ids.Add(id);
			}
			return ids;
		}

		private static List<string> ReadOrder(IDictionary<string, string> customData)
		{
			var ids = new List<string>();
			string raw;
			if (customData == null || !customData.TryGetValue(PinOrderKey, out raw) || string.IsNullOrEmpty(raw)) return ids;
			// Spaces around entries are trimmed and empty entries dropped, so "a, ,b" reads as a
			// and b.
			foreach (var entry in raw.Split(','))
			{
				var trimmed = entry.Trim();
				if (trimmed.Length > 0) ids.Add(trimmed);
			}
			return ids;
		}

		// The key goes when nothing is pinned rather than parking an empty string in it.
		private static void WriteOrder(IDictionary<string, string> customData, IList<string> ids)
		{
			if (customData == null) return;
			// An empty or null list removes the key.
			if (ids == null || ids.Count == 0) { customData.Remove(PinOrderKey); return; }
			customData[PinOrderKey] = string.Join(",", ids);
		}

		private static bool SameOrder(IList<string> stored, IList<string> pins)
		{
			if (stored == null || pins == null || stored.Count != pins.Count) return false;
			for (var i = 0; i < pins.Count; i++)
				if (!string.Equals(stored[i], pins[i], StringComparison.Ordinal)) return false;
			return true;
		}

		public static int PinnedCount(IDictionary<string, string> customData) { return GetPinnedIds(customData).Count; }

		// Counts every goal whose progress has reached its target.
		public static int DoneCount(IDictionary<string, string> customData)
		{
			if (customData == null) return 0;
			var n = 0;
			for (var i = 0; i < Definitions.Length; i++)
			{
				var def = Definitions[i];
				if (GetProgress(customData, def.Id) >= def.Goal) n++;
			}
			return n;
		}

		// "0.42 / 1 km" for the distance tally, "12 / 25" for a count
		public static string FormatProgress(AchievementDef def, float progress)
		{
			if (def == null) return "";
			// A met goal has no bar. TrackText then shows only the title or the completion line.
			if (progress >= def.Goal) return "";
			if (string.Equals(def.Unit, "km", StringComparison.OrdinalIgnoreCase))
			{
				// Metres in, kilometres out, floored: 4290 m with the 20000 goal shows "4.2 / 20 km".
				var km = (float)Math.Floor(progress / 100f) / 10f;
				var goalKm = def.Goal / 1000f;
				return km.ToString("0.#", CultureInfo.InvariantCulture) + " / " + goalKm.ToString("0", CultureInfo.InvariantCulture) + " km";
			}
			// Counts are floored, so 12.7 shows as "12 / 25".
			return Math.Floor(progress).ToString("0", CultureInfo.InvariantCulture) + " / " + def.Goal.ToString("0", CultureInfo.InvariantCulture);
		}

		public static AchievementState GetState(IDictionary<string, string> customData, AchievementDef def)
		{
			if (def == null) return null;
			var progress = GetProgress(customData, def.Id);
			return new AchievementState { Def = def, Progress = progress, Pinned = IsPinned(customData, def.Id) };
		}

		public static List<AchievementState> GetStates(IDictionary<string, string> customData, AchievementTab tab = AchievementTab.All)
		{
			var list = new List<AchievementState>();
			for (var i = 0; i < Definitions.Length; i++)
			{
				var state = GetState(customData, Definitions[i]);
				if (tab == AchievementTab.Active && state.Done) continue;
				if (tab == AchievementTab.Done && !state.Done) continue;
				if (tab == AchievementTab.Tracked && (state.Done || !state.Pinned)) continue;
				list.Add(state);
			}
			return list;
		}

		// The HUD rows, oldest first: at most MaxPinned pins.
		public static List<AchievementState> Tracked(IDictionary<string, string> customData)
		{
			var list = new List<AchievementState>();
			foreach (var id in GetPinnedIds(customData))
			{
				var state = GetState(customData, Find(id));
				if (state == null || state.Done || !state.Pinned) continue;
				list.Add(state);
				// Caps the rows at MaxPinned even if more ids come back.
				if (list.Count >= MaxPinned) break;
			}
			return list;
		}

		// Copies only the mw.ach.* keys, never touching anything else.
		public static Dictionary<string, string> Export(IDictionary<string, string> customData)
		{
			// Prefixes match ordinally and case-sensitively, so a key spelled "MW.ach.p." is not
			// copied.
			var empty = new Dictionary<string, string>(StringComparer.Ordinal);
			if (customData == null) return empty;
			foreach (var kv in customData)
				if (kv.Key.StartsWith(ProgressPrefix, StringComparison.Ordinal) || kv.Key.StartsWith(PinnedPrefix, StringComparison.Ordinal) || kv.Key == PinOrderKey)
					empty[kv.Key] = kv.Value;
			return empty;
		}

		/// <summary>
		/// Overwrites matching keys in target. Keys absent from source are left as they are, not
		/// removed.
		/// </summary>
		public static void Import(IDictionary<string, string> target, IDictionary<string, string> source)
		{
			if (target == null || source == null) return;
			foreach (var kv in source)
				if (kv.Key.StartsWith(ProgressPrefix, StringComparison.Ordinal) || kv.Key.StartsWith(PinnedPrefix, StringComparison.Ordinal) || kv.Key == PinOrderKey)
					target[kv.Key] = kv.Value;
		}
	}
}
