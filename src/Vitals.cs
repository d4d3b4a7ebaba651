/*
 * Lets synced sliders scale the local player's stamina and regen values, base health and stamina,
 * food values, attack and tool stamina modifiers, eat-again timing and the number of food slots.
 * Each feature group has its own Harmony instance, and Sync patches a group only while one of its
 * settings differs from the game's value, restoring and unpatching it otherwise. A SyncRunner
 * re-runs Sync in LateUpdate after a setting change, a module-revision change or a change in which
 * settings carry server values. Original Player fields and food values are captured once into
 * weakly keyed tables, so every write is recomputed from those baselines and the teardown can put
 * them back. When both food-cap transpilers succeed, a custom HUD row replaces the native food
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Skills
{
    /// <summary>
    /// Init must run first, because it creates the settings, the Harmony instances and the runner
    /// that every later Sync relies on.
    /// </summary>
    public static class Vitals
    {
        /// <summary>
        /// One Harmony id per feature group, so UnpatchSelf on one instance removes only that
        /// group's patches.
        /// </summary>
        private const string BodyId = "miteren.cyribex.skills.vitals.body";
        private const string ItemsId = "miteren.cyribex.skills.vitals.items";
        private const string AttackId = "miteren.cyribex.skills.vitals.attack";
        private const string EatId = "miteren.cyribex.skills.vitals.eat";
        private const string SlotsId = "miteren.cyribex.skills.vitals.slots";
        /// <summary>
        /// Serves as both the HudDock registration key and the MapHide key for the hidden shell, so
        /// registering and unregistering use the same id.
        /// </summary>
        private const string FoodRowId = "skills.food";

        /// <summary>
        /// Null before Init and after teardown; Value then returns the game value, so a missing
        /// setting counts as off.
        /// </summary>
        private static Setting<float> _regen, _delay, _eitr, _run, _jump, _dodge, _swim,
            _sneak, _block, _health, _stamina, _attack, _tool, _foodHealth, _foodStamina,
            _foodEitr, _foodTime, _eat, _slots;
        /// <summary>
        /// The order of this list fixes the bit positions used by ServerValues: setting i maps to
        /// bit i, and its 19 entries fit in an int.
        /// </summary>
        private static readonly List<Setting<float>> Watched = new List<Setting<float>>();
        private static Harmony _body, _items, _attackHook, _eatHook, _slotsHook;
        /// <summary>
        /// Each flag records whether its group is patched right now; _rowOn records whether the
        /// custom food row is registered with HudDock.
        /// </summary>
        private static bool _bodyOn, _itemsOn, _attackOn, _eatOn, _slotsOn, _rowOn;
        // Each is set only when its food-cap rewrite found exactly one cap.
        // A mismatch leaves the method intact and keeps the custom row off.
        private static bool _canEatCap, _eatFoodCap;
        /// <summary>
        /// Snapshots taken at the last Sync, which the runner compares against current values to
        /// decide when to sync again.
        /// </summary>
        private static int _moduleRevision, _serverValues;
        private static bool _syncPending;
        /// <summary>
        /// Kept so Learn can store newly read baselines under the slider keys.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// The Game fields hold the snapped prefab values once known; the Declared fields are the
        /// slider defaults, starting from the built-in bases until a stamp or the prefab supplies
        /// better ones.
        /// </summary>
        private static float _healthGame, _staminaGame, _healthDeclared = VitalRules.BaseHealth,
            _staminaDeclared = VitalRules.BaseStamina;
        /// <summary>
        /// _baselineFailed stops NoticePrefab from retrying after reading the prefab throws.
        /// </summary>
        private static bool _healthKnown, _staminaKnown, _baselineFailed;
        /// <summary>
        /// Bodies holds each player's original fields without keeping the player alive; BodyList
        /// exists so RestoreBody can iterate over the players that have a baseline.
        /// </summary>
        private static ConditionalWeakTable<Player, Body> Bodies = new ConditionalWeakTable<Player, Body>();
        private static readonly List<WeakReference<Player>> BodyList = new List<WeakReference<Player>>();
        /// <summary>
        /// Unscaled food values per shared item data, recorded for both source prefabs and the
        /// copies they scale, so restoring writes originals back to each of them.
        /// </summary>
        private static ConditionalWeakTable<ItemDrop.ItemData.SharedData, FoodBase> Foods =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, FoodBase>();
        private static readonly List<WeakReference<ItemDrop.ItemData.SharedData>> FoodList =
            new List<WeakReference<ItemDrop.ItemData.SharedData>>();
        /// <summary>
        /// FoodList size that triggers a prune of dead references before the next new entry is
        /// added.
        /// </summary>
        private static int _pruneAt = 256;
        /// <summary>
        /// The native bar and shell objects currently hidden, compared so each object is hidden
        /// once and the right one is shown again.
        /// </summary>
        private static GameObject _nativeGo, _shellGo;
        private static CanvasGroup _nativeGroup;
        /// <summary>
        /// Alpha the native bar had before hiding, restored by ShowNative.
        /// </summary>
        private static float _nativeAlpha = 1f;

        /// <summary>
        /// Builds the Vitals slider group, prepares one Harmony instance per feature group without
        /// patching it, patches the connection hooks, hooks change events, registers a teardown and
        /// runs a first Sync.
        /// </summary>
        public static void Init(SettingsPage page, ConfigFile config)
        {
            _config = config;
            // Declared values from the stored stamp become the defaults of the base health and
            // stamina sliders below.
            string stamp = VitalBaseline.Read(config);
            _healthDeclared = VitalRules.Declared(stamp, "base_health", VitalRules.BaseHealth);
            _staminaDeclared = VitalRules.Declared(stamp, "base_stamina", VitalRules.BaseStamina);

            page.Fold("Vitals");
            // Rate sliders default to One and act as multipliers; On compares them with 1, so the
            // default leaves the game untouched.
            _regen = Watch(page.Slider("stamina_regen", "Stamina regen", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _delay = Watch(page.Slider("stamina_delay", "Regen delay", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _eitr = Watch(page.Slider("eitr_regen", "Eitr regen", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _run = Watch(page.Slider("run_stamina", "Run stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _jump = Watch(page.Slider("jump_stamina", "Jump stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _dodge = Watch(page.Slider("dodge_stamina", "Dodge stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _swim = Watch(page.Slider("swim_stamina", "Swim stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _sneak = Watch(page.Slider("sneak_stamina", "Sneak stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _block = Watch(page.Slider("block_stamina", "Block stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            // Base health and stamina are absolute values, so their default is the declared
            // baseline rather than a multiplier.
            _health = Watch(page.Slider("base_health", "Base health", _healthDeclared, VitalRules.HealthMin,
                VitalRules.HealthMax, VitalRules.StatStep, SettingPolicy.Synced, true));
            _stamina = Watch(page.Slider("base_stamina", "Base stamina", _staminaDeclared, VitalRules.StaminaMin,
                VitalRules.StaminaMax, VitalRules.StatStep, SettingPolicy.Synced, true));
            _attack = Watch(page.Slider("attack_stamina", "Attack stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _tool = Watch(page.Slider("tool_stamina", "Tool stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _foodHealth = Watch(page.Slider("food_health", "Food health", VitalRules.One, VitalRules.FoodMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _foodStamina = Watch(page.Slider("food_stamina", "Food stamina", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _foodEitr = Watch(page.Slider("food_eitr", "Food eitr", VitalRules.One, VitalRules.RateMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _foodTime = Watch(page.Slider("food_duration", "Food duration", VitalRules.One, VitalRules.FoodMin,
                VitalRules.RateMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _eat = Watch(page.Slider("food_eat_again", "Eat again", VitalRules.EatAgain, VitalRules.EatMin,
                VitalRules.EatMax, VitalRules.RateStep, SettingPolicy.Synced, true));
            _slots = Watch(page.Slider("food_slots", "Food slots", VitalRules.FoodSlots, VitalRules.SlotMin,
                VitalRules.SlotMax, 1f, SettingPolicy.Synced, true));
            page.Fold(null);

            // Each instance is registered with LedgerTrack as soon as it is created; the feature
            // groups are patched later, only when Sync finds them wanted.
            _body = new Harmony(BodyId); LedgerTrack.Patch(_body, "skills vitals body");
            _items = new Harmony(ItemsId); LedgerTrack.Patch(_items, "skills vitals items");
            _attackHook = new Harmony(AttackId); LedgerTrack.Patch(_attackHook, "skills vitals attack");
            _eatHook = new Harmony(EatId); LedgerTrack.Patch(_eatHook, "skills vitals eat");
            _slotsHook = new Harmony(SlotsId); LedgerTrack.Patch(_slotsHook, "skills vitals slots");
            // Unlike the feature groups, the connection hooks are patched right away, so creating
            // or destroying ZNet always triggers a Sync.
            var connection = new Harmony("miteren.cyribex.skills.vitals.connection");
            LedgerTrack.Patch(connection, "skills vitals connection");
            connection.PatchAll(typeof(ConnectionPatches));
            ModuleSetParity.PresenceChanged += PresenceChanged;

            // A persistent runner re-syncs when a setting, the module set or
            // the server-provided values change.
            var runner = new GameObject("CyriBex.Vitals", typeof(SyncRunner));
            UnityEngine.Object.DontDestroyOnLoad(runner);
            // A change only sets the pending flag, so several changes in one frame lead to a
            // single Sync in the runner's next LateUpdate.
            foreach (var setting in Watched) setting.Changed += RequestSync;
            // Teardown unsubscribes first, so restoring does not queue more syncs. It restores
            // fields before replacing the tables, because RestoreBody and RestoreItems read
            // baselines from them.
            Ledger.Add("skills vitals state", () =>
            {
                foreach (var setting in Watched) setting.Changed -= RequestSync;
                ModuleSetParity.PresenceChanged -= PresenceChanged;
                UnityEngine.Object.Destroy(runner);
                Watched.Clear();
                // Restore every changed Player field and food value and show
                // the native food bar again.
                RestoreBody();
                RestoreItems();
                ShowBars();
                if (_rowOn) HudDock.Unregister(FoodRowId);
                // New tables drop every captured baseline, so a later Init captures fresh ones.
                Bodies = new ConditionalWeakTable<Player, Body>();
                BodyList.Clear();
                Foods = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, FoodBase>();
                FoodList.Clear();
                _pruneAt = 256;
                _rowOn = _slotsOn = _eatOn = _attackOn = _itemsOn = _bodyOn = false;
                _canEatCap = _eatFoodCap = false;
                _syncPending = false;
                _stamina = _health = _block = _sneak = _swim = _dodge = _jump = _run = _eitr =
                    _delay = _regen = _slots = _eat = _foodTime = _foodEitr = _foodStamina =
                    _foodHealth = _tool = _attack = null;
                _config = null;
                _healthDeclared = VitalRules.BaseHealth;
                _staminaDeclared = VitalRules.BaseStamina;
                _healthGame = _staminaGame = 0f;
                // Clearing the known flags makes a later Init read the prefab again.
                _baselineFailed = _staminaKnown = _healthKnown = false;
            });
            Sync();
        }

        /// <summary>
        /// Adding in slider order is what ties each setting to its bit in ServerValues.
        /// </summary>
        private static Setting<float> Watch(Setting<float> setting)
        {
            Watched.Add(setting);
            return setting;
        }

        /// <summary>
        /// The body group is wanted when any multiplier differs from 1, or when base health or
        /// stamina differs from the learned prefab value; the absolute checks also pass whether
        /// that value is known yet.
        /// </summary>
        private static bool BodyActive()
        {
            return On(_regen, 1f) || On(_delay, 1f) || On(_eitr, 1f) || On(_run, 1f) ||
                   On(_jump, 1f) || On(_dodge, 1f) || On(_swim, 1f) || On(_sneak, 1f) ||
                   On(_block, 1f) ||
                   AbsoluteOn(_health, _healthKnown, _healthGame) ||
                   AbsoluteOn(_stamina, _staminaKnown, _staminaGame);
        }

        private static bool On(Setting<float> setting, float game)
        {
            return VitalRules.Differs(Value(setting, game), game);
        }

        /// <summary>
        /// On a connected client (ZNet exists and is not the server), Effective is told to consider
        /// the server-provided value. Anywhere else the local value is used.
        /// </summary>
        private static float Value(Setting<float> setting, float game)
        {
            if (setting != null) return VitalRules.Effective(ZNet.instance != null &&
                !ZNet.instance.IsServer(), setting.ServerHasValue, setting.Value, game);
            return game;
        }

        private static bool AbsoluteOn(Setting<float> setting, bool known, float game)
        {
            return VitalRules.AbsoluteOn(known, Value(setting, game), game);
        }

        /// <summary>
        /// Before the prefab value is known, the captured player value is written back unchanged.
        /// Chosen receives false here, where the multiplier writes in Write pass true with 1 as the
        /// game value.
        /// </summary>
        private static float Absolute(
            float baseline, Setting<float> setting, bool known, float game)
        {
            if (!known) return baseline;
            return VitalRules.Chosen(baseline, Value(setting, game), game, false);
        }

        // Reads the player prefab's base health and stamina once, as the
        // game's own defaults for the absolute settings.
        private static void NoticePrefab()
        {
            // && binds tighter than ||, so this returns after a failure or once both stats are
            // known.
            if (_baselineFailed || _healthKnown && _staminaKnown) return;
            var game = Game.instance;
            // Until a game and its player prefab exist this returns early, and the runner calls it
            // again next frame.
            var prefab = null == game ? null : game.m_playerPrefab;
            var player = prefab == null ? null : prefab.GetComponent<Player>();
            if (player == null) return;
            try
            {
                // Each stat is learned on its own, so one stat can become known while the other
                // waits.
                if (!_healthKnown) Learn(_health, "base_health",
                    ref _healthKnown, ref _healthGame, ref _healthDeclared, player.m_baseHP);
                if (!_staminaKnown) Learn(_stamina, "base_stamina",
                    ref _staminaKnown, ref _staminaGame, ref _staminaDeclared, player.m_baseStamina);
            }
            catch (Exception exception)
            {
                // The flag stops further attempts, and WarnOnce keys the message so it is logged
                // once.
                _baselineFailed = true;
                MwLog.WarnOnce("skills.vitals.baseline",
                    "skills: player base was not read (" + exception.GetType().Name + ")");
            }
        }

        /// <summary>
        /// A NaN or infinite prefab value leaves the stat unknown, so NoticePrefab tries again on
        /// later frames.
        /// </summary>
        private static void Learn(Setting<float> setting, string key, ref bool known,
            ref float game, ref float declared, float value)
        {
            // Snaps the game's value onto the slider, remembers it as the
            // declared default and requests a sync.
            if (known || setting == null ||
                float.IsNaN(value) || float.IsInfinity(value)) return;
            float snapped = SliderMath.Snap(
                value, setting.Min, setting.Max, setting.Step);
            // Retarget receives both the new snapped value and the previous declared default
            // before the new value is stored and declared is replaced.
            VitalBaseline.Retarget(setting, snapped, declared);
            VitalBaseline.Remember(_config, key, snapped);
            declared = snapped;
            game = snapped;
            known = true;
            // A pending sync makes the runner rewrite the player with the newly known game value.
            _syncPending = true;
        }

        /// <summary>Stamina cost multiplier from skill perks for one stat.</summary>
        internal static float PerksFactor(Stat stat, Player player) { return 1f - SkillPerks.CostShare(stat); }

        /// <summary>
        /// Presence changes sync at once instead of waiting for the runner.
        /// </summary>
        private static void PresenceChanged(ServerPresence presence) { Sync(); }
        private static void RequestSync() { _syncPending = true; }

        /// <summary>
        /// Builds a bitmask of which watched settings carry a server value. Example: if only the
        /// third setting has one, the mask is 1 &lt;&lt; 2 = 4. A change in any bit makes the
        /// runner sync again.
        /// </summary>
        private static int ServerValues()
        {
            int mask = 0;
            for (int index = 0; index < Watched.Count; index++)
                if (Watched[index].ServerHasValue) mask |= 1 << index;
            return mask;
        }

        private static bool ItemsActive()
        {
            return On(_foodHealth, 1f) || On(_foodStamina, 1f) || On(_foodEitr, 1f) || On(_foodTime, 1f);
        }

        /// <summary>
        /// NoticePrefab runs first so the known flags and game values are current before BodyActive
        /// and Write use them. The pending flag is cleared before the work, and the revision and
        /// mask snapshots are taken here for the runner to compare.
        /// </summary>
        private static void Sync()
        {
            NoticePrefab();
            _syncPending = false;
            _moduleRevision = ModuleSetParity.ModuleRevision;
            _serverValues = ServerValues();
            bool wanted = BodyActive();
            // The body group is handled inline because it applies to the local player. Baselines
            // are restored before unpatching so the player's fields return to their captured
            // values.
            if (wanted && !_bodyOn) { _body.PatchAll(typeof(BodyPatches)); _bodyOn = true; }
            else if (!wanted && _bodyOn) { RestoreBody(); _body.UnpatchSelf(); _bodyOn = false; }
            if (_bodyOn) ApplyBody(Player.m_localPlayer);

            SyncHook(_items, ref _itemsOn, ItemsActive(), typeof(ItemPatches),
                ApplyItems, RestoreItems);
            SyncHook(_attackHook, ref _attackOn, On(_attack, 1f) || On(_tool, 1f),
                typeof(AttackPatches), null, null);
            SyncHook(_eatHook, ref _eatOn, On(_eat, VitalRules.EatAgain), typeof(EatPatches), null, null);
            // Patching the slot group runs its transpilers during PatchAll, and they set the two
            // cap flags before SyncHud reads them.
            SyncHook(_slotsHook, ref _slotsOn, RequestedSlotCount() != VitalRules.FoodSlots, typeof(SlotPatches), null, null);
            // With the slot group off, the cap flags are cleared so SlotCount and the HUD fall
            // back to the default slot count.
            if (!_slotsOn) _canEatCap = _eatFoodCap = false;
            SyncHud();
        }

        /// <summary>
        /// Patches the group when it becomes wanted, and restores before unpatching when it stops.
        /// While the group stays on, apply runs on every Sync so changed values reach objects that
        /// already exist. A null harmony makes this a no-op.
        /// </summary>
        private static void SyncHook(Harmony harmony, ref bool on, bool want,
                                     Type patches, Action apply, Action restore)
        {
            if (harmony == null) return;
            if (want && !on) { harmony.PatchAll(patches); on = true; }
            else if (!want && on) { if (restore != null) restore(); harmony.UnpatchSelf(); on = false; }
            if (on && apply != null) apply();
        }

        // The first capture of a player is kept, so repeated writes always
        // start from the same baseline.
        private static void ApplyBody(Player player)
        {
            if (player == null) return;
            Body baseline;
            if (!Bodies.TryGetValue(player, out baseline))
            {
                baseline = Capture(player);
                Bodies.Add(player, baseline);
                BodyList.Add(new WeakReference<Player>(player));
            }
            // Write with restore false computes every field from the baseline, so a changed
            // setting never builds on an earlier write.
            Write(player, baseline, false);
        }

        /// <summary>
        /// Players that were collected, or that have no baseline, are skipped; the list itself is
        /// left as is.
        /// </summary>
        private static void RestoreBody()
        {
            for (int index = 0; index < BodyList.Count; index++)
            {
                Player player;
                Body baseline;
                if (!BodyList[index].TryGetTarget(out player) || player == null ||
                    !Bodies.TryGetValue(player, out baseline)) continue;
                Write(player, baseline, true);
            }
        }

        private static Body Capture(Player player)
        {
            return new Body
            {
                BaseHealth = player.m_baseHP,
                BaseStamina = player.m_baseStamina,
                StaminaRegen = player.m_staminaRegen,
                StaminaDelay = player.m_staminaRegenDelay,
                EitrRegen = player.m_eiterRegen,
                EitrDelay = player.m_eitrRegenDelay,
                Run = player.m_runStaminaDrain,
                Jump = player.m_jumpStaminaUsage,
                Dodge = player.m_dodgeStaminaUsage,
                SwimMin = player.m_swimStaminaDrainMinSkill,
                SwimMax = player.m_swimStaminaDrainMaxSkill,
                Sneak = player.m_sneakStaminaDrain,
                Block = player.m_blockStaminaDrain,
                Perfect = player.m_perfectBlockStaminaDrain,
            };
        }

        /// <summary>
        /// With restore set, every field gets its captured value; otherwise each field is its
        /// baseline run through Chosen with the current setting. The delay setting drives both
        /// stamina and eitr regen delay, swim drives the drain at both skill ends, and block drives
        /// both block and perfect-block drain.
        /// </summary>
        private static void Write(Player player, Body body, bool restore)
        {
            Put(ref player.m_baseHP, restore ? body.BaseHealth :
                Absolute(body.BaseHealth, _health, _healthKnown, _healthGame));
            Put(ref player.m_baseStamina, restore ? body.BaseStamina :
                Absolute(body.BaseStamina, _stamina, _staminaKnown, _staminaGame));
            Put(ref player.m_staminaRegen, restore ? body.StaminaRegen :
                VitalRules.Chosen(body.StaminaRegen, Value(_regen, 1f), 1f, true));
            float delay = restore ? 1f : Value(_delay, 1f);
            Put(ref player.m_staminaRegenDelay, restore ? body.StaminaDelay :
                VitalRules.Chosen(body.StaminaDelay, delay, 1f, true));
            Put(ref player.m_eitrRegenDelay, restore ? body.EitrDelay :
                VitalRules.Chosen(body.EitrDelay, delay, 1f, true));
            Put(ref player.m_eiterRegen, restore ? body.EitrRegen :
                VitalRules.Chosen(body.EitrRegen, Value(_eitr, 1f), 1f, true));
            Put(ref player.m_runStaminaDrain, restore ? body.Run :
                VitalRules.Chosen(body.Run, Value(_run, 1f), 1f, true));
            Put(ref player.m_jumpStaminaUsage, restore ? body.Jump :
                VitalRules.Chosen(body.Jump, Value(_jump, 1f), 1f, true));
            Put(ref player.m_dodgeStaminaUsage, restore ? body.Dodge :
                VitalRules.Chosen(body.Dodge, Value(_dodge, 1f), 1f, true));
            float swim = restore ? 1f : Value(_swim, 1f);
            Put(ref player.m_swimStaminaDrainMinSkill, restore ? body.SwimMin :
                VitalRules.Chosen(body.SwimMin, swim, 1f, true));
            Put(ref player.m_swimStaminaDrainMaxSkill, restore ? body.SwimMax :
                VitalRules.Chosen(body.SwimMax, swim, 1f, true));
            Put(ref player.m_sneakStaminaDrain, restore ? body.Sneak :
                VitalRules.Chosen(body.Sneak, Value(_sneak, 1f), 1f, true));
            float block = restore ? 1f : Value(_block, 1f);
            Put(ref player.m_blockStaminaDrain, restore ? body.Block :
                VitalRules.Chosen(body.Block, block, 1f, true));
            Put(ref player.m_perfectBlockStaminaDrain, restore ? body.Perfect :
                VitalRules.Chosen(body.Perfect, block, 1f, true));
        }

        /// <summary>
        /// Assigns only when the value differs, so repeated syncs leave equal fields untouched.
        /// </summary>
        private static void Put(ref float field, float next)
        {
            if (field != next) field = next;
        }

        // Creation and database sweeps all recompute from the source prefab.
        private static void ApplyItems()
        {
            // Does nothing unless the items group is patched.
            if (!_itemsOn) return;
            // Covers object database prefabs, then live world drops, then every humanoid's
            // inventory, so already existing items also pick up new multipliers.
            var objects = ObjectDB.instance;
            if (objects != null)
                foreach (GameObject prefab in objects.m_items)
                {
                    if (prefab == null) continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop != null) ScaleItem(drop.m_itemData);
                }
            var instances = ItemDrop.s_instances;
            if (instances != null)
                for (int index = 0; index < instances.Count; index++)
                    if (instances[index] != null) ScaleItem(instances[index].m_itemData);
            var characters = Character.GetAllCharacters();
            if (characters == null) return;
            foreach (Character character in characters)
            {
                var humanoid = character as Humanoid;
                Inventory inventory = humanoid == null ? null : humanoid.GetInventory();
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) ScaleItem(item);
            }
        }

        /// <summary>
        /// Dead references are pruned first. Every live shared data with a recorded baseline then
        /// gets its unscaled values back.
        /// </summary>
        private static void RestoreItems()
        {
            Prune(FoodList);
            for (int index = 0; index < FoodList.Count; index++)
            {
                ItemDrop.ItemData.SharedData data;
                FoodBase food;
                if (!FoodList[index].TryGetTarget(out data) || data == null ||
                    !Foods.TryGetValue(data, out food)) continue;
                WriteFood(data, food);
            }
        }

        private static void ScaleItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return;
            // The drop prefab's item provides the baseline, so repeated
            // scaling cannot compound.
            var source = Source(item);
            // Without a drop prefab, the item's own shared data serves as its source.
            var data = source != null && source.m_shared != null ? source.m_shared : item.m_shared;
            ScaleFood(item.m_shared, data);
        }

        private static ItemDrop.ItemData Source(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab == null) return null;
            var drop = item.m_dropPrefab.GetComponent<ItemDrop>();
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>
        /// Looks up the source's baseline, recording it from the source's current values the first
        /// time. The same baseline is also recorded under the target so restoring covers it. The
        /// target then gets the baseline scaled by the four multipliers. When target and source are
        /// the same object, the second record simply rewrites the same numbers.
        /// </summary>
        private static void ScaleFood(ItemDrop.ItemData.SharedData shared,
            ItemDrop.ItemData.SharedData source)
        {
            if (shared == null) return;
            if (source == null) source = shared;
            FoodBase baseline;
            if (!Foods.TryGetValue(source, out baseline))
            {
                // Items without food values are left untouched.
                if (!VitalRules.IsFood(ReadFood(source))) return;
                baseline = RememberFood(source, source.m_food, source.m_foodStamina,
                    source.m_foodEitr, source.m_foodBurnTime);
            }
            RememberFood(shared, baseline.Health, baseline.Stamina,
                baseline.Eitr, baseline.Duration);
            // Every pass scales the stored baseline rather than the current field, so applying
            // twice gives the same result as applying once.
            VitalRules.Food scaled = VitalRules.Apply(new VitalRules.Food
            {
                Health = baseline.Health,
                Stamina = baseline.Stamina,
                Eitr = baseline.Eitr,
                Duration = baseline.Duration,
            }, Value(_foodHealth, 1f), Value(_foodStamina, 1f),
                Value(_foodEitr, 1f), Value(_foodTime, 1f));
            Put(ref shared.m_food, scaled.Health);
            Put(ref shared.m_foodStamina, scaled.Stamina);
            Put(ref shared.m_foodEitr, scaled.Eitr);
            Put(ref shared.m_foodBurnTime, scaled.Duration);
        }

        /// <summary>
        /// Only used to decide, through IsFood, whether a source has food values worth recording.
        /// </summary>
        private static VitalRules.Food ReadFood(ItemDrop.ItemData.SharedData shared)
        {
            return new VitalRules.Food
            {
                Health = shared.m_food,
                Stamina = shared.m_foodStamina,
                Eitr = shared.m_foodEitr,
                Duration = shared.m_foodBurnTime,
            };
        }

        private static void WriteFood(ItemDrop.ItemData.SharedData shared, FoodBase baseline)
        {
            Put(ref shared.m_food, baseline.Health);
            Put(ref shared.m_foodStamina, baseline.Stamina);
            Put(ref shared.m_foodEitr, baseline.Eitr);
            Put(ref shared.m_foodBurnTime, baseline.Duration);
        }

        /// <summary>
        /// Creates an entry the first time shared data is seen, pruning first when the list has
        /// reached the threshold. The values are overwritten on every call, and the stored object
        /// is returned.
        /// </summary>
        private static FoodBase RememberFood(ItemDrop.ItemData.SharedData shared,
            float health, float stamina, float eitr, float duration)
        {
            FoodBase baseline;
            if (!Foods.TryGetValue(shared, out baseline))
            {
                if (FoodList.Count >= _pruneAt) Prune(FoodList);
                baseline = new FoodBase();
                Foods.Add(shared, baseline);
                FoodList.Add(new WeakReference<ItemDrop.ItemData.SharedData>(shared));
            }
            baseline.Health = health;
            baseline.Stamina = stamina;
            baseline.Eitr = eitr;
            baseline.Duration = duration;
            return baseline;
        }

        /// <summary>
        /// Compacts live references in place and trims the tail. Example: five entries with two
        /// collected leave write at 3, and RemoveRange drops the last two. The next threshold is
        /// the larger of 256 and twice the FoodList count, so 300 live foods move it to 600.
        /// </summary>
        private static void Prune<T>(List<WeakReference<T>> list) where T : class
        {
            int write = 0;
            for (int index = 0; index < list.Count; index++)
            {
                T live;
                if (list[index].TryGetTarget(out live)) list[write++] = list[index];
            }
            if (write != list.Count) list.RemoveRange(write, list.Count - write);
            _pruneAt = Math.Max(256, FoodList.Count * 2);
        }

        /// <summary>
        /// The custom row is used only when CustomFoodRow accepts the requested count, the slot
        /// group is on with both caps replaced, and Unity is not in batch mode. Otherwise the row
        /// is unregistered and the native bars are shown.
        /// </summary>
        private static void SyncHud()
        {
            bool custom = VitalRules.CustomFoodRow(RequestedSlotCount(),
                _slotsOn && _canEatCap && _eatFoodCap) && !Application.isBatchMode;
            if (custom)
            {
                // The row is registered once, but HideBars runs on every Sync so a HUD created
                // later is hidden too.
                if (!_rowOn)
                {
                    HudDock.Register(DockZone.LowerLeft, FoodRowId, "", BuildRow);
                    _rowOn = true;
                }
                HideBars();
            }
            else
            {
                if (_rowOn) { HudDock.Unregister(FoodRowId); _rowOn = false; }
                ShowBars();
            }
        }

        /// <summary>
        /// HudDock callback that builds the row inside the supplied content. It hides the native
        /// bars again first, lays cells out horizontally at their preferred size, and lets FoodRow
        /// create the cells.
        /// </summary>
        private static void BuildRow(RectTransform content)
        {
            HideBars();
            var row = new GameObject("Foods", typeof(RectTransform));
            row.transform.SetParent(content, false);
            var layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = false;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fitter = row.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            row.AddComponent<FoodRow>();
        }

        // The native bar is hidden through its CanvasGroup without changing
        // its active state; the original alpha is kept for restoring.
        private static void HideBars()
        {
            if (Application.isBatchMode) return;
            var hud = Hud.instance;
            RectTransform native = null != hud ? hud.m_foodBarRoot : null;
            // Only acts on a bar object other than the one already hidden. The previous one is
            // shown first, and a CanvasGroup is added when the bar has none.
            if (native != null && native.gameObject != _nativeGo)
            {
                ShowNative();
                var group = native.GetComponent<CanvasGroup>() ??
                    native.gameObject.AddComponent<CanvasGroup>();
                _nativeGo = native.gameObject; _nativeGroup = group; _nativeAlpha = group.alpha;
                group.alpha = 0f; group.blocksRaycasts = false;
            }
            // The shell is found by name under the CyriBex HUD root and hidden through MapHide
            // under the food row key.
            var root = GameObject.Find("CyriBex.Hud");
            Transform shell = root != null ? root.transform.Find("Food") : null;
            if (shell != null && shell.gameObject != _shellGo)
            {
                ShowShell();
                _shellGo = shell.gameObject;
                MapHide.SetHidden(_shellGo, FoodRowId, true);
            }
        }

        private static void ShowBars()
        {
            ShowNative();
            ShowShell();
        }

        /// <summary>
        /// Puts back the saved alpha and blocks raycasts again only if that alpha is visible.
        /// Clearing the references makes the next HideBars capture the bar again.
        /// </summary>
        private static void ShowNative()
        {
            if (_nativeGroup != null)
            {
                _nativeGroup.alpha = _nativeAlpha;
                _nativeGroup.blocksRaycasts = _nativeAlpha > 0.01f;
            }
            _nativeGroup = null; _nativeGo = null;
        }

        private static void ShowShell()
        {
            MapHide.SetHidden(_shellGo, FoodRowId, false);
            _shellGo = null;
        }

        /// <summary>
        /// Read by the transpiled CanEat and EatFood and by FoodRow. It returns the requested count
        /// only when both caps were replaced, and the default count otherwise.
        /// </summary>
        private static int SlotCount()
        {
            return _slotsOn && _canEatCap && _eatFoodCap ? RequestedSlotCount() : VitalRules.FoodSlots;
        }

        private static int RequestedSlotCount()
        {
            return VitalRules.Slots(Value(_slots, VitalRules.FoodSlots));
        }

        // Replaces the single constant 3 in a food method with SlotCount().
        // Any other shape leaves the method unchanged and keeps the custom
        // row off.
        private static IEnumerable<CodeInstruction> ReplaceCap(
            IEnumerable<CodeInstruction> instructions, string which)
        {
            // Counts loads of the constant 3 in either encoding and records per method whether
            // exactly one exists. Only then is that load replaced by a call to SlotCount, a
            // parameterless method returning int, so the stack shape stays the same. Example: two
            // matches give caps 2, the flag is false, and the code is returned unchanged.
            var code = new List<CodeInstruction>(instructions);
            int caps = 0;
            var method = AccessTools.Method(typeof(Vitals), "SlotCount");
            for (int index = 0; index < code.Count; index++)
                if (IsThree(code[index])) caps += 1;
            if (which == "CanEat") _canEatCap = caps == 1;
            else if (which == "EatFood") _eatFoodCap = caps == 1;
            if (caps != 1)
            {
                MwLog.WarnOnce("skills.vitals.slots." + which,
                    "skills: " + which + " food cap shape changed; leaving it unchanged");
                return code;
            }
            for (int index = 0; index < code.Count; index++)
            {
                if (!IsThree(code[index])) continue;
                code[index].opcode = OpCodes.Call;
                code[index].operand = method;
                break;
            }
            return code;
        }

        /// <summary>
        /// Matches the short opcode and the long form carrying an int operand of 3.
        /// </summary>
        private static bool IsThree(CodeInstruction instruction)
        {
            return instruction.opcode == OpCodes.Ldc_I4_3 ||
                (instruction.opcode == OpCodes.Ldc_I4 &&
                    instruction.operand is int value && value == 3);
        }

        /// <summary>
        /// Runs after a player becomes the local player, so a newly spawned character gets its
        /// baseline captured and the settings written.
        /// </summary>
        static class BodyPatches
        {
            [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
            [HarmonyPostfix]
            static void Local(Player __instance) { ApplyBody(__instance); }
        }

        /// <summary>
        /// Priority.Last makes these postfixes run after other postfixes on the same methods, so
        /// scaling sees their results.
        /// </summary>
        static class ItemPatches
        {
            [HarmonyPatch(typeof(ItemDrop), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Created(ItemDrop __instance)
            { if (__instance != null) ScaleItem(__instance.m_itemData); }

            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Loaded() { ApplyItems(); }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Copied() { ApplyItems(); }
        }

        /// <summary>
        /// Only the local player's modifiers are adjusted; other players keep the game's result.
        /// </summary>
        static class AttackPatches
        {
            [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Attack(Player __instance, ref float __result)
            {
                if (__instance == Player.m_localPlayer)
                    __result = VitalRules.StaminaModifier(__result, Value(_attack, 1f));
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentHomeItemModifier")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Tool(Player __instance, ref float __result)
            {
                if (__instance == Player.m_localPlayer)
                    __result = VitalRules.StaminaModifier(__result, Value(_tool, 1f));
            }
        }

        /// <summary>
        /// Replaces the game's result with a decision from the remaining time, the burn time and
        /// the eat-again setting. Without item data, or after teardown, the result stays untouched.
        /// </summary>
        static class EatPatches
        {
            [HarmonyPatch(typeof(Player.Food), "CanEatAgain")]
            [HarmonyPostfix]
            static void Again(Player.Food __instance, ref bool __result)
            {
                ItemDrop.ItemData item = __instance == null ? null : __instance.m_item;
                ItemDrop.ItemData.SharedData data = item == null ? null : item.m_shared;
                if (data == null || _eat == null) return;
                __result = VitalRules.CanEatAgain(__instance.m_time,
                    data.m_foodBurnTime, Value(_eat, VitalRules.EatAgain));
            }
        }

        /// <summary>
        /// Both transpilers share ReplaceCap, which sets the matching cap flag as each method is
        /// patched.
        /// </summary>
        static class SlotPatches
        {
            [HarmonyPatch(typeof(Player), "CanEat")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> CanEat(IEnumerable<CodeInstruction> instructions)
            { return ReplaceCap(instructions, "CanEat"); }

            [HarmonyPatch(typeof(Player), "EatFood")]
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> EatFood(IEnumerable<CodeInstruction> instructions)
            { return ReplaceCap(instructions, "EatFood"); }
        }

        /// <summary>
        /// One field per Player value that Write changes, holding its value from the first capture.
        /// </summary>
        private sealed class Body
        {
            public float BaseHealth, BaseStamina, StaminaRegen, StaminaDelay;
            public float EitrRegen, EitrDelay, Run, Jump, Dodge;
            public float SwimMin, SwimMax, Sneak, Block, Perfect;
        }

        private sealed class FoodBase
        {
            public float Health, Stamina, Eitr, Duration;
        }

        /// <summary>
        /// Runs every frame after Update, retrying NoticePrefab and syncing when a request is
        /// pending or either snapshot no longer matches.
        /// </summary>
        private sealed class SyncRunner : MonoBehaviour
        {
            private void LateUpdate()
            {
                NoticePrefab();
                if (_syncPending || _moduleRevision != ModuleSetParity.ModuleRevision ||
                    _serverValues != ServerValues()) Sync();
            }
        }

        /// <summary>
        /// Creating or destroying ZNet changes whether Value treats this process as a client, so
        /// both events resync.
        /// </summary>
        static class ConnectionPatches
        {
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Joined() { Sync(); }

            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Left() { Sync(); }
        }

        /// <summary>
        /// Creates a fixed number of cells once and each frame toggles and fills them from the
        /// local player's foods.
        /// </summary>
        private sealed class FoodRow : MonoBehaviour
        {
            private const int Capacity = VitalRules.ShownMax;

            private Image[] _icons;
            private TextMeshProUGUI[] _times;
            private GameObject[] _cells;
            /// <summary>
            /// Last second shown in each cell, with -1 meaning blank, so the text is rebuilt only
            /// when the second changes.
            /// </summary>
            private int[] _seconds;

            private void Awake()
            {
                _cells = new GameObject[Capacity];
                _icons = new Image[Capacity];
                _times = new TextMeshProUGUI[Capacity];
                _seconds = new int[Capacity];

                // Each cell is a 36 by 36 box, with the icon anchored slightly above centre and a
                // 14-high timer strip along the bottom edge.
                for (int slot = 0; slot < Capacity; slot++)
                {
                    var cell = new GameObject("Food" + slot, typeof(RectTransform));
                    cell.transform.SetParent(transform, false);
                    var layout = cell.AddComponent<LayoutElement>();
                    layout.preferredWidth = 36f; layout.preferredHeight = 36f;
                    HudParts.Box(cell.transform, Theme.PanelHud, Theme.Border, Theme.Radius, 1f);

                    var icon = new GameObject("Icon", typeof(RectTransform));
                    icon.transform.SetParent(cell.transform, false);
                    var iconRect = (RectTransform)icon.transform;
                    iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.62f);
                    iconRect.sizeDelta = new Vector2(22f, 22f);
                    var image = icon.AddComponent<Image>();
                    image.raycastTarget = false;
                    image.enabled = false;

                    var text = HudParts.Label(cell.transform, "Time", "", 11f, 0f);
                    RectTransform rect = text.rectTransform;
                    rect.anchorMin = new Vector2(0f, 0f);
                    rect.anchorMax = new Vector2(1f, 0f);
                    rect.pivot = new Vector2(0.5f, 0f);
                    rect.sizeDelta = new Vector2(0f, 14f);
                    rect.anchoredPosition = new Vector2(0f, 1f);

                    _cells[slot] = cell;
                    _icons[slot] = image;
                    _times[slot] = text;
                    _seconds[slot] = -1;
                }
            }

            private void Update()
            {
                // Guards against Update running before Awake has built the arrays.
                if (_cells == null) return;
                Player player = Player.m_localPlayer;
                var foods = player != null ? player.GetFoods() : null;
                int count = foods != null ? foods.Count : 0;
                // Shown picks how many cells are visible from the slot count and the number of
                // foods eaten.
                int shown = VitalRules.Shown(SlotCount(), count);
                for (int slot = 0; slot < Capacity; slot++)
                {
                    bool active = slot < shown;
                    if (_cells[slot].activeSelf != active) _cells[slot].SetActive(active);
                    if (!active) continue;
                    // Visible cells past the end of the food list are shown as empty slots.
                    Player.Food entry = slot < count ? foods[slot] : null;
                    if (entry == null || entry.m_item == null)
                    {
                        // An empty slot clears its icon and timer.
                        _icons[slot].enabled = false;
                        _times[slot].text = ""; _seconds[slot] = -1;
                        continue;
                    }
                    _icons[slot].enabled = true;
                    _icons[slot].sprite = ItemIcons.Get(entry.m_item);
                    // A food that can be eaten again pulses its alpha between 0.4 and 1.0 (0.7
                    // plus or minus 0.3), with a period of about 2π/5, roughly 1.26 seconds.
                    _icons[slot].color = entry.CanEatAgain()
                        ? new Color(1f, 1f, 1f, 0.7f + Mathf.Sin(Time.time * 5f) * 0.3f)
                        : Color.white;
                    // The remaining time is converted to a whole second using the game's food
                    // rate, and the label is rewritten only when that second changes.
                    int seconds = VitalRules.TimerSecond(entry.m_time, Game.m_foodRate);
                    if (_seconds[slot] != seconds)
                    {
                        _seconds[slot] = seconds;
                        _times[slot].text = VitalRules.TimeLeft(seconds, 1f);
                    }
                }
            }
        }
    }
}
