/*
 * Turns boss powers the local player has earned into passive status effects, and confirms boss
 * deaths on the server before anyone is credited. The boss owner's client reports a death from a
 * prefix on Character.OnDeath. The server queues that report in the ledger and matches it against
 * destroy events, defeat-key calls and owner changes. Due credits are then broadcast, and each
 * client credits its local player when in range by adding a unique key and, for mastery, a
 * receipt-keyed kill. Reconcile runs about once a second and on setting changes, applying or
 * restoring entries in the shared static Effects map under the attune limit. Init must run first,
 * and its ledger teardown undoes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills;

/// Turns the Forsaken powers a player has earned by fighting the boss into passive status effects, up
/// to an attuned power limit.  A boss death is reported by the boss's owner, confirmed on the server
/// against the game's own death evidence, and then credited to the players near it.
public static class PassivePowers
{
    /// <summary>
    /// Keyed by status effect name hash; each entry remembers the exact effect instance adopted for
    /// a power, whether this code added it, and its mastery tweaks.
    /// </summary>
    static readonly Dictionary<int, OwnedEffect> Effects = new();
    /// <summary>
    /// Power names admitted by the last full Reconcile, kept with _heldFor so PutBack can reapply
    /// them while a setting is pending.
    /// </summary>
    static readonly List<string> Held = new();
    /// <summary>
    /// Pending boss death reports; its Count and Idle let the evidence hooks return at once when
    /// nothing is waiting.
    /// </summary>
    static readonly BossDeathLedger Deaths = new();
    /// <summary>
    /// Stable hashes of linked boss prefabs for the current scene, used to filter OwnerChange so
    /// other ZDOs cost one lookup.
    /// </summary>
    static readonly HashSet<int> BossPrefabs = new();
    /// <summary>
    /// Routed method hashes whose arriving sender Arriving records, so Actor can name the peer
    /// behind a defeat key or a destroy.
    /// </summary>
    static readonly int DefeatKeyMethod = "SetGlobalKey".GetStableHashCode();
    static readonly int DestroyMethod = "DestroyZDO".GetStableHashCode();
    static readonly HashSet<int> DeathEvidence = new() { DefeatKeyMethod, DestroyMethod };

    sealed class OwnedEffect : PowerShareState<StatusEffect>
    {
        /// <summary>
        /// Set in ApplyPower right after an entry is created or re-adopted, so Share and
        /// ApplyClimateFrost dereference it without a null check.
        /// </summary>
        public PowerMasteryEffects? Mastery;

        public OwnedEffect() : base(StatSources.SharesChanged)
        {
        }
    }
    /// <summary>
    /// Player id that Held belongs to; PutBack only runs when it matches the current player.
    /// </summary>
    static long _heldFor;
    /// <summary>
    /// True only around ApplyPower's AddStatusEffect call; SetupStart and PowerReset read it
    /// through PlayPowerStart to tell a passive add from a real cast.
    /// </summary>
    internal static bool AddingPassive { get; private set; }
    static Setting<bool>? _on;
    static Setting<float>? _range;
    static Setting<float>? _limit;
    /// <summary>
    /// Player whose effects are recorded in Effects; a different player makes Reconcile restore
    /// everything first.
    /// </summary>
    static Player? _player;
    /// <summary>
    /// Seconds until the throttled Update patch reconciles again; zero forces the next tick to run.
    /// </summary>
    static float _wait;

    /// <summary>
    /// Creates the three settings, hooks Refresh to the toggle and limit, applies the patches and
    /// registers the routed calls. It then records a teardown that reverses each step in turn.
    /// </summary>
    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("passive_powers", "Passive Forsaken powers", true);
        _range = page.Slider("passive_kill_range", "Kill credit range", PassivePowerRules.DefaultRange,
            PassivePowerRules.MinRange, PassivePowerRules.MaxRange, 5f,
            SettingPolicy.ServerSynced, true);
        _limit = page.Slider("attune_limit", "Attuned power limit", AttunementRules.DefaultLimit, 0f, 9f, 1f,
            SettingPolicy.ServerSynced, true);
        // Only the toggle and the limit trigger Refresh; range is read fresh in GrantDeath each
        // time.
        _on.Changed += Refresh;
        _limit.Changed += Refresh;

        var harmony = new Harmony("miteren.cyribex.skills.passivepowers");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "skills passive powers");
        PowerMasteryAdapters.Init();
        RegisterRpc();

        Ledger.Add("skills passive powers state", () =>
        {
            _on.Changed -= Refresh;
            _limit.Changed -= Refresh;
            if (_rpc != null) _rpc.m_functions.Remove(FightRpc.GetStableHashCode());
            if (_rpc != null) _rpc.m_functions.Remove("MW_Skills_FoughtBoss.Result".GetStableHashCode());
            if (_rpc != null) _rpc.m_functions.Remove(MasteryRpc.GetStableHashCode());
            // Clears pending reports and the prefab filter before the destroy hook is detached.
            ResetDeaths();
            if (_watched != null) _watched.m_onZDODestroyed -= OnZdoDestroyed;
            _watched = null;
            _rpc = null;
            // Restore runs while _player is still set, so it can reach that player's SEMan to
            // remove added effects.
            Restore();
            _on = null;
            _range = _limit = null;
            _player = null;
            _wait = 0f;
            Held.Clear();
            _heldFor = 0;
        });
    }

    const string FightRpc = "MW_Skills_FoughtBoss";
    const string MasteryRpc = "MW_Skills_Mastery.v1";
    /// <summary>
    /// The routed RPC instance the handlers currently sit on; a different instance means a new
    /// network.
    /// </summary>
    static ZRoutedRpc? _rpc;
    /// <summary>
    /// Scene that BossPrefabs was built for; null forces WatchOwners to rebuild.
    /// </summary>
    static ZNetScene? _bossScene;
    static bool _watchOwners;
    static ZDOMan? _watched;
    /// <summary>
    /// _arriving, _arrivalPeer and _arrivalMethod hold the sender of the routed call being handled,
    /// only between the Arriving prefix and the Arrived finalizer.
    /// </summary>
    static bool _arriving;
    static long _arrivalPeer;
    static int _arrivalMethod;

    /// <summary>
    /// Called from Init, the ZNet.Awake postfix and ReportDeath, and does nothing new while the
    /// same instance is already registered. WatchDestroyed runs first so the destroy hook follows
    /// ZDOMan even when the routed instance is unchanged.
    /// </summary>
    static void RegisterRpc()
    {
        var rpc = ZRoutedRpc.instance;
        WatchDestroyed();
        if (rpc == null || ReferenceEquals(rpc, _rpc))
            return;
        // Handlers are taken off the previous instance so it no longer feeds this code's state.
        if (_rpc != null)
        {
            _rpc.m_functions.Remove(FightRpc.GetStableHashCode());
            _rpc.m_functions.Remove("MW_Skills_FoughtBoss.Result".GetStableHashCode());
            _rpc.m_functions.Remove(MasteryRpc.GetStableHashCode());
        }
        // A network has started or replaced another, so the old one's wounds leave with it.
        ResetDeaths();
        // Routed ids share one table across mods, so the guard claims these before they are registered.
        RoutedRpcGuard.Register(FightRpc, "MW_Skills_FoughtBoss.Result", MasteryRpc);
        // Clears anything already under these ids on the new instance, so the following Register
        // calls always install these handlers.
        rpc.m_functions.Remove(FightRpc.GetStableHashCode());
        rpc.m_functions.Remove("MW_Skills_FoughtBoss.Result".GetStableHashCode());
        rpc.Register<ZPackage>(FightRpc, OnBossDeath);
        rpc.Register<string, string, Vector3>("MW_Skills_FoughtBoss.Result", OnValidatedDeath);
        rpc.m_functions.Remove(MasteryRpc.GetStableHashCode());
        rpc.Register<ZPackage>(MasteryRpc, OnMasteryDeath);
        _rpc = rpc;
    }

    /// <summary>
    /// Drops every pending report and the owner filter; a null _bossScene makes the next server
    /// tick rebuild BossPrefabs.
    /// </summary>
    static void ResetDeaths()
    {
        Deaths.Clear();
        BossPrefabs.Clear();
        _bossScene = null;
        _watchOwners = false;
        _arriving = false;
        _arrivalPeer = 0;
    }

    /// <summary>
    /// Ledger identity of a boss object, built from its ZDOID user and id.
    /// </summary>
    static BossId Key(ZDOID id) => new(id.UserID, id.ID);

    /// The server's side of a boss death report sent by the boss's owner.  The report is queued until
    /// the game's own death evidence confirms it.
    static void OnBossDeath(long sender, ZPackage? pkg)
    {
        // Only the server judges reports, and an oversized package is dropped unread.
        // ReadZDOID throws on its own when the package is wrong.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || pkg.Size() > 1024)
            return;
        try
        {
            // Package layout matches ReportDeath: ZDOID, prefab name, defeat key, position, then
            // an optional owner revision.
            var id = pkg.ReadZDOID();
            var prefab = pkg.ReadString();
            var bossKey = pkg.ReadString();
            var position = pkg.ReadVector3();
            // Revision is -1 when the package ends after the position.
            var revision = pkg.GetPos() < pkg.Size() ? pkg.ReadUShort() : -1;
            // With zero separation this is the same link check ReportDeath makes; a boss with no
            // linked power is not queued.
            if (PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, bossKey, 0, PassivePowerRules.DefaultRange) == null)
                return;
            // Reachability is judged now, from where the sender stands at report time, and travels
            // with the report into the ledger.
            var report = Deaths.Report(Time.realtimeSinceStartup, sender, Key(id), prefab,
                prefab.GetStableHashCode(), bossKey, position.x, position.y, position.z,
                Reachable(sender, position), revision);
            // Other outcomes stay quiet; only a full sender or queue slot is logged.
            if (report is DeathReport.SenderFull or DeathReport.QueueFull)
                MwLog.Debug("skills boss death report dropped: " + report);
        }
        catch (Exception)
        {
            // Malformed evidence grants nothing; the boss itself proceeds untouched.
        }
    }

    /// <summary>
    /// Whether the reported death lies within the sending peer's near simulation distance, measured
    /// on x and z only.
    /// </summary>
    static bool Reachable(long sender, Vector3 position)
    {
        // The server's own routed id is always accepted, since a host reporting its own kill has
        // no peer entry.
        if (_rpc != null && sender == _rpc.m_id)
            return true;
        try
        {
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
                return false;
            var pos = peer.GetRefPos();
            // The death must lie within the near simulation distance of the sending peer.
            return BossDeathLedger.WithinReach(position.x - pos.x, position.z - pos.z,
                ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance);
        }
        catch (Exception)
        {
            // An unknown peer or any lookup failure counts as out of reach.
            return false;
        }
    }

    /// Owner changes are watched only for the Forsaken prefabs of the current scene, so every other ZDO
    /// stays outside the evidence path.  A new scene rebuilds the set.
    static void WatchOwners()
    {
        // Rebuilt only when the ZNetScene instance changes; without a scene, or with no linked
        // prefabs, _watchOwners stays false and OwnerChange returns on its first check.
        var scene = ZNetScene.instance;
        if (ReferenceEquals(scene, _bossScene))
            return;
        _bossScene = scene;
        BossPrefabs.Clear();
        if (scene != null)
            foreach (var link in BossDiscovery.Links())
                BossPrefabs.Add(link.Prefab.GetStableHashCode());
        _watchOwners = BossPrefabs.Count > 0;
    }

    /// <summary>
    /// Called from a prefix, so GetOwner still returns the owner before the change. Example: owner
    /// 5 handing to 7 records that 5 left; owner 0 or a handover from 5 to 5 records nothing.
    /// </summary>
    static void OwnerChanging(ZDO zdo, long next)
    {
        // Only a real change away from an existing owner is recorded against that owner.
        var owner = zdo.GetOwner();
        if (owner != 0 && owner != next)
            Deaths.OwnerLeft(Time.realtimeSinceStartup, Key(zdo.m_uid), owner);
    }

    /// <summary>
    /// Attributes a piece of evidence. Inside a routed call for that same method it is the arriving
    /// peer; otherwise it is the local routed id, as for an action taken on the server itself, or 0
    /// without a network. Example: DestroyZDO routed from peer 42 gives 42, while a defeat key set
    /// during that call gives the local id.
    /// </summary>
    static long Actor(int method) =>
        _arriving && _arrivalMethod == method ? _arrivalPeer :
            ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0;

    /// <summary>
    /// Moves the destroy subscription to the current ZDOMan and unsubscribes the old one, so each
    /// destroy reaches OnZdoDestroyed once.
    /// </summary>
    static void WatchDestroyed()
    {
        var manager = ZDOMan.instance;
        if (ReferenceEquals(manager, _watched))
            return;
        if (_watched != null)
            _watched.m_onZDODestroyed -= OnZdoDestroyed;
        _watched = manager;
        if (manager != null)
            manager.m_onZDODestroyed += OnZdoDestroyed;
    }

    /// Destroy-side evidence for a reported boss death.
    static void OnZdoDestroyed(ZDO zdo)
    {
        // Cheap exits first, since every ZDO destruction passes through here.
        if (Deaths.Count == 0 || zdo == null)
            return;
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            var position = zdo.GetPosition();
            // Matches the destroyed object against pending reports by id, owner, owner revision,
            // prefab and position; a match is sent later by SendDue in ConfirmDeaths.
            var verdict = Deaths.Destroyed(Time.realtimeSinceStartup, Actor(DestroyMethod),
                Key(zdo.m_uid), zdo.GetOwner(), zdo.OwnerRevision, zdo.GetPrefab(),
                position.x, position.y, position.z, out var credit);
            // Any verdict other than Credit or the enum's zero value is logged.
            if (verdict != DeathVerdict.Credit && verdict != default)
                MwLog.Debug("skills boss death report dropped: " + verdict);
        }
        catch (Exception)
        {
            // Malformed destruction grants nothing, and the game's destroy path proceeds unchanged.
        }
    }

    /// <summary>
    /// Runs after every ZNet.Update. Off the server, or before registration, tracking is reset only
    /// when something is active, so clients do no per-frame work.
    /// </summary>
    static void ConfirmDeaths()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || _rpc == null)
        {
            if (_watchOwners || !Deaths.Idle)
                ResetDeaths();
            return;
        }
        // Keeps the owner filter current before any due report is sent.
        WatchOwners();
        if (Deaths.Idle)
            return;
        // Each report ready for credit goes to CreditBossDeath, and a failed send is logged
        // through the callback instead of stopping the rest.
        Deaths.SendDue(CreditBossDeath, (credit, e) =>
            MwLog.Warn($"skills boss death credit not sent: {e.Message}"));
        if (Deaths.Expire(Time.realtimeSinceStartup) > 0)
            MwLog.Debug("skills boss death report dropped: the game's own death never followed it");
    }

    /// <summary>
    /// Broadcasts a confirmed death to every peer, the server included. When the kill counts for
    /// mastery, a mastery packet carrying the boss id is sent before the plain result. _rpc is
    /// non-null here because ConfirmDeaths checked it.
    /// </summary>
    static void CreditBossDeath(DeathCredit credit)
    {
        var position = new Vector3(credit.X, credit.Y, credit.Z);
        if (PowerMasteryRules.CountsKill(
            PowerMasteryRules.Power(BossDiscovery.Links(), credit.Prefab, credit.BossKey),
            credit.Prefab))
        {
            var mastery = new ZPackage();
            mastery.Write(new ZDOID(credit.Id.User, credit.Id.Id));
            mastery.Write(credit.Prefab);
            mastery.Write(credit.BossKey);
            mastery.Write(position);
            _rpc.InvokeRoutedRPC(0L, MasteryRpc, mastery);
        }
        _rpc.InvokeRoutedRPC(0L, "MW_Skills_FoughtBoss.Result", credit.Prefab, credit.BossKey, position);
    }

    /// <summary>
    /// Result path: no receipt, so GrantDeath grants the key but records no mastery kill.
    /// </summary>
    static void OnValidatedDeath(long sender, string prefab, string bossKey, Vector3 position)
    {
        try { GrantDeath(sender, prefab, bossKey, position, null); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs on every peer, with no server check here; GrantDeath still accepts only the server as
    /// sender.
    /// </summary>
    static void OnMasteryDeath(long sender, ZPackage? pkg)
    {
        try
        {
            if (ZNet.instance == null || pkg == null || pkg.Size() > 1024)
                return;
            var id = pkg.ReadZDOID();
            var prefab = pkg.ReadString();
            var bossKey = pkg.ReadString();
            var position = pkg.ReadVector3();
            if (!PowerMasteryRules.CountsKill(PowerMasteryRules.Power(
                BossDiscovery.Links(), prefab, bossKey), prefab))
                return;
            // The receipt joins the world id and boss ZDOID, tying one mastery kill to one boss
            // object in one world.
            var world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            string receipt = world + ":" + id.ToString();
            GrantDeath(sender, prefab, bossKey, position, receipt);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Credits the local player for a death the server confirmed, then reconciles effects. The
    /// sender must be the server, which is this process's UID on a host and the server peer's UID
    /// on a client.
    /// </summary>
    static void GrantDeath(long sender, string prefab, string bossKey, Vector3 position, string? receipt)
    {
        if (ZNet.instance == null)
            return;
        var server = ZNet.instance.IsServer() ? ZNet.GetUID()
            : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
        if (!PassivePowerRules.AcceptServer(sender, server))
            return;
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        // Squared distance, passed as it is to EarnedKey along with the range setting (50 when
        // unset).
        var separation = (player.transform.position - position).sqrMagnitude;
        var key = PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, bossKey, separation, _range == null ? PassivePowerRules.DefaultRange : _range.Value);
        if (key == null)
            return;
        var power = PowerMasteryRules.Power(BossDiscovery.Links(), prefab, bossKey);
        // Computed before the key is added, so it tells whether the power was already unlocked
        // before this death.
        var already = PassivePowerRules.Unlocked(BossDiscovery.Links(), player.GetUniqueKeys()).Contains(power);
        if (receipt != null)
        {
            // With a receipt, RecordDeath decides whether the kill counts; a false return stops
            // the grant entirely.
            if (!PowerMasteryRules.RecordDeath(player.m_customData, power, receipt, already))
                return;
        }
        else if (!already && !player.m_customData.ContainsKey(PowerMasteryRules.KillPrefix + power))
            player.m_customData[PowerMasteryRules.KillPrefix + power] = "0";
        PowerTooltip.Invalidate();
        if (!player.HaveUniqueKey(key))
        {
            player.AddUniqueKey(key);
            MwLog.Debug($"skills fought boss {prefab} key={key}");
        }
        // Reconciles even when the key was already held, so a mastery change takes effect at once.
        Reconcile(player);
    }

    /// <summary>
    /// Null while the limit setting is pending; callers treat null as a reason to leave attunement
    /// as it is.
    /// </summary>
    internal static int? AttuneLimit => (_limit?.Pending ?? false)
        ? null : AttunementRules.Limit(_limit == null ? AttunementRules.DefaultLimit : _limit.Value);

    /// <summary>
    /// Powers unlocked by the player's unique keys; a null player passes null keys.
    /// </summary>
    public static List<string> Earned(Player? player) => PassivePowerRules.Unlocked(
        BossDiscovery.Links(), player == null ? null : player.GetUniqueKeys());

    public static int Level(Player? player, string power)
    {
        var earned = player != null && Earned(player).Contains(power);
        return PowerMasteryRules.Level(earned, PowerMasteryRules.Kills(
            player?.m_customData, power, earned));
    }

    /// <summary>
    /// Names of owned effects that the tracked player's SEMan still holds as the same instance,
    /// sorted ordinally so the order is stable.
    /// </summary>
    public static List<string> Active(Player player)
    {
        var active = new List<string>();
        if (player == null || !ReferenceEquals(player, _player))
            return active;
        foreach (var owned in Effects.Values)
            if (Owns(owned.Effect) && ReferenceEquals(player.GetSEMan().GetStatusEffect(
                owned.Effect.NameHash()), owned.Effect))
                active.Add(owned.Effect.name);
        active.Sort(StringComparer.Ordinal);
        return active;
    }

    /// <summary>
    /// Only the local player can attune, and nothing changes while the limit is pending; Reconcile
    /// runs only when Set reports a change.
    /// </summary>
    public static void Attune(Player? player, string power, bool enabled)
    {
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
            return;
        if (AttuneLimit is not { } limit)
            return;
        try { if (AttunementRules.Set(player.m_customData, Earned(player), power,
            enabled, limit, Available)) Reconcile(player); }
        catch (Exception) { }
    }

    /// <summary>
    /// A power is available when ObjectDB has a status effect under its name hash.
    /// </summary>
    public static bool Available(string power) => ObjectDB.instance != null &&
        ObjectDB.instance.GetStatusEffect(power.GetStableHashCode()) != null;

    /// <summary>
    /// True only for the exact instance recorded for the tracked player, who must be local and
    /// alive.
    /// </summary>
    static bool Owns(StatusEffect? effect) => effect != null && _player != null &&
        ReferenceEquals(_player, Player.m_localPlayer) && !_player.IsDead() &&
        Effects.TryGetValue(effect.NameHash(), out var owned) && ReferenceEquals(effect, owned.Effect);

    /// <summary>
    /// Looser than Owns: any effect whose name hash has an entry matches, whatever the instance.
    /// </summary>
    internal static bool IsAttuned(StatusEffect effect) => effect != null && _player != null &&
        ReferenceEquals(_player, Player.m_localPlayer) && !_player.IsDead() &&
        Effects.ContainsKey(effect.NameHash());

    /// An owned power without a duration is shown as a passive; an owned one with a duration is a
    /// timed cast.
    internal static bool IsHudPassive(StatusEffect effect) =>
        effect != null && effect.m_ttl == 0 && Owns(effect);

    internal static bool IsOwnedTimedCast(StatusEffect effect) =>
        effect != null && effect.m_ttl > 0 && Owns(effect);

    /// <summary>
    /// Kill-based level with the power treated as earned; callers reach it only after Owns has
    /// confirmed that _player is set.
    /// </summary>
    static int OwnedLevel(StatusEffect effect) => PowerMasteryRules.Level(true,
        PowerMasteryRules.Kills(_player!.m_customData, effect.name, true));

    /// <summary>
    /// Undoes every entry on the tracked player's SEMan (or, with no player, only releases them),
    /// then empties the map.
    /// </summary>
    static void Restore()
    {
        var manager = _player == null ? null : _player.GetSEMan();
        foreach (var owner in Effects)
            Restore(manager, owner.Key, owner.Value);
        Effects.Clear();
        PowerHud.Refresh();
    }

    /// <summary>
    /// Sums each held power's mastery total for the stat at its level, scaled by the power's tuned
    /// strength.
    /// </summary>
    internal static float Bonus(MasteryStat stat)
    {
        float total = 0;
        foreach (var owner in Effects.Values)
            if (Owns(owner.Effect) && ReferenceEquals(_player!.GetSEMan().GetStatusEffect(
                owner.Effect.NameHash()), owner.Effect))
                total += PowerMasteryRules.Total(owner.Effect.name, OwnedLevel(owner.Effect), stat,
                    PowerTuning.Strength(owner.Effect.name));
        return total;
    }

    /// <summary>
    /// Zero unless the player is the tracked, local and living one; otherwise sums the mastery
    /// share of each entry whose state accepts the instance the SEMan holds.
    /// </summary>
    internal static float Share(Stat stat, Player? player)
    {
        if (player == null || !ReferenceEquals(player, _player) ||
            !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead())
            return 0;
        float total = 0;
        var manager = player.GetSEMan();
        foreach (var owner in Effects)
            if (owner.Value.IsCurrent(manager.GetStatusEffect(owner.Key)))
                total += owner.Value.Mastery!.Share(stat);
        return total;
    }

    /// <summary>
    /// Only copies this code added, and still held, change the frost modifiers.
    /// </summary>
    internal static void ApplyClimateFrost(Player player, ref HitData.DamageModifiers mods)
    {
        if (!ReferenceEquals(player, _player))
            return;
        var manager = player.GetSEMan();
        foreach (var owner in Effects)
            if (owner.Value.Added && ReferenceEquals(manager.GetStatusEffect(owner.Key), owner.Value.Effect))
                owner.Value.Mastery!.ApplyClimateFrost(ref mods);
    }

    /// <summary>
    /// If the SEMan still holds this entry's instance, a copy this code added is removed. A copy
    /// the game owned stays, with only its mastery tweaks undone. The entry is released in every
    /// case.
    /// </summary>
    static void Restore(SEMan? manager, int hash, OwnedEffect owned)
    {
        if (manager != null && ReferenceEquals(manager.GetStatusEffect(hash), owned.Effect))
        {
            if (owned.Added)
                manager.RemoveStatusEffect(hash, true);
            else
                owned.Mastery?.Restore();
        }
        owned.Release();
    }

    internal static void Refresh()
    {
        PowerTooltip.Invalidate();
        // Zeroing _wait also lets the next Update tick reconcile at once.
        try { _wait = 0; Reconcile(Player.m_localPlayer); } catch (Exception) { }
    }

    static void Reconcile(Player? player)
    {
        // A player switch restores the old player's effects before anything is applied to the new
        // one.
        if (!ReferenceEquals(_player, player))
        {
            PowerTooltip.Invalidate();
            Restore();
            _player = player;
        }
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() ||
            ObjectDB.instance == null)
            return;
        if (AttuneLimit is not { } limit || (_on?.Pending ?? false))
        {
            // While a setting is pending, the powers last held for this player are put back if none
            // are applied.
            if (Effects.Count == 0 && Held.Count > 0 && _heldFor == player.GetPlayerID())
                PutBack(player);
            return;
        }
        var earned = Earned(player);
        // Earned powers narrowed by the limit and by availability; with the toggle off, the empty
        // list makes the loop below restore every entry.
        var admitted = AttunementRules.Reconcile(player.m_customData, earned, limit, Available);
        if (_on == null || !_on.Value)
            admitted.Clear();
        var manager = player.GetSEMan();
        // Removals are collected first because Effects cannot change while it is enumerated.
        var remove = new List<int>();
        foreach (var owner in Effects)
        {
            if (!admitted.Contains(owner.Value.Effect.name))
            {
                Restore(manager, owner.Key, owner.Value);
                remove.Add(owner.Key);
            }
        }
        foreach (var hash in remove)
            Effects.Remove(hash);
        foreach (var id in admitted)
        {
            var asset = ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());
            if (asset != null) ApplyPower(manager, asset);
        }
        // Held records the admitted set only after a full pass, so PutBack reuses what was last
        // applied.
        Held.Clear();
        Held.AddRange(admitted);
        _heldFor = player.GetPlayerID();
        PowerHud.Refresh();
    }

    /// <summary>
    /// Reapplies held powers that are still earned, without consulting the limit, which is pending
    /// when this runs.
    /// </summary>
    static void PutBack(Player player)
    {
        var earned = Earned(player);
        var manager = player.GetSEMan();
        foreach (var id in Held)
        {
            if (!earned.Contains(id))
                continue;
            var asset = ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());
            if (asset != null) ApplyPower(manager, asset);
        }
        PowerHud.Refresh();
    }

    /// Adds a power's status effect for real when the player does not already carry it, without the
    /// start a guardian power would play, and applies its mastery to whichever copy is present.
    static bool ApplyPower(SEMan manager, StatusEffect asset)
    {
        // When there is no entry, or the SEMan holds a different instance, the entry adopts what
        // is present. With nothing present it adds a new copy and marks it as added. With a game
        // copy present, such as an active guardian power, it takes that copy without removing it.
        int hash = asset.NameHash();
        var effect = manager.GetStatusEffect(hash);
        Effects.TryGetValue(hash, out var owned);
        bool added = owned?.Added ?? false;
        if (owned == null || !ReferenceEquals(owned.Effect, effect))
        {
            added = effect == null;
            if (added)
            {
                AddingPassive = true;
                try { effect = manager.AddStatusEffect(asset, false, 0, 0f, -1); }
                finally { AddingPassive = false; }
                // A refused add marks the entry missing and reports failure to the caller.
                if (effect == null)
                {
                    owned?.MarkMissing();
                    return false;
                }
            }
            if (owned == null)
                Effects.Add(hash, owned = new OwnedEffect());
            // A fresh mastery wrapper for each adopted instance, so tweaks always target the copy
            // actually held.
            owned.Mastery = new PowerMasteryEffects(effect);
        }
        int level = OwnedLevel(effect);
        float strength = PowerTuning.Strength(asset.name);
        owned.Mastery!.Apply(asset, level, strength, !added);
        owned.Publish(effect, asset, added, level, strength);
        // Only copies this code added are made timeless and without cooldown; a game copy keeps
        // its own timer.
        if (added)
        {
            effect.m_ttl = 0f;
            effect.m_cooldown = 0f;
        }
        return true;
    }

    static class Patches
    {
        /// <summary>
        /// Postfix on placing a stone; it skips when the original was skipped, and attunes only the
        /// power that became the guardian power.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.DelayedPowerActivation))]
        [HarmonyPostfix]
        static void StonePicked(ItemStand __instance, bool __runOriginal)
        {
            var player = Player.m_localPlayer;
            if (!__runOriginal || player == null || __instance.m_guardianPower == null)
                return;
            string name = __instance.m_guardianPower.name;
            // Only the stone's power that became the player's guardian power is attuned.
            if (player.GetGuardianPowerName() != name)
                return;
            try
            {
                if (AttunementRules.StonePick(player.m_customData, Earned(player), name, Available))
                    Reconcile(player);
            }
            catch (Exception) { /* A failed read changes nothing, and the game's own stone stands. */ }
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
        [HarmonyPrefix]
        static bool SetupStart(StatusEffect __instance, Character character, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (PassivePowerRules.PlayPowerStart(AddingPassive))
                return true;
            // Setup would play the start effect; a passive only needs its character.
            __instance.m_character = character;
            return false;
        }

        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        [HarmonyPrefix]
        static void BeforeTimedPower(SEMan __instance, int nameHash, bool resetTime, out bool __state,
            bool __runOriginal)
        {
            __state = false;
            var player = Player.m_localPlayer;
            if (!__runOriginal || !resetTime || player == null || !ReferenceEquals(player, _player) ||
                player.IsDead() || !ReferenceEquals(__instance, player.GetSEMan()) ||
                !Effects.TryGetValue(nameHash, out var owned) || !owned.Added ||
                !ReferenceEquals(__instance.GetStatusEffect(nameHash), owned.Effect))
                return;
            // Only a fresh copy the engine would accept replaces the owned one; AfterTimedPower then
            // applies the power again.
            var asset = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
            if (asset == null || !asset.CanAdd(player))
                return;
            __state = __instance.RemoveStatusEffect(nameHash, true);
        }

        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        [HarmonyPostfix]
        static void AfterTimedPower(SEMan __instance, int nameHash, bool __state)
        {
            if (!__state || _player == null || !ReferenceEquals(_player, Player.m_localPlayer) ||
                _player.IsDead())
                return;
            try
            {
                var asset = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
                if (asset != null && ApplyPower(__instance, asset))
                    PowerHud.Refresh();
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
        [HarmonyPostfix]
        static void RestoreExpiredPowers(SEMan __instance, bool __runOriginal)
        {
            var player = _player;
            if (!__runOriginal || player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                player.IsDead() || !ReferenceEquals(__instance, player.GetSEMan()) ||
                ObjectDB.instance == null)
                return;
            try
            {
                bool changed = false;
                foreach (var owner in Effects)
                {
                    var owned = owner.Value;
                    if (!PassivePowerRules.RestoreExpiredPower(owned.Added,
                        owned.Effect.m_ttl, __instance.HaveStatusEffect(owner.Key)))
                        continue;
                    var asset = ObjectDB.instance.GetStatusEffect(owner.Key);
                    if (asset != null && ApplyPower(__instance, asset))
                        changed = true;
                }
                if (changed)
                    PowerHud.Refresh();
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.ResetTime))]
        [HarmonyPostfix]
        static void PowerReset(StatusEffect __instance)
        {
            if (!Owns(__instance) || !PassivePowerRules.PlayPowerStart(AddingPassive))
                return;
            if (!string.IsNullOrEmpty(__instance.m_startMessage))
                __instance.m_character.Message(__instance.m_startMessageType, __instance.m_startMessage);
            __instance.TriggerStartEffects();
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.UpdateStatusEffect))]
        [HarmonyPostfix]
        static void PassiveEitr(SE_Stats __instance, float dt)
        {
            try
            {
                if (!Owns(__instance))
                    return;
                float eitr = PowerMasteryRules.EitrOverTime(__instance.name, OwnedLevel(__instance), dt,
                    PowerTuning.Strength(__instance.name));
                if (eitr > 0)
                    _player!.AddEitr(eitr);
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyStaminaRegen))]
        [HarmonyPostfix]
        static void ColdRegen(SE_Stats __instance, ref float staminaRegen)
        {
            try
            {
                if (!Owns(__instance))
                    return;
                var manager = _player!.GetSEMan();
                bool cold = manager.HaveStatusEffect(SEMan.s_statusEffectCold) ||
                    manager.HaveStatusEffect(SEMan.s_statusEffectFreezing);
                staminaRegen += PowerMasteryRules.ColdStaminaRegen(__instance.name,
                    OwnedLevel(__instance), cold, PowerTuning.Strength(__instance.name));
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        [HarmonyPostfix]
        static void ServerTick()
        {
            try { ConfirmDeaths(); } catch (Exception) { }
        }

        /// Notes which peer sent the routed call now being handled, for the defeat key and destroy
        /// evidence.  The finalizer leaves the result untouched and only closes this context.
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPrefix]
        static void Arriving(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg)
        {
            try
            {
                _arriving = false;
                // Only the two evidence method hashes are noted, and only while reports are
                // pending.
                if (Deaths.Count == 0 || !RoutedSender.TryPeek(pkg, DeathEvidence,
                    out _arrivalMethod, out _))
                    return;
                _arrivalPeer = RoutedSender.ArrivalPeer(rpc);
                _arriving = true;
            }
            catch (Exception) { _arriving = false; }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyFinalizer]
        static void Arrived() => _arriving = false;

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey))]
        [HarmonyPrefix]
        static void DefeatKey(string name)
        {
            try
            {
                if (Deaths.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                Deaths.DefeatKeySet(Actor(DefeatKeyMethod), name);
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        [HarmonyPrefix]
        static void OwnerChange(ZDO __instance, long uid)
        {
            if (!_watchOwners || !BossPrefabs.Contains(__instance.GetPrefab()))
                return;
            try { OwnerChanging(__instance, uid); }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        [HarmonyPostfix]
        static void NetworkStarted()
        {
            try { RegisterRpc(); }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void BossDied(Character __instance)
        {
            // A prefix, because the game destroys the boss on the same frame: a postfix here lands after
            // its object is gone.  Only the owner reports, so one death is one packet whichever client
            // made it -- and one the server only grants for a named Forsaken, inside sight.
            try
            {
                ReportDeath(__instance);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only a boss with a defeat key, seen from the client that owns its ZNetView, sends a
        /// report.
        /// </summary>
        static void ReportDeath(Character character)
        {
            if (!character.m_boss || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                return;
            var view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            var prefab = Utils.GetPrefabName(character.gameObject);
            var bossKey = character.m_defeatSetGlobalKey;
            var position = character.transform.position;
            // A boss no power is linked to is not reported.
            if (PassivePowerRules.EarnedKey(BossDiscovery.Links(), prefab, bossKey, 0, PassivePowerRules.DefaultRange) == null)
                return;
            // The network may have started since the last registration.
            PassivePowers.RegisterRpc();
            if (_rpc == null)
                return;
            var zdo = view.GetZDO();
            var pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            pkg.Write(prefab);
            pkg.Write(bossKey);
            pkg.Write(position);
            // The owner revision goes last, so OnBossDeath reads it only when bytes remain.
            pkg.Write(zdo.OwnerRevision);
            // Sent to the server peer only; OnBossDeath ignores it anywhere else.
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), FightRpc, pkg);
        }

        /// The local player's death changes the stat shares.
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        static void LocalDied(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer) && __instance.IsDead())
                StatSources.SharesChanged();
        }

        /// The local player's spawn changes the stat shares.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        static void LocalSpawned(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer))
                StatSources.SharesChanged();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateGuardianPower))]
        [HarmonyPostfix]
        static void Update(Player __instance, float dt)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer))
                return;
            if (!ReferenceEquals(_player, __instance))
                _wait = 0;
            _wait -= dt;
            if (_wait > 0)
                return;
            _wait = 1f;
            try { Reconcile(__instance); } catch (Exception) { }
        }
    }
}
