// Replacement for the core library the skills mod depends on (the miteren.cyribex.core plugin, namespace
// CyriBex.Core): only the members the mod calls, written from how it calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// Who decides a setting's value once a world is joined.
    public enum SettingPolicy { Synced, ServerSynced, LocalOnly, ServerLocked, AuthorityOnly }

    public enum PanelSurface { Hud, Inventory }

    /// Player stats that several modules add to; StatCaps keeps one row per value.
    public enum Stat
    {
        MovementSpeed, CarryWeight, AttackDamage, AttackStamina, ToolDiscount, WorkSpeed,
        RunStamina, JumpStamina, SwimStamina, SneakStamina,
        DodgeStamina, Block, Stagger, FallDamage, AllResistance,
        FireResistance, FrostResistance, LightningResistance, PoisonResistance, Value,
        // Other names of the same rows: a share recorded under one is read under the other.
        MoveSpeed = MovementSpeed, Sneak = SneakStamina, DamageBonus = AttackDamage,
        RunStaminaGain = RunStamina, JumpStaminaGain = JumpStamina, SwimGain = SwimStamina, SneakGain = SneakStamina,
        BlockGain = Block, StaggerReduction = Stagger,
        FireResist = FireResistance, FrostResist = FrostResistance, LightningResist = LightningResistance, PoisonResist = PoisonResistance
    }

    public enum StatSource { Equipment, World }

    public class Setting<T>
    {
        readonly ConfigEntry<T> _entry;
        public readonly SettingPolicy Policy;
        public readonly float Min, Max, Step;
        public event Action Changed;
        /// True once a server has sent its value for this setting.
        public bool ServerHasValue;

        internal Setting(ConfigEntry<T> entry, SettingPolicy policy, float min, float max, float step)
        {
            _entry = entry; Policy = policy; Min = min; Max = max; Step = step;
            _entry.SettingChanged += (s, e) => Changed?.Invoke();
        }

        public T Value { get { return _entry.Value; } set { _entry.Value = value; } }

        /// A synced setting waits, on a client, until the server's value has come.
        public bool Pending
        {
            get
            {
                return Policy != SettingPolicy.LocalOnly && !ServerHasValue &&
                    ZNet.instance != null && !ZNet.instance.IsServer();
            }
        }
    }

    /// One settings page: every control binds a config entry in the page's section.
    public class SettingsPage
    {
        readonly ConfigFile _config;
        public readonly string Id, Title;
        public string Surface, CurrentGroup, CurrentFold;
        public readonly List<string> Controls = new List<string>();
        public readonly Dictionary<string, Action> Buttons = new Dictionary<string, Action>();
        public readonly Dictionary<string, Func<bool>> Enabled = new Dictionary<string, Func<bool>>();

        internal SettingsPage(ConfigFile config, string id, string title) { _config = config; Id = id; Title = title; }

        Setting<T> Bind<T>(string key, string label, T value, SettingPolicy policy, float min, float max, float step)
        {
            Controls.Add(key);
            var setting = new Setting<T>(_config.Bind(Title, key, value, new ConfigDescription(label)), policy, min, max, step);
            Settings.All[Id + "." + key] = setting;
            return setting;
        }

        public Setting<bool> Toggle(string key, string label, bool value, SettingPolicy policy = SettingPolicy.Synced, bool restart = false)
        {
            return Bind(key, label, value, policy, 0f, 1f, 1f);
        }

        public Setting<float> Slider(string key, string label, float value, float min, float max, float step,
            SettingPolicy policy = SettingPolicy.Synced, bool restart = false)
        {
            var setting = Bind(key, label, value, policy, min, max, step);
            setting.Value = SliderMath.Snap(setting.Value, min, max, step);
            return setting;
        }

        public Setting<string> Key(string key, string action, string label, bool synced)
        {
            var setting = Bind(key, label, Keys.Default(action), synced ? SettingPolicy.Synced : SettingPolicy.LocalOnly, 0f, 0f, 0f);
            Keys.Bind(action, setting);
            return setting;
        }

        public void Button(string key, string label, string text, Action click, Func<bool> enabled = null)
        {
            Controls.Add(key);
            Buttons[key] = click;
            Enabled[key] = enabled ?? (() => true);
        }

        /// Presses a button the way its page does: only while it is enabled.
        public bool Press(string key)
        {
            if (!Buttons.TryGetValue(key, out var click) || !Enabled[key]()) return false;
            click();
            return true;
        }

        public void ShowOn(string surface) { Surface = surface; }
        public void Group(string name) { CurrentGroup = name; }
        public void Fold(string name) { CurrentFold = name; }
    }

    public static class Settings
    {
        internal static readonly Dictionary<string, object> All = new Dictionary<string, object>();
        public static readonly Dictionary<string, SettingsPage> Pages = new Dictionary<string, SettingsPage>();

        /// Admin rights: the host, or a single-player world.
        public static bool CanAdmin { get { return ZNet.instance == null || ZNet.instance.IsServer(); } }

        public static SettingsPage Page(ConfigFile config, string id, string title)
        {
            if (!Pages.TryGetValue(id, out var page)) Pages[id] = page = new SettingsPage(config, id, title);
            return page;
        }

        public static object Find(string key) { return All.TryGetValue(key, out var setting) ? setting : null; }

        /// Removes keys no page binds any more, in every section of the file.
        public static void DropRetired(ConfigFile config, string[] keys)
        {
            var retired = new HashSet<string>(keys);
            // The file's unclaimed values are not public on the loader's config file.
            var orphans = (Dictionary<ConfigDefinition, string>)typeof(ConfigFile).GetProperty("OrphanedEntries",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(config);
            foreach (var definition in orphans.Keys.Concat(config.Keys).Where(d => retired.Contains(d.Key)).ToList())
                config.Remove(definition);
        }
    }

    public static class SliderMath
    {
        public static float Snap(float value, float min, float max, float step)
        {
            if (step > 0f) value = min + (float)Math.Round((value - min) / step) * step;
            return Math.Max(min, Math.Min(max, value));
        }
    }

    public static class Lang
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public static string T(string key, string fallback, params object[] args)
        {
            string text = Texts.TryGetValue(key, out var found) ? found : fallback;
            return args == null || args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
        }

        /// A text whose fallback comes from data rather than from a fixed string.
        public static string Derived(string key, string fallback) { return Texts.TryGetValue(key, out var found) ? found : fallback; }
    }

    public static class MwLog
    {
        static readonly HashSet<string> Warned = new HashSet<string>();
        public static readonly List<string> Lines = new List<string>();
        static readonly BepInEx.Logging.ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("CyriBex");
        static void Write(string level, string text) { Lines.Add(level + ": " + text); if (level == "Debug") Source.LogDebug(text); else Source.LogWarning(text); }
        public static void Debug(string text) { Write("Debug", text); }
        public static void Warn(string text) { Write("Warning", text); }
        public static void WarnOnce(string key, string text) { if (Warned.Add(key)) Warn(text); }
    }

    /// Teardown steps of the module that is starting; ModuleLife runs them, newest first, at its end.
    public static class Ledger
    {
        internal static readonly Dictionary<string, List<KeyValuePair<string, Action>>> Modules = new Dictionary<string, List<KeyValuePair<string, Action>>>();
        internal static string Current = "";

        public static void Add(string name, Action undo)
        {
            if (!Modules.TryGetValue(Current, out var steps)) Modules[Current] = steps = new List<KeyValuePair<string, Action>>();
            steps.Add(new KeyValuePair<string, Action>(name, undo));
        }

        internal static void Run(string module)
        {
            if (!Modules.TryGetValue(module, out var steps)) return;
            Modules.Remove(module);
            for (int i = steps.Count - 1; i >= 0; i--) SafeRegister.Run(steps[i].Key, steps[i].Value);
        }
    }

    public static class LedgerTrack
    {
        /// Makes sure the module's patches go at its end even when its own teardown failed first.
        public static void Patch(Harmony harmony, string name) { Ledger.Add(name + " patches", () => harmony.UnpatchAll(harmony.Id)); }
        public static void Object(UnityEngine.Object item, string name) { Ledger.Add(name, () => { if (item != null) UnityEngine.Object.Destroy(item); }); }
    }

    public static class SafeRegister
    {
        public static void Run(string name, Action step)
        {
            try { step(); }
            catch (Exception e) { MwLog.Warn(name + " failed: " + e.Message); }
        }
    }

    public static class ModuleLife
    {
        public static readonly HashSet<string> Running = new HashSet<string>();
        public static readonly HashSet<string> Left = new HashSet<string>();

        public static void Start(string module, Action init)
        {
            if (!Running.Add(module)) return;
            Ledger.Current = module;
            try { init(); }
            catch (Exception e) { MwLog.Warn(module + " failed to start: " + e); Ledger.Run(module); Running.Remove(module); }
            finally { Ledger.Current = ""; }
        }

        /// The plugin is being disabled: its teardown runs now, once.
        public static void Leaving(string module) { if (Left.Add(module)) End(module); }

        public static void End(string module)
        {
            if (!Running.Remove(module)) return;
            Ledger.Run(module);
        }
    }

    public static class PanelOwners
    {
        /// Surfaces another module has taken; a taken surface can't be used by anyone else.
        public static readonly HashSet<PanelSurface> Taken = new HashSet<PanelSurface>();
        public static bool CanUse(PanelSurface surface) { return !Taken.Contains(surface); }
    }

    public static class ModuleSetParity
    {
        /// Raised when the server's set of modules changes; the revision counts the changes.
        public static int ModuleRevision;
        public static event Action<ServerPresence> PresenceChanged;
        public static void Changed(ServerPresence presence) { ModuleRevision++; PresenceChanged?.Invoke(presence); }
    }

    /// Adds from each module to one player stat, and the factor that applies them.
    public static class StatSources
    {
        static readonly Dictionary<(Stat, StatSource), List<Func<Player, float>>> Sources = new Dictionary<(Stat, StatSource), List<Func<Player, float>>>();
        public static int Revision;

        public static void Register(Stat stat, StatSource source, Func<Player, float> share)
        {
            if (!Sources.TryGetValue((stat, source), out var list)) Sources[(stat, source)] = list = new List<Func<Player, float>>();
            list.Add(share);
            Ledger.Add("stat source " + stat, () => list.Remove(share));
        }

        public static void SharesChanged() { Revision++; }

        /// The share, capped for its stat, as a value added to the base.
        public static float Added(Stat stat, StatSource source, Player player, float share) { return StatCaps.Source(stat, source, share); }

        /// Rows whose share is a cut: the stamina costs, stagger, fall damage, the tool discount and the damage a resistance takes.
        static readonly HashSet<Stat> Cuts = new HashSet<Stat> { Stat.AttackStamina, Stat.ToolDiscount, Stat.RunStamina,
            Stat.JumpStamina, Stat.SwimStamina, Stat.SneakStamina, Stat.DodgeStamina, Stat.Block, Stat.Stagger, Stat.FallDamage,
            Stat.AllResistance, Stat.FireResistance, Stat.FrostResistance, Stat.LightningResistance, Stat.PoisonResistance };

        /// The share as a multiplier: 1 less the capped share on a cut row, else 1 plus it.
        public static float Factor(Stat stat, StatSource source, Player player, float share)
        {
            float added = Added(stat, source, player, share);
            return Cuts.Contains(stat) ? 1f - added : 1f + added;
        }

        public static float Total(Stat stat, StatSource source, Player player)
        {
            return Sources.TryGetValue((stat, source), out var list) ? StatCaps.Source(stat, source, list.Sum(s => s(player))) : 0f;
        }

        static float Total(Stat stat, Player player) { return Total(stat, StatSource.Equipment, player) + Total(stat, StatSource.World, player); }

        static StatSources() { new Harmony("miteren.cyribex.core.stats").PatchAll(typeof(GameRows)); }

        /// The rows that modules leave to this library: the registered totals of movement speed and of a tool swing's speed.
        static class GameRows
        {
            [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods"), HarmonyPostfix]
            static void Speed(SEMan __instance, ref float speed)
            {
                if (__instance.m_character is Player player) speed *= 1f + Total(Stat.MovementSpeed, player);
            }

            [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate"), HarmonyPostfix]
            static void Swing(Character ___m_character, Animator ___m_animator)
            {
                if (___m_character is Player player && player.InAttack() && ___m_animator != null)
                    ___m_animator.speed *= 1f + Total(Stat.WorkSpeed, player);
            }
        }
    }

    public static class StatCaps
    {
        public class Row { public Stat Stat; public float Min = -1f, Max = 1f; }
        /// Shares are fractions of the base; carry weight is an amount added to it.
        public static readonly List<Row> Rows = Enum.GetValues(typeof(Stat)).Cast<Stat>().Distinct().OrderBy(s => (int)s)
            .Select(s => s == Stat.CarryWeight ? new Row { Stat = s, Min = -1000f, Max = 1000f } : new Row { Stat = s }).ToList();

        public static float Source(Stat stat, StatSource source, float share)
        {
            if (float.IsNaN(share) || float.IsInfinity(share)) return 0f;
            var row = Rows[(int)stat];
            return Math.Max(row.Min, Math.Min(row.Max, share));
        }
    }

    /// The routed RPCs a module registers; Register names them for the server's guard.
    public static class RoutedRpcGuard
    {
        public static readonly HashSet<string> Names = new HashSet<string>();
        public static void Register(params string[] names) { foreach (var name in names) Names.Add(name); }
    }

    /// Reads who sent a routed RPC before the game handles it.
    public static class RoutedSender
    {
        /// True when the package's method hash is one of the given ones.
        public static bool TryPeek(ZPackage pkg, ICollection<int> methods, out int method, out long sender)
        {
            method = 0; sender = 0L;
            if (pkg == null || pkg.Size() == 0) return false;
            int at = pkg.GetPos();
            try
            {
                // A routed call: message id, sender, target, target object, method hash, then the arguments.
                pkg.ReadLong();
                sender = pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadZDOID();
                method = pkg.ReadInt();
            }
            catch (Exception) { return false; }
            finally { pkg.SetPos(at); }
            return methods.Contains(method);
        }

        public static long ArrivalPeer(ZRpc rpc) { return rpc == null ? 0L : rpc.m_peerID; }
    }

    public static class FloatReach
    {
        /// A fish is in reach of a float within its bait range.
        public static bool InReach(Fish fish, FishingFloat flo)
        {
            return Vector3.Distance(fish.transform.position, flo.transform.position) <= fish.m_baitRange;
        }

        /// The chance the float's bait takes the fish; correctBait is set when the bait is one it takes.
        public static float BaitChance(Fish fish, FishingFloat flo, ref bool correctBait)
        {
            string bait = flo.m_bait == null ? null : flo.m_bait.m_shared.m_name;
            foreach (var entry in fish.m_baits)
                if (entry.m_bait != null && entry.m_bait.m_itemData.m_shared.m_name == bait) { correctBait = true; return entry.m_chance; }
            return 0f;
        }
    }

    public static class MapHide
    {
        public static readonly Dictionary<string, GameObject> Hidden = new Dictionary<string, GameObject>();
        public static void SetHidden(GameObject go, string id, bool hidden)
        {
            if (hidden) Hidden[id] = go; else Hidden.Remove(id);
            if (go != null) go.SetActive(!hidden);
        }
    }

    public static class ItemIcons
    {
        public static Sprite Default(ItemDrop.ItemData.SharedData shared) { return shared == null || shared.m_icons == null || shared.m_icons.Length == 0 ? null : shared.m_icons[0]; }
        public static Sprite Get(ItemDrop.ItemData item) { return item == null ? null : item.GetIcon(); }
    }

    /// The modules a server reports it runs.
    public class ServerPresence { public readonly HashSet<string> Modules = new HashSet<string>(); }

    public enum DockZone { LowerLeft, LowerRight, UpperLeft, UpperRight }

    public enum HudEffectTone { Ready, Cooling }

    /// The core HUD: one root object that the dock, pickups and effect rows live under.
    public static class HudShell
    {
        static bool _enabled = true;
        public static event Action EnabledChanged;
        public static bool Enabled { get { return _enabled; } set { if (_enabled == value) return; _enabled = value; EnabledChanged?.Invoke(); } }

        public static RectTransform Root
        {
            get
            {
                var go = GameObject.Find("CyriBex.Hud") ?? new GameObject("CyriBex.Hud", typeof(RectTransform));
                return (RectTransform)go.transform;
            }
        }
    }

    /// Named rows in the dock: a tracked line is read again on every refresh.
    public static class HudDock
    {
        public static readonly Dictionary<string, Func<string>> Tracked = new Dictionary<string, Func<string>>();
        public static readonly Dictionary<string, RectTransform> Rows = new Dictionary<string, RectTransform>();

        public static void Track(string key, Func<string> line) { Tracked[key] = line; }
        public static void Untrack(string key) { Tracked.Remove(key); }
        public static IEnumerable<string> Lines() { return Tracked.Values.Select(l => l()).ToList(); }

        public static void Register(DockZone zone, string id, string title, Action<RectTransform> build)
        {
            var row = new GameObject(id, typeof(RectTransform));
            row.transform.SetParent(HudShell.Root, false);
            Rows[id] = (RectTransform)row.transform;
            build(Rows[id]);
        }

        public static void Unregister(string id)
        {
            if (!Rows.TryGetValue(id, out var row)) return;
            Rows.Remove(id);
            UnityEngine.Object.Destroy(row.gameObject);
        }
    }

    /// Short messages over the HUD; a message with the same id replaces the last one.
    public static class HudPickup
    {
        public class Entry { public string Text; public int Count; public Sprite Icon; }
        public static readonly Dictionary<string, Entry> Shown = new Dictionary<string, Entry>();

        public static void Show(string id, string text, int count = 0, string sub = null, Sprite icon = null)
        {
            if (!HudShell.Enabled) return;
            Shown[id] = new Entry { Text = text, Count = count, Icon = icon };
        }
    }

    public static class HudParts
    {
        /// Whether the effect rows part of the HUD is shown.
        public static bool EffectRows = true;

        public static Image Box(Transform parent, Color fill, Color border, float radius, float width)
        {
            var image = parent.gameObject.GetComponent<Image>() ?? parent.gameObject.AddComponent<Image>();
            image.color = fill;
            return image;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text, float size, float margin)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            return label;
        }
    }

    public static class HudEffectRows
    {
        public class Row { public string Name, Time, Detail; public Sprite Icon; public HudEffectTone Tone; public bool Selected; }
        public static readonly Dictionary<string, Row> Rows = new Dictionary<string, Row>();

        public static void Set(string key, string name, Sprite icon, string time, HudEffectTone tone, bool selected)
        {
            if (!Rows.TryGetValue(key, out var row)) Rows[key] = row = new Row();
            row.Name = name; row.Icon = icon; row.Time = time; row.Tone = tone; row.Selected = selected;
        }

        public static void SetDetail(string key, string detail) { if (Rows.TryGetValue(key, out var row)) row.Detail = detail; }
        public static void Remove(string key) { Rows.Remove(key); }
    }

    /// The HUD's effect board asks each module for the effects it adds to the player's list.
    public static class HudEffectBoard
    {
        public static Action<Player, List<StatusEffect>> Feed;
    }

    /// Key bindings: an action's key is kept in a setting, and pressing it runs the action.
    public static class Keys
    {
        static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>();
        static readonly Dictionary<string, Setting<string>> Bound = new Dictionary<string, Setting<string>>();
        static readonly Dictionary<string, Action> Actions = new Dictionary<string, Action>();

        public static string Default(string action) { return Defaults.TryGetValue(action, out var key) ? key : ""; }
        internal static void Bind(string action, Setting<string> setting) { Bound[action] = setting; }

        public static void Register(string action, string key, Action pressed)
        {
            Defaults[action] = key;
            Actions[action] = pressed;
            Ledger.Add("key " + action, () => Actions.Remove(action));
        }

        /// Runs every action whose bound key (or default key) is the one pressed.
        public static void Press(string key)
        {
            foreach (var action in Actions.ToList())
            {
                string bound = Bound.TryGetValue(action.Key, out var setting) && !string.IsNullOrEmpty(setting.Value) ? setting.Value : Default(action.Key);
                if (string.Equals(bound, key, StringComparison.OrdinalIgnoreCase)) action.Value();
            }
        }
    }
}
