/*
 * Turns confirmed boss kills into permanent passive versions of the bosses' powers for the local
 * player. The client that owns a dying boss reports it to the server, which records it in a death
 * ledger. The ledger also receives the boss object's destruction, the defeat global key and owner
 * changes, each tagged with the peer that caused it. On each network tick the server sends due
 * credits to every peer. Each receiver checks that the sender is the server and that it is in
 * range, then stores the kill and unlock key on its player and reconciles. A one-second reconcile
 * from the guardian-power update keeps the attuned effects on the player with zero duration and
 * cooldown. Teardown through the ledger puts every taken-over effect back as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Skills {

public static class PassivePowers {
    /// <summary>
    /// When off, Reconcile empties the enabled set, so every tracked effect is restored or removed.
    /// </summary>
    static Setting<bool> _on;
    /// <summary>
    /// Passed to EarnedKey together with the squared distance from the player to the boss. It falls
    /// back to 50 before Init or after teardown.
    /// </summary>
    static Setting<float> _range;
    /// <summary>
    /// Converted through AttunementRules.Limit, and it defaults to 3 when unset.
    /// </summary>
    static Setting<float> _limit;

    // The synchronized record sticks to the player, while effect objects are a local attachment. A spawned character has no effect
    // object until its new SEMan absorbs the keys, so reconciliation must be allowed to create it without becoming attunement state.
    internal static bool AddingPassive { get; private set; }

    /// <summary>
    /// The player whose SEMan holds every Effects entry. When Reconcile sees a different player,
    /// all entries are restored first.
    /// </summary>
    static Player _player;
    /// <summary>
    /// Seconds until the next throttled Reconcile. Setting it to zero makes the next guardian-power
    /// update reconcile at once.
    /// </summary>
    static float _wait;
    /// <summary>
    /// Last seen ProgressivePowers state. When it changes, Reconcile restores all effects so they
    /// are applied again with the new settings.
    /// </summary>
    static float _bonus;
    static bool _progressive;
    static string[] _legacyDisabled = new string[0];
    /// <summary>
    /// Keyed by the status effect's NameHash, with at most one tracked instance per power.
    /// </summary>
    static readonly Dictionary<int, OwnedEffect> Effects = new Dictionary<int, OwnedEffect>();
    static readonly BossDeathLedger Deaths = new BossDeathLedger();
    /// <summary>
    /// Stable hashes of the boss prefab names, used to filter owner changes down to boss objects.
    /// </summary>
    static readonly HashSet<int> BossPrefabs = new HashSet<int>();
    const string FightRpc = "MW_Skills_FoughtBoss";
    const string MasteryRpc = "MW_Skills_Mastery.v1";
    static ZRoutedRpc _rpc;
    /// <summary>
    /// The scene BossPrefabs was built from. It is rebuilt only when ZNetScene.instance changes.
    /// </summary>
    static ZNetScene _bossScene;
    static bool _watchOwners;
    static ZDOMan _watched;
    /// <summary>
    /// Set for the length of one incoming routed RPC that carries death evidence, so handlers
    /// running inside it can name the peer that delivered it.
    /// </summary>
    static bool _arriving;
    static long _arrivalPeer;
    static int _arrivalMethod;
    static readonly int DefeatKeyMethod = "SetGlobalKey".GetStableHashCode();
    static readonly int DestroyMethod = "DestroyZDO".GetStableHashCode();
    /// <summary>
    /// Hashes of the routed methods whose arrival Arriving records.
    /// </summary>
    static readonly HashSet<int> DeathEvidence = new HashSet<int> { DefeatKeyMethod, DestroyMethod };

    /// <summary>
    /// Added tells whether this code created the effect, so restoring removes it. Otherwise it took
    /// over an existing instance, whose original Ttl and Cooldown are written back on restore.
    /// </summary>
    sealed class OwnedEffect {
        public StatusEffect Effect;
        public float Ttl, Cooldown;
        public bool Added;
        public PowerMasteryEffects Mastery;
    }

    /// <summary>
    /// Settings come first because Refresh and the RPC handlers read them. Patches and RPC handlers
    /// follow, and the registered teardown undoes all of it.
    /// </summary>
    public static void Init(SettingsPage page, string[] legacyDisabled) {
        _legacyDisabled = legacyDisabled;
        _on = page.Toggle("passive_powers", "Passive Forsaken powers", true);
        _range = page.Slider("passive_kill_range", "Kill credit range", 50f, 10f, 200f, 5f, SettingPolicy.AuthorityOnly, true);
        _limit = page.Slider("attune_limit", "Attuned power limit", 3f, 0f, 9f, 1f, SettingPolicy.AuthorityOnly, true);
        _on.Changed += Refresh;
        _limit.Changed += Refresh;
        var harmony = new Harmony("miteren.cyribex.skills.passivepowers");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "skills passive powers");
        PowerMasteryAdapters.Init();
        RegisterRpc();
        Ledger.Add("skills passive powers state", () => {
            _on.Changed -= Refresh;
            _limit.Changed -= Refresh;
            if (_rpc != null) _rpc.m_functions.Remove(FightRpc.GetStableHashCode());
            if (_rpc != null) _rpc.m_functions.Remove((FightRpc + ".Result").GetStableHashCode());
            if (_rpc != null) _rpc.m_functions.Remove(MasteryRpc.GetStableHashCode());
            ResetDeaths();
            if (_watched != null) _watched.m_onZDODestroyed -= OnZdoDestroyed;
            _watched = null;
            _rpc = null;
            // Runs before _player is cleared, because restoring needs that player's SEMan.
            Restore();
            _on = null;
            _range = null;
            _limit = null;
            _legacyDisabled = new string[0];
            _player = null;
            _wait = 0f;
        });
    }

    /// <summary>
    /// Called from ZNet.Awake and before each death report. It does nothing when the current
    /// instance already carries the handlers.
    /// </summary>
    static void RegisterRpc() {
        var network = ZRoutedRpc.instance;
        // Runs before the early return, so the destroy hook follows the current ZDOMan even when
        // the RPC instance is unchanged or missing.
        WatchDestroyed();
        if (network == null || network == _rpc) return;
        if (_rpc != null) {
            _rpc.m_functions.Remove(FightRpc.GetStableHashCode());
            _rpc.m_functions.Remove((FightRpc + ".Result").GetStableHashCode());
            _rpc.m_functions.Remove(MasteryRpc.GetStableHashCode());
        }
        // Pending deaths belong to the old network, so they are dropped whenever handlers move to
        // a new instance.
        ResetDeaths();
        RoutedRpcGuard.Register(FightRpc, FightRpc + ".Result", MasteryRpc);
        // Clearing any existing entry under the same hash first leaves exactly this handler for
        // the name on this instance.
        network.m_functions.Remove(FightRpc.GetStableHashCode());
        network.m_functions.Remove((FightRpc + ".Result").GetStableHashCode());
        network.Register<ZPackage>(FightRpc, OnBossDeath);
        network.Register<string, string, Vector3>(FightRpc + ".Result", OnValidatedDeath);
        network.m_functions.Remove(MasteryRpc.GetStableHashCode());
        network.Register<ZPackage>(MasteryRpc, OnMasteryDeath);
        _rpc = network;
    }

    // One network's lifecycle, not a clock: deaths are network data and owner stamps are network ids.
    static void ResetDeaths() {
        // Clearing _bossScene makes the next server tick rebuild BossPrefabs.
        Deaths.Clear();
        BossPrefabs.Clear();
        _bossScene = null;
        _watchOwners = false;
        _arriving = false;
        _arrivalPeer = 0;
    }

    static BossId Key(ZDOID id) { return new BossId(id.UserID, id.ID); }

    /// <summary>
    /// Runs only on the server. Packages over 1024 bytes are ignored, and any malformed read ends
    /// in the empty catch.
    /// </summary>
    static void OnBossDeath(long sender, ZPackage pkg) {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || pkg.Size() > 1024) return;
        try {
            var id = pkg.ReadZDOID();
            var prefab = pkg.ReadString();
            var key = pkg.ReadString();
            var position = pkg.ReadVector3();
            // The owner revision is an optional trailing ushort. A package that ends after the
            // position yields -1.
            int revision = pkg.GetPos() < pkg.Size() ? (int)pkg.ReadUShort() : -1;
            // A zero distance leaves only the prefab and defeat key to decide whether this is a
            // creditable boss.
            if (PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, key, 0f, 50f) == null) return;
            var report = Deaths.Report(Time.realtimeSinceStartup, sender, Key(id), prefab,
                prefab.GetStableHashCode(), key, position.x, position.y, position.z, Reachable(sender, position), revision);
            // Only the two capacity outcomes are logged. Other outcomes pass silently.
            if (report == DeathReport.SenderFull || report == DeathReport.QueueFull)
                MwLog.Debug("skills boss death report dropped: " + report);
        } catch (Exception) { } // A stale peer cannot turn a boss worth crediting into server work.
    }

    // The reporter is already strictly earned, so its horizontal position can at most denounce a boss real players could not reach.
    static bool Reachable(long sender, Vector3 position) {
        // Reports from this server's own routed id are taken as reachable without a position
        // check.
        if (_rpc != null && sender == _rpc.m_id) return true;
        try {
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            var reference = peer.GetRefPos();
            // Compares the horizontal offset from the reporting peer's reference position against
            // the near simulation distance. An unknown peer or any failure counts as unreachable.
            float radius = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
            return BossDeathLedger.WithinReach(position.x - reference.x, position.z - reference.z, radius);
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// With no scene the set stays empty, so owner watching is switched off.
    /// </summary>
    static void WatchOwners() {
        var scene = ZNetScene.instance;
        if (scene == _bossScene) return;
        _bossScene = scene;
        BossPrefabs.Clear();
        if (scene != null)
            foreach (var link in BossDiscovery.Links()) BossPrefabs.Add(link.Prefab.GetStableHashCode());
        _watchOwners = BossPrefabs.Count > 0;
    }

    static void OwnerChanging(ZDO zdo, long next) {
        long owner = zdo.GetOwner();
        // Fires only when a real owner (non-zero) hands the boss to someone else, including to
        // nobody (zero).
        if (owner != 0 && owner != next)
            Deaths.OwnerLeft(Time.realtimeSinceStartup, Key(zdo.m_uid), owner);
    }

    // Transport metadata, never a deserialized object. A relayed RPC still identifies the peer that produced its arrival.
    static long Actor(int method) {
        // During a matching arrival this is the peer that delivered the RPC. Otherwise the
        // evidence is credited to this node's own routed id.
        if (_arriving && _arrivalMethod == method) return _arrivalPeer;
        return ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0;
    }

    // The cleanup hook follows the currently running network: one death must not name another network's owner revision.
    static void WatchDestroyed() {
        var manager = ZDOMan.instance;
        if (manager == _watched) return;
        if (_watched != null) _watched.m_onZDODestroyed -= OnZdoDestroyed;
        _watched = manager;
        if (manager != null) manager.m_onZDODestroyed += OnZdoDestroyed;
    }

    static void OnZdoDestroyed(ZDO zdo) {
        // Returns early while nothing is pending, so ordinary object destruction costs almost
        // nothing.
        if (Deaths.Count == 0 || zdo == null) return;
        try {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var position = zdo.GetPosition();
            DeathCredit credit;
            // Gives the ledger who destroyed the object, its owner and owner revision, and the
            // prefab and position, so it can be matched with a pending report.
            var verdict = Deaths.Destroyed(Time.realtimeSinceStartup, Actor(DestroyMethod), Key(zdo.m_uid),
                zdo.GetOwner(), zdo.OwnerRevision, zdo.GetPrefab(), position.x, position.y, position.z, out credit);
            if (verdict != DeathVerdict.Credit && verdict != DeathVerdict.None)
                MwLog.Debug("skills boss death report dropped: " + verdict);
        } catch (Exception) { }
    }

    /// <summary>
    /// Runs after every ZNet.Update. Off the server, or with no RPC instance, any leftover death or
    /// owner-watch state is reset.
    /// </summary>
    static void ConfirmDeaths() {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || _rpc == null) {
            if (_watchOwners || !Deaths.Idle) ResetDeaths();
            return;
        }
        WatchOwners();
        if (Deaths.Idle) return;
        Deaths.SendDue(CreditBossDeath, (credit, error) =>
            MwLog.Warn("skills boss death credit not sent: " + error.Message));
        // Reports whose confirming game events never arrived in time are dropped here.
        int dropped = Deaths.Expire(Time.realtimeSinceStartup);
        if (dropped > 0) MwLog.Debug("skills boss death report dropped: the game's own death never followed it");
    }

    static void CreditBossDeath(DeathCredit credit) {
        var position = new Vector3(credit.X, credit.Y, credit.Z);
        // When the power counts kills, the mastery RPC goes out before the result RPC. Both are
        // broadcast to every peer (target 0).
        if (PowerMasteryRules.CountsKill(PowerMasteryRules.Power(BossDiscovery.Links(), credit.Prefab, credit.BossKey),
            credit.Prefab)) {
            var masteryPackage = new ZPackage();
            masteryPackage.Write(new ZDOID(credit.Id.User, credit.Id.Id));
            masteryPackage.Write(credit.Prefab);
            masteryPackage.Write(credit.BossKey);
            masteryPackage.Write(position);
            _rpc.InvokeRoutedRPC(0L, MasteryRpc, masteryPackage);
        }
        _rpc.InvokeRoutedRPC(0L, FightRpc + ".Result", credit.Prefab, credit.BossKey, position);
    }

    // The sender declaration is transport routing only; the final RPC sender is the validated credit authority.
    static void OnValidatedDeath(long sender, string prefab, string bossKey, Vector3 position) {
        try { GrantDeath(sender, prefab, bossKey, position, null); }
        catch (Exception) { }
    }

    static void OnMasteryDeath(long sender, ZPackage pkg) {
        try {
            if (ZNet.instance == null || pkg == null || pkg.Size() > 1024) return;
            var id = pkg.ReadZDOID();
            var prefab = pkg.ReadString();
            var key = pkg.ReadString();
            var position = pkg.ReadVector3();
            if (!PowerMasteryRules.CountsKill(PowerMasteryRules.Power(BossDiscovery.Links(), prefab, key), prefab)) return;
            var receipt = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ":" + id.ToString();
            GrantDeath(sender, prefab, key, position, receipt);
        } catch (Exception) { }
    }

    /// <summary>
    /// Handles both broadcasts. The mastery one carries a receipt made from the world UID and the
    /// boss ZDOID; the result one has a null receipt.
    /// </summary>
    static void GrantDeath(long sender, string prefab, string bossKey, Vector3 position, string receipt) {
        if (ZNet.instance == null) return;
        // The expected server id is our own UID on a host, or the server peer's UID on a client,
        // and 0 when there is no server peer.
        long server = ZNet.instance.IsServer() ? ZNet.GetUID() : (ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0);
        if (!PassivePowerRules.AcceptServer(sender, server)) return;
        var player = Player.m_localPlayer;
        if (player == null) return;
        string key = PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, bossKey,
            (player.transform.position - position).sqrMagnitude, _range == null ? 50f : _range.Value);
        if (key == null) return;
        string power = PowerMasteryRules.Power(BossDiscovery.Links(), prefab, bossKey);
        // Unlock state is read before the key is added below, so the first credited kill still
        // sees the power as locked.
        bool unlocked = PassivePowerRules.Unlocked(BossDiscovery.Links(), player.GetUniqueKeys()).Contains(power);
        if (receipt != null) {
            // If RecordDeath refuses the receipt, nothing else is granted for this death.
            if (!PowerMasteryRules.RecordDeath(player.m_customData, power, receipt, unlocked)) return;
        } else if (!unlocked && !player.m_customData.ContainsKey("mw.ski.kills." + power)) {
            // A locked power gets a counter of "0" when none exists, so the first result broadcast
            // never overwrites a count.
            player.m_customData["mw.ski.kills." + power] = "0";
        }
        PowerTooltip.Invalidate();
        if (!player.HaveUniqueKey(key)) {
            player.AddUniqueKey(key);
            MwLog.Debug("skills fought boss " + prefab + " key=" + key);
        }
        Reconcile(player);
    }

    public static int AttuneLimit { get { return AttunementRules.Limit(_limit == null ? 3f : _limit.Value); } }

    public static List<string> Earned(Player player) {
        // A null player passes null keys to the unlock rule.
        return PassivePowerRules.Unlocked(BossDiscovery.Links(), player == null ? null : player.GetUniqueKeys());
    }

    public static int Level(Player player, string power) {
        bool unlocked = player != null && Earned(player).Contains(power);
        // A missing or locked power is passed to Level as not unlocked, with kills read from null
        // data for a missing player.
        return PowerMasteryRules.Level(unlocked, PowerMasteryRules.Kills(player != null ? player.m_customData : null, power, unlocked));
    }

    public static List<string> Active(Player player) {
        var result = new List<string>();
        // Only the player the Effects entries belong to can report them.
        if (player == null || player != _player) return result;
        foreach (var owned in Effects.Values)
            if (Owns(owned.Effect) && player.GetSEMan().GetStatusEffect(owned.Effect.NameHash()) == owned.Effect)
                result.Add(owned.Effect.name);
        // Ordinal sorting gives a stable, culture-independent order.
        result.Sort(StringComparer.Ordinal);
        return result;
    }

    public static void Attune(Player player, string power, bool enabled) {
        if (player == null || player != Player.m_localPlayer) return;
        try {
            // Legacy settings are migrated before the change, so Set sees the current attunement
            // record.
            AttunementMigrationRules.Apply(player.m_customData, _legacyDisabled);
            // Reconciles only when Set reports that the record changed.
            if (AttunementRules.Set(player.m_customData, Earned(player), power, enabled, AttuneLimit, Available)) Reconcile(player);
        } catch (Exception) { }
    }

    public static bool Available(string power) {
        return ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(power.GetStableHashCode()) != null;
    }

    static bool Owns(StatusEffect effect) {
        OwnedEffect owned;
        // Needs the exact tracked instance, so a different effect with the same name is not
        // treated as passive.
        return effect != null && _player != null && _player == Player.m_localPlayer && !_player.IsDead() && _on != null && _on.Value &&
               Effects.TryGetValue(effect.NameHash(), out owned) && effect == owned.Effect;
    }

    // Attuned powers are running effects, so Skill Details must not repeat them as stale levels after an attunement expires.
    internal static bool IsAttuned(StatusEffect effect) {
        // Unlike Owns, this matches by name hash alone, so an instance that was replaced still
        // counts as attuned.
        return effect != null && _player != null && _player == Player.m_localPlayer && !_player.IsDead() && _on != null && _on.Value &&
               Effects.ContainsKey(effect.NameHash());
    }

    // Only TTL-0 owned effects are permanent skill modifiers.
    internal static bool IsHudPassive(StatusEffect effect) { return effect != null && effect.m_ttl == 0f && Owns(effect); }

    static int OwnedLevel(StatusEffect effect) {
        // Assumes the power is unlocked and reads _player. Every caller checks Owns first, which
        // guarantees a live local player.
        return PowerMasteryRules.Level(true, PowerMasteryRules.Kills(_player.m_customData, effect.name, true));
    }

    static void Restore() {
        PowerMasteryAdapters.RestoreSpeed();
        var manager = _player == null ? null : _player.GetSEMan();
        // Effects is cleared even when there is no manager, so nothing stale carries over to the
        // next player.
        if (manager != null) foreach (var entry in Effects) Restore(manager, entry.Key, entry.Value);
        Effects.Clear();
        PowerHud.Refresh();
    }

    internal static float Bonus(MasteryStat stat) {
        float value = 0f;
        foreach (var owned in Effects.Values) {
            // Only effects that are owned and still present add to the sum.
            if (!Owns(owned.Effect) || _player.GetSEMan().GetStatusEffect(owned.Effect.NameHash()) != owned.Effect) continue;
            value += PowerMasteryRules.Total(owned.Effect.name, OwnedLevel(owned.Effect), stat, PowerTuning.Strength(owned.Effect.name));
        }
        return value;
    }

    static void Restore(SEMan manager, int hash, OwnedEffect owned) {
        // If SEMan no longer holds this instance, it was already removed or replaced, so there is
        // nothing to put back.
        if (manager.GetStatusEffect(hash) != owned.Effect) return;
        if (owned.Added) manager.RemoveStatusEffect(hash, true);
        else {
            owned.Effect.m_ttl = owned.Ttl;
            owned.Effect.m_cooldown = owned.Cooldown;
            owned.Mastery?.Restore();
        }
    }

    /// <summary>
    /// Rebuilds everything from scratch after a setting change. Zeroing _wait also lets the next
    /// guardian-power update reconcile again.
    /// </summary>
    internal static void Refresh() {
        PowerTooltip.Invalidate();
        try { Restore(); _wait = 0f; Reconcile(Player.m_localPlayer); } catch (Exception) { }
    }

    static void Reconcile(Player player) {
        if (_player != player) {
            PowerTooltip.Invalidate();
            Restore();
            _player = player;
        }
        // The player switch above still takes place for null, dead or remote players; only the
        // apply step is skipped.
        if (player == null || player != Player.m_localPlayer || player.IsDead() || ObjectDB.instance == null) return;
        if (_progressive != ProgressivePowers.Enabled || _bonus != ProgressivePowers.EffectBonusPercent) {
            Restore();
            _progressive = ProgressivePowers.Enabled;
            _bonus = ProgressivePowers.EffectBonusPercent;
        }
        var unlocked = Earned(player);
        AttunementMigrationRules.Apply(player.m_customData, _legacyDisabled);
        var enabled = AttunementRules.Reconcile(player.m_customData, unlocked, AttuneLimit, Available);
        if (_on == null || !_on.Value) enabled.Clear();
        var manager = player.GetSEMan();
        // Keys are collected first because Effects cannot change while it is being enumerated.
        var remove = new List<int>();
        foreach (var entry in Effects)
            if (!enabled.Contains(entry.Value.Effect.name)) {
                Restore(manager, entry.Key, entry.Value);
                remove.Add(entry.Key);
            }
        foreach (int hash in remove) Effects.Remove(hash);
        foreach (var name in enabled) {
            var data = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
            if (data == null || _on == null || !_on.Value) continue;
            int hash = data.NameHash();
            var current = manager.GetStatusEffect(hash);
            OwnedEffect owned;
            // Takes over an effect when it is untracked or SEMan now holds a different instance,
            // as after a respawn.
            if (!Effects.TryGetValue(hash, out owned) || owned.Effect != current) {
                // If the player already has the effect running, that instance is taken over
                // instead of adding a second one.
                bool added = current == null;
                if (added) {
                    // The flag is raised only around this add, so the Setup prefix can tell a
                    // passive add from a normal activation. The finally block lowers it even if
                    // the add throws.
                    AddingPassive = true;
                    try { current = manager.AddStatusEffect(data, false, 0, 0f, -1); }
                    finally { AddingPassive = false; }
                }
                if (current == null) continue;
                // The original duration and cooldown are saved before they are zeroed below.
                // Otherwise restoring would write back zeros.
                owned = new OwnedEffect { Effect = current, Ttl = current.m_ttl, Cooldown = current.m_cooldown, Added = added,
                    Mastery = new PowerMasteryEffects(current) };
                Effects[hash] = owned;
            }
            // Mastery is applied again on every pass, so new kills raise the level without the
            // effect being re-added.
            owned.Mastery.Apply(data, PowerMasteryRules.Level(true,
                PowerMasteryRules.Kills(player.m_customData, name, true)), PowerTuning.Strength(name));
            // A duration of zero is what makes the effect permanent and counted as a HUD passive.
            current.m_ttl = 0f;
            current.m_cooldown = 0f;
        }
        PowerHud.Refresh();
    }

    static class Patches {
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup)), HarmonyPrefix]
        static bool SetupStart(StatusEffect __instance, Character character, bool __runOriginal = true) {
            if (!__runOriginal) return false;
            if (PassivePowerRules.PlayPowerStart(AddingPassive)) return true;
            __instance.m_character = character;
            return false;
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.ResetTime)), HarmonyPostfix]
        static void PowerReset(StatusEffect __instance) {
            if (!Owns(__instance) || !PassivePowerRules.PlayPowerStart(AddingPassive)) return;
            if (!string.IsNullOrEmpty(__instance.m_startMessage))
                __instance.m_character.Message(__instance.m_startMessageType, __instance.m_startMessage, 0, null, false);
            __instance.TriggerStartEffects();
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyAttack)), HarmonyPostfix]
        static void PassiveDamage(SE_Stats __instance, ref HitData hitData) {
            try {
                if (!Owns(__instance) || hitData == null) return;
                // Scales every damage type by one plus the mastery total; for example, a total of
                // 0.1 gives 1.1 times damage.
                hitData.m_damage.Modify(1f + PowerMasteryRules.Total(__instance.name, OwnedLevel(__instance),
                    MasteryStat.Damage, PowerTuning.Strength(__instance.name)));
            } catch (Exception) { }
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.UpdateStatusEffect)), HarmonyPostfix]
        static void PassiveEitr(SE_Stats __instance, float dt) {
            try {
                if (!Owns(__instance)) return;
                // Eitr scales with the frame's dt, so the gain per second does not depend on frame
                // rate.
                float eitr = PowerMasteryRules.EitrOverTime(__instance.name, OwnedLevel(__instance), dt,
                    PowerTuning.Strength(__instance.name));
                if (eitr > 0f) _player.AddEitr(eitr);
            } catch (Exception) { }
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyStaminaRegen)), HarmonyPostfix]
        static void ColdRegen(SE_Stats __instance, ref float staminaRegen) {
            try {
                if (!Owns(__instance)) return;
                var manager = _player.GetSEMan();
                // Being cold or freezing unlocks the cold-weather stamina bonus for powers that
                // grant one.
                bool cold = manager.HaveStatusEffect(SEMan.s_statusEffectCold) || manager.HaveStatusEffect(SEMan.s_statusEffectFreezing);
                staminaRegen += PowerMasteryRules.ColdStaminaRegen(__instance.name, OwnedLevel(__instance), cold,
                    PowerTuning.Strength(__instance.name));
            } catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update)), HarmonyPostfix]
        static void ServerTick() {
            try { ConfirmDeaths(); } catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyPrefix]
        static void Arriving(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg) {
            try {
                _arriving = false;
                if (Deaths.Count == 0 || !__instance.m_server ||
                    !RoutedSender.TryPeek(pkg, DeathEvidence, out _arrivalMethod, out long sender)) return;
                _arrivalPeer = RoutedSender.ArrivalPeer(__instance, rpc);
                _arriving = true;
            } catch (Exception) { _arriving = false; }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyFinalizer]
        static void Arrived() { _arriving = false; }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey)), HarmonyPrefix]
        static void DefeatKey(string name) {
            try {
                if (Deaths.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                Deaths.DefeatKeySet(Actor(DefeatKeyMethod), name);
            } catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal)), HarmonyPrefix]
        static void OwnerChange(ZDO __instance, long uid) {
            if (!_watchOwners || !BossPrefabs.Contains(__instance.GetPrefab())) return;
            try { OwnerChanging(__instance, uid); } catch (Exception) { }
        }

        // ZDOMan and the boss-scene list are per-client structures, so ownership history is network-scoped, not app-lifetime.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
        static void NetworkStarted() {
            try { RegisterRpc(); } catch (Exception) { }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
        static void BossDied(Character __instance) {
            try { ReportDeath(__instance); } catch (Exception) { }
        }

        /// <summary>
        /// Only the owning client of a boss with a defeat key reports, so each death is sent once.
        /// It uses the same prefab and key check the server applies.
        /// </summary>
        static void ReportDeath(Character __instance) {
            if (!__instance.m_boss || string.IsNullOrEmpty(__instance.m_defeatSetGlobalKey)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            string key = __instance.m_defeatSetGlobalKey;
            var position = __instance.transform.position;
            if (PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, key, 0f, 50f) == null) return;
            // Registering here covers a network that started before these handlers were attached.
            RegisterRpc();
            if (_rpc == null) return;
            var id = view.GetZDO();
            var package = new ZPackage();
            package.Write(id.m_uid);
            package.Write(prefab);
            package.Write(key);
            package.Write(position);
            package.Write(id.OwnerRevision);
            // The owner revision goes last, matching the optional trailing read in OnBossDeath.
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), FightRpc, package);
        }

        [HarmonyPatch(typeof(Player), "UpdateGuardianPower"), HarmonyPostfix]
        static void Update(Player __instance, float dt) {
            if (__instance != Player.m_localPlayer) return;
            // A new player resets the wait, so the first update reconciles at once.
            if (_player != __instance) _wait = 0f;
            _wait -= dt;
            if (_wait > 0f) return;
            _wait = 1f;
            try { Reconcile(__instance); } catch (Exception) { }
        }
    }
}

}
