using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
	// Watches the game for each goal and writes the accumulated number into the
	// character's customData. The patches below ride on the game's own player
	// statistics and a few gameplay hooks.
	//
	// Every write goes through AchievementRules.
	public static class AchievementTracker
	{
		static Harmony _harmony;
		static bool _doneRow;      //the one shared HUD row for the completion hold
		static string _done;       //the visible line while that hold runs
		static float _doneUntil;

		public static event Action TrackingChanged;
		/// <summary>
		/// With no local player the list is empty.
		/// </summary>
		public static List<AchievementState> Tracked() { return AchievementRules.Tracked(Player.m_localPlayer?.m_customData); }
		static readonly List<string> ShownPins = new List<string>();
		const string DoneKey = "skills.ach.done";
		private static string GoalKey(string id) { return "skills.ach." + id; }

		// Changes the character's pin exactly as if it were clicked, and TrackingChanged carries it out.
		public static void Track(string id, bool on) { AchievementRules.SetPinned(Player.m_localPlayer?.m_customData, id, on); TrackingChanged?.Invoke(); }

		public static void Init()
		{
			// Repeat calls do nothing while the patches are in place.
			if (_harmony != null) return;
			_harmony = new Harmony("modmaker.cyribex.skills.achievements");
			_harmony.PatchAll(typeof(Patches));
			LedgerTrack.Patch(_harmony, "skills achievements");
			TrackingChanged += SyncGoals; //registered whether or not a goal is pinned, so pinning one later still shows it
			Ledger.Add("skills achievements tracker", () =>
			{
				TrackingChanged -= SyncGoals; //so a rebuild cannot hold two resync handlers
				ClearGoals();
				if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
				// Clears every subscriber, not only SyncGoals.
				TrackingChanged = null;
			});
			SyncGoals();
		}

		// A fresh character (or world) carries its own pin, so the previous
		// character's rows are cleared and rebuilt.
		internal static void RestorePins()
		{
			SkillGainFeed.Reset();
			ClearGoals();
			SyncGoals();
		}

		// Mirrors the player's pinned goals onto the HUD dock's rows. The completion
		// line shows once for a goal that finished and then leaves the screen.
		//
		// Driven from TrackingChanged rather than polled, so the HUD rows are not
		// rebuilt every frame.
		private static void SyncGoals()
		{
			var data = Player.m_localPlayer?.m_customData;

			//Unpinned since we last looked: drop the row and forget it, so
			//a goal pinned again is tracked from a clean slate.
			var released = AchievementRules.Released(ShownPins, data);
			// The completion line is built from the released goals before their rows are untracked
			// below.
			var done = AchievementRules.CompletedLine(released, data);
			for (var i = 0; i < released.Count; ++i)
			{
				HudDock.Untrack(GoalKey(released[i]));
				ShownPins.Remove(released[i]);
			}

			//Pinning is capped at three, so the pin never grows a fourth row.
			var pins = AchievementRules.GetPinnedIds(data);
			for (var i = 0; i < pins.Count; ++i)
			{
				var id = pins[i];
				if (ShownPins.Contains(id)) continue;
				string pin = id;
				// The row re-reads progress by id each time the dock asks, so it stays current
				// between syncs.
				HudDock.Track(GoalKey(pin), () => GoalLine(pin));
				ShownPins.Add(pin);
			}

			if (string.IsNullOrEmpty(done)) return;
			_done = done;
			// Unscaled time keeps the 4-second hold from stretching with the time scale. A newer
			// completion replaces the text and restarts the hold.
			_doneUntil = Time.unscaledTime + 4f;
			// Only one completion row is ever registered. Later completions reuse it.
			if (_doneRow) return;
			HudDock.Track(DoneKey, DoneLine);
			_doneRow = true;
		}

		private static string GoalLine(string id)
		{
			var def = AchievementRules.Find(id);
			if (def == null) return "";
			var prog = AchievementRules.GetProgress(Player.m_localPlayer?.m_customData, id);
			return AchievementRules.TrackText(def, prog);
		}

		private static string DoneLine()
		{
			// Once the hold ends the row shows empty but stays registered until ClearGoals.
			return string.IsNullOrEmpty(_done) || Time.unscaledTime >= _doneUntil ? "" : _done;
		}

		private static void ClearGoals()
		{
			for (var i = 0; i < ShownPins.Count; ++i) HudDock.Untrack(GoalKey(ShownPins[i]));
			ShownPins.Clear();
			if (_doneRow) HudDock.Untrack(DoneKey);
			_doneRow = false;
			_done = null;
		}

		// Sets the boss goal to the number of bosses defeated.
		public static void SyncBosses()
		{
			var player = Player.m_localPlayer;
			if (player == null || player.m_customData == null) return;
			// The count is set, not added, so this goal mirrors the defeated count exactly.
			var falls = ProgressivePowers.Defeated();
			AchievementRules.SetProgress(player.m_customData, "forsaken_hunter", falls);
			TrackingChanged?.Invoke();
		}

		public static void Record(string id, float amount)
		{
			// Non-positive amounts are ignored before touching customData.
			if (amount <= 0) return;
			var player = Player.m_localPlayer;
			if (player == null || player.m_customData == null) return;
			AchievementRules.AddProgress(player.m_customData, id, amount);
			TrackingChanged?.Invoke();
		}

		// profile stat patches: the goals ride along on the game's own statistics.
		[HarmonyPatch]
		private static class Patches
		{
			[HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
			static void OnIncrementStat(PlayerStatType stat, float amount)
			{
				switch (stat)
				{
					case PlayerStatType.TreeChops:
					case PlayerStatType.Tree:
					case PlayerStatType.LogChops:
					case PlayerStatType.Logs:
						AchievementTracker.Record("timber", amount); break;
					case PlayerStatType.DistanceWalk:
					case PlayerStatType.DistanceRun:
					case PlayerStatType.DistanceSail:
						//Distances are in metres; the goal's km display divides by 1000.
						AchievementTracker.Record("long_walk", amount); break;
					case PlayerStatType.MineHits:
					case PlayerStatType.Mines:
						AchievementTracker.Record("stonemason", amount); break;
					case PlayerStatType.HitsTakenEnemies:
						AchievementTracker.Record("iron_will", amount); break;
				}
			}

			// creature kills carry the creature's name, which is the only place "deer" exists
			[HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), "IncrementStatEnemy")]
			static void OnIncrementStatEnemy(string name, float amount)
			{
				AchievementTracker.Record("first_blood", amount);
				// Case-insensitive substring match, so any creature name containing "deer" counts.
				if (!string.IsNullOrEmpty(name) && name.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0)
					AchievementTracker.Record("deer_slayer", amount);
			}

			[HarmonyPostfix, HarmonyPatch(typeof(PlayerProfile), "IncrementStatBuildPiecePlaced")]
			static void OnIncrementStatBuildPiecePlaced(string name, float amount)
			{
				AchievementTracker.Record("home_sweet_home", amount);
				//Any piece whose name contains "stone" also counts toward Stonemason
				if (!string.IsNullOrEmpty(name) && name.IndexOf("stone", System.StringComparison.OrdinalIgnoreCase) >= 0)
					AchievementTracker.Record("stonemason", amount);
			}

			[HarmonyPostfix, HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
			static void OnBuySelectedItem() { AchievementTracker.Record("trader", 1f); }

			// cooking done at a cooking station
			[HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "SpawnItem")]
			static void OnCookSpawnItem() { AchievementTracker.Record("cook", 1f); }

			//Fishing runs through Fish.Pickup, the catch's own hook
			[HarmonyPostfix, HarmonyPatch(typeof(Fish), "Pickup")]
			static void OnFishPickup() { AchievementTracker.Record("angler", 1f); }

			//A new local player rebuilds the pinned rows from its own data
			[HarmonyPostfix, HarmonyPatch(typeof(Player), "SetLocalPlayer")]
			static void PlayerChanged() { AchievementTracker.RestorePins(); }
		}
	}
}
