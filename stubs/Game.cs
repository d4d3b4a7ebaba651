// Stand-in for the game's own classes that the skills mod touches: only the members it calls, with
// just enough behaviour that the mod's code runs through them. Members private in the game are public here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's skills, characters, players, status effects, items, world objects,
/// networking, saving and GUI singletons with public fields and small bodies, so code that calls
/// into them runs in one process without the game. Most state lives in plain fields, lists and
/// dictionaries that callers can set directly. Many methods that in the game drive effects, saving,
/// HUD output or network traffic are empty here, return a fixed value or only change a field. Some
/// static instance fields are set in Awake, and a few are cleared in OnDestroy. Routed calls and
/// packages pass objects in memory, not bytes.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming,
        Crafting, Dodge, Ride
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public float GetNextLevelRequirement() { return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f; }
        public float GetLevelPercentage() { return m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement()); }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>
    /// On a level-up this stub only raises m_level by one and zeroes the accumulator. The game's
    /// version also tells the player about the new level, and nothing like that happens here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || skill.m_level >= 100f) return;
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        if (skill.m_accumulator < skill.GetNextLevelRequirement()) return;
        skill.m_level = Mathf.Min(skill.m_level + 1f, 100f);
        skill.m_accumulator = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                Skill skill = GetSkill(type);
                if (skill != null) skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSkill(SkillType skillType) { m_skillData.Remove(skillType); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() { m_skillData.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) { return Enum.IsDefined(typeof(SkillType), type); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type) { return m_skills.FirstOrDefault(d => d.m_skill == type); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType)
    {
        Skill skill;
        return m_skillData.TryGetValue(skillType, out skill) ? skill.m_level / 100f : 0f;
    }

    public List<Skill> GetSkillList() { return m_skillData.Values.ToList(); }

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public SEMan m_seman;
    public Skills m_skills;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() { return s_characters; }
    public readonly List<string> m_messages = new List<string>();
    /// <summary>
    /// Only appends the text to m_messages; type, amount and icon are ignored. The game shows the
    /// message on the HUD instead.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { m_messages.Add(msg); }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public virtual bool IsSwimming() { return false; }
    public bool HaveStamina(float amount = 0f) { return m_stamina > amount; }
    public float m_stamina = 100f;
    public SEMan GetSEMan() { return m_seman; }
    public Skills GetSkills() { return m_skills; }
    public virtual bool IsPlayer() { return false; }
    public virtual bool IsDead() { return m_health <= 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() { }
    /// <summary>
    /// Only subtracts the hit's total damage from m_health and ignores both flags. No damage
    /// modifiers, death handling, effects or network update run here, unlike the game's version.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText = true, bool triggerEffects = true) { m_health -= hit.GetTotalDamage(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) { return m_damageModifiers; }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public bool m_blocking, m_attacking, m_drawingBow;
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
    public bool IsBlocking() { return m_blocking; }
    public bool InAttack() { return m_attacking; }
    public bool IsDrawingBow() { return m_drawingBow; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        m_inventory.m_inventory.Add(drop.m_itemData);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) { return hit != null && hit.m_blockable; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public void Awake() { s_players.Add(this); }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public List<Food> m_foods = new List<Food>();
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f, m_eitrRegenDelay = 3f, m_runStaminaDrain = 10f, m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 15f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public float m_sneakStaminaDrain = 5f, m_blockStaminaDrain = 10f, m_perfectBlockStaminaDrain = 5f;
    public float m_eitr;
    public long m_playerID = 1L;
    public bool m_teleporting, m_inCutscene, m_swimming;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public HashSet<string> m_trophies = new HashSet<string>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public long GetPlayerID() { return m_playerID; }
    public List<string> GetUniqueKeys() { return m_uniques.ToList(); }
    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public string GetGuardianPowerName() { return m_guardianPower; }
    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown) { se = m_guardianSE; cooldown = m_guardianPowerCooldown; }
    public List<string> GetTrophies() { return m_trophies.ToList(); }
    public List<KeyValuePair<string, string>> GetKnownTexts() { return m_knownTexts.ToList(); }
    public List<Food> GetFoods() { return m_foods; }
    public void AddEitr(float v) { m_eitr += v; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InCutscene() { return m_inCutscene; }
    public override bool IsSwimming() { return m_swimming; }
    public float GetSkillFactor(Skills.SkillType skill) { return m_skills == null ? 0f : m_skills.GetSkillFactor(skill); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills?.RaiseSkill(skill, value); }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanEatAgain() { return m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    }

    public override bool IsPlayer() { return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer() { m_localPlayer = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() { m_health = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGuardianPower(float dt) { m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUniqueKey(string name) { m_uniques.Remove(name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetUniqueKeys() { m_uniques.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        m_seman?.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }
    /// <summary>
    /// Empty, so nothing is written to the package. The game stores the player's data there, and
    /// Load below likewise reads nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) { }
    /// <summary>
    /// Only calls GetDamageModifiers. No environment status effects are added or removed, as the
    /// game would do.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt) { GetDamageModifiers(null); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    /// <summary>
    /// This and the next method always return 0, whatever the player has equipped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentAttackStaminaModifier() { return 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentHomeItemModifier() { return 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (m_foods.Any(f => f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain())) return false;
        return m_foods.Count < 3 || m_foods.Any(f => f.CanEatAgain());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food same = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same != null) { same.m_time = item.m_shared.m_foodBurnTime; return true; }
        if (m_foods.Count < 3) { m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime }); return true; }
        Food old = m_foods.Where(f => f.CanEatAgain()).OrderBy(f => f.m_time).First();
        old.m_name = item.m_shared.m_name; old.m_item = item; old.m_time = item.m_shared.m_foodBurnTime;
        return true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public float m_cooldown;
    public Character m_character;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public int m_startEffectsTriggered;
    public void TriggerStartEffects() { m_startEffectsTriggered++; }
    public virtual bool CanAdd(Character character) { return true; }
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int seconds = Mathf.CeilToInt(time);
        return seconds >= 60 || alwaysShowMinutes ? (seconds / 60) + "m " + (seconds % 60) + "s" : seconds + "s";
    }
    public int NameHash() { return name.GetStableHashCode(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character) { m_character = character; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTime() { m_time = 0f; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetTooltipString() { return m_name; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_armorMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_swimStaminaUseModifier, m_sneakStaminaUseModifier;
    public float m_blockStaminaUseModifier, m_blockStaminaUseFlatValue, m_staggerModifier, m_speedModifier, m_swimSpeedModifier;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetTooltipString() { return m_name; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) { m_time += dt; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
}

public class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    /// <summary>
    /// itemLevel, skillLevel and variant are ignored. The effect is added or found only by its name
    /// hash, provided CanAdd allows it.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int variant)
    {
        return statusEffect.CanAdd(m_character) ? Internal_AddStatusEffect(statusEffect.NameHash(), resetTime, statusEffect) : null;
    }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash); }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false) { return Internal_AddStatusEffect(statusEffect.NameHash(), resetTime, statusEffect); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, StatusEffect prefab = null)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        if (prefab == null) prefab = ObjectDB.instance?.GetStatusEffect(nameHash);
        if (prefab == null) return null;
        StatusEffect added = prefab.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        return added;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHUDStatusEffects(List<StatusEffect> effects) { effects.AddRange(m_statusEffects.Where(s => s.m_icon != null)); }
    /// <summary>
    /// Each method from here through OnDamaged is empty, so every ref value comes back unchanged.
    /// The game instead passes these values through the active status effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStagger(float baseValue, ref float use) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker) { }
    /// <summary>
    /// Adds up only the m_speedModifier of SE_Stats effects and ignores dir.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { speed *= 1f + m_statusEffects.OfType<SE_Stats>().Sum(s => s.m_speedModifier); }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    /// Each step starts the animation at its normal speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { if (m_animator != null) m_animator.speed = 1f; }
}

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float m_nonPlayer;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public bool m_blockable = true;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) { return (alwaysAllowTierZero && minToolTier == 0) || m_toolTier >= minToolTier; }
    public Character GetAttacker() { return ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>(); }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() { return m_attackStamina; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Skills.SkillType m_skillType;
            public StatusEffect m_equipStatusEffect;
            public HitData.DamageTypes m_damages;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torso, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public SharedData m_shared = new SharedData();
        public int m_variant;
        public Sprite GetIcon() { return m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)]; }
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { s_instances.Add(this); }
}

public class Fish : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_itemDrop;
    public FishingFloat m_waypointFF;
    public float m_baitRange = 10f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public FishingFloat m_failedBait;
    public float m_swimTimer;
    public ItemDrop m_pickupItem;

    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }
    public bool m_escaping;
    public FishingFloat m_hookedTo;
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public bool IsEscaping() { return m_escaping; }
    public void OnHooked(FishingFloat fishingFloat) { m_hookedTo = fishingFloat; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character) { return character != null && character.Pickup(gameObject); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pickup(long uid) { Pickup(Player.s_players.FirstOrDefault(p => p.GetPlayerID() == uid)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RandomizeWaypoint(bool canHook, float timeNow) { return canHook; }
}

public class FishingFloat : MonoBehaviour
{
    public ZNetView m_nview;
    public Fish m_nibbler;
    public ItemDrop.ItemData m_bait;
    public Character m_owner;
    public Fish m_catch;
    public Transform m_rodTop;
    public static readonly List<FishingFloat> m_allInstances = new List<FishingFloat>();
    public static List<FishingFloat> GetAllInstances() { return m_allInstances; }
    public static FishingFloat FindFloat(Fish fish) { return m_allInstances.FirstOrDefault(f => f.m_catch == fish); }
    public Character GetOwner() { return m_owner; }
    public Fish GetCatch() { return m_catch; }
    public void SetCatch(Fish fish) { m_catch = fish; }
    public Transform GetRodTop(Character owner) { return m_rodTop; }
    public float m_nibbleTime;
    public void Awake() { m_allInstances.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { m_allInstances.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait) { m_nibbleTime = Time.time; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner) { }
}

public class Ship : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_speed;
    public Vector3 m_sailForce;
    public ShipControlls m_shipControlls;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt) { return m_sailForce; }
    public float GetSpeed() { return m_speed; }
}

public class ShipControlls : MonoBehaviour
{
    public long m_user;
    public long GetUser() { return m_user; }
}

public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_picked, m_pickedLocal;
    public Skills.SkillType m_pickRaiseSkill;
    public bool CanBePicked() { return !m_picked; }
    public GameObject m_itemPrefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) { if (m_picked) return false; m_picked = m_pickedLocal = true; return true; }
}

public class MineRock : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_minToolTier;
    public float m_health = 100f;
    public Collider[] m_hitAreas = new Collider[0];
    public float GetHealth() { return m_health; }
    public Collider GetHitArea(int index) { return index >= 0 && index < m_hitAreas.Length ? m_hitAreas[index] : null; }
    public DropTable m_dropItems = new DropTable();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { m_dropItems.GetDropList(); }
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea { public float m_health = 100f; }
    public ZNetView m_nview;
    public int m_minToolTier;
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public HitArea GetHitArea(int index) { return index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null; }
    public void LoadHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        for (int i = 0; i < m_hitAreas.Count; i++) m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("Health" + i, m_hitAreas[i].m_health);
    }
    public DropTable m_dropItems = new DropTable();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        HitArea area = GetHitArea(hitAreaIndex);
        if (area == null) return;
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health <= 0f) m_spawned.AddRange(m_dropItems.GetDropList());
    }
    /// What the broken areas dropped.
    public List<GameObject> m_spawned = new List<GameObject>();
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_minToolTier;
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { SpawnLog(hit.m_dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLog(Vector3 hitDir) { m_dropWhenDestroyed.GetDropList(); }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public bool m_commandable;
    public bool m_tamed;
    public bool IsTamed() { return m_tamed; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold; }
}

public class RuneStone : MonoBehaviour
{
    public class RandomRuneText { public string m_label = ""; public string m_text = ""; }
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();
    public RandomRuneText GetRandomText() { return m_randomTexts.Count == 0 ? null : m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)]; }
    public string m_name = "";
    public string m_text = "";
    public string m_label = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (character is Player player) player.m_knownTexts[m_label] = m_text;
        return true;
    }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public StatusEffect m_guardianPower;
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedPowerActivation()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_guardianPower == null) return;
        player.m_guardianPower = m_guardianPower.name;
        player.m_guardianSE = m_guardianPower;
    }
}

public class CookingStation : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_overCookedItem;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string name, int slot, Vector3 userPoint) { }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem() { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    public RectTransform m_foodBarRoot;
    /// Each frame the local player's HUD effects are collected into the Hud's own list and shown.
    public void Update()
    {
        m_tempStatusEffects.Clear();
        Player.m_localPlayer?.GetSEMan()?.GetHUDStatusEffects(m_tempStatusEffects);
        UpdateStatusEffects(m_tempStatusEffects);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Empty: no icons are built or updated from the list that Update collects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool IsServer() { return m_isServer; }
    /// <summary>
    /// Always false, even though m_isServer defaults to true. A caller that tells a dedicated
    /// server from a host gets the host path here.
    /// </summary>
    public bool IsDedicated() { return false; }
    public static long s_uid = 1L;
    public long m_worldUID = 1L;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZNetPeer m_serverPeer;
    /// <summary>
    /// A static value that defaults to 1 and is shared by every ZNet. ZDO.IsOwner compares against
    /// it, so a ZDO with the default m_owner of 1 counts as owned.
    /// </summary>
    public static long GetUID() { return s_uid; }
    public long GetWorldUID() { return m_worldUID; }
    public ZNetPeer GetPeer(long uid) { return m_peers.FirstOrDefault(p => p.m_uid == uid); }
    public ZNetPeer GetServerPeer() { return m_serverPeer; }
    public SyncedSimulationDistance GetSyncedSimulationDistance() { return new SyncedSimulationDistance { NearSimulationDistance = 4, FarSimulationDistance = 8 }; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll() { }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() { return m_refPos; }
}

public struct SyncedSimulationDistance { public int NearSimulationDistance, FarSimulationDistance; }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p.name == name); }
    public GameObject FindInstance(ZDOID id) { GameObject go; return m_instances.TryGetValue(id, out go) ? go : null; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = other.m_items.ToList(); m_StatusEffects = other.m_StatusEffects.ToList(); }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash); }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(p => p.name == name); }
}

public class Raven : MonoBehaviour
{
    public class RavenText
    {
        public string m_key = "";
        public string m_label = "";
        public string m_text = "";
        public string m_topic = "";
    }

    public RavenText m_currentText;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk() { }
}

public class DreamTexts : MonoBehaviour
{
    public class DreamText
    {
        public string m_text = "";
        public float m_chanceToDream = 0.1f;
    }

    public List<DreamText> m_texts = new List<DreamText>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DreamText GetRandomDreamText() { return m_texts.Count == 0 ? null : m_texts[UnityEngine.Random.Range(0, m_texts.Count)]; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public void Awake() { instance = this; }
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public GameObject m_zoneCtrlPrefab;
    public List<string> GetGlobalKeys() { return m_globalKeys.ToList(); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name) { m_globalKeys.Add(name); }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WeakSpot : MonoBehaviour { }

public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() { return m_drops.ToList(); }
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner = 1L;
    public ushort OwnerRevision;
    public int m_prefab;
    public Vector3 m_position;
    public Dictionary<string, object> m_values = new Dictionary<string, object>();
    public long GetOwner() { return m_owner; }
    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public float GetFloat(string name, float defaultValue = 0f) { return m_values.TryGetValue(name, out var v) ? (float)v : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { return GetFloat(hash.ToString(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue; }
    public void Set(string name, bool value) { m_values[name] = value; }
    public void Set(string name, float value) { m_values[name] = value; }
    public bool IsOwner() { return m_owner == (ZNet.GetUID()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) { if (m_owner != uid) OwnerRevision++; m_owner = uid; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Action<ZDO> m_onZDODestroyed;
    public void DestroyZDO(ZDO zdo) { m_onZDODestroyed?.Invoke(zdo); }
}

/// A package of values read back in the order they were written.
public class ZPackage
{
    public List<object> m_items = new List<object>();
    public int m_read;
    public ZPackage() { }
    public ZPackage(ZPackage other) { m_items = other.m_items.ToList(); }
    public void Write(object value) { m_items.Add(value); }
    public void Write(ZPackage pkg) { m_items.Add(new ZPackage(pkg)); }
    public int Size() { return m_items.Count; }
    public int GetPos() { return m_read; }
    public void SetPos(int pos) { m_read = pos; }
    /// <summary>
    /// Items are stored as objects, not bytes. Reading a value with a type other than the one
    /// written throws InvalidCastException, and reading past the end throws EndOfStreamException.
    /// In the game, packages are byte buffers.
    /// </summary>
    T Read<T>() { if (m_read >= m_items.Count) throw new EndOfStreamException(); return (T)m_items[m_read++]; }
    public long ReadLong() { return Read<long>(); }
    public int ReadInt() { return Read<int>(); }
    public ushort ReadUShort() { return Read<ushort>(); }
    public float ReadSingle() { return Read<float>(); }
    public bool ReadBool() { return Read<bool>(); }
    public string ReadString() { return Read<string>(); }
    public ZDOID ReadZDOID() { return Read<ZDOID>(); }
    public Vector3 ReadVector3() { return Read<Vector3>(); }
    public ZPackage ReadPackage() { return new ZPackage(Read<ZPackage>()); }
}

public class ZRpc { public long m_peerID; }

/// Routed calls between peers; here every peer is this process, so a call is handled where it is made.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id = 1L;
    public long m_serverPeerID = 1L;
    long m_rpcMsgID;
    public Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public long GetServerPeerID() { return m_serverPeerID; }

    public void Register<T>(string name, Action<long, T> f) { m_functions.Add(name.GetStableHashCode(), (s, p) => f(s, (T)Arg<T>(p))); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions.Add(name.GetStableHashCode(), (s, p) => f(s, (T)Arg<T>(p), (U)Arg<U>(p), (V)Arg<V>(p)));
    }
    static object Arg<T>(ZPackage p) { return typeof(T) == typeof(ZPackage) ? p.ReadPackage() : p.m_items[p.m_read++]; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(++m_rpcMsgID);
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(ZDOID.None);
        pkg.Write(methodName.GetStableHashCode());
        var args = new ZPackage();
        foreach (var p in parameters) if (p is ZPackage inner) args.Write(inner); else args.Write(p);
        pkg.Write(args);
        // A call aimed at any other peer ID is dropped without error, because no peer connections
        // exist here.
        if (targetPeerID == m_id || targetPeerID == Everybody) RPC_RoutedRPC(new ZRpc { m_peerID = m_id }, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        var args = pkg.ReadPackage();
        if (m_functions.TryGetValue(method, out var f)) f(sender, args);
    }
}

public enum PlayerStatType { TreeTier0, MineTier0, FishingFail, Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, PlayerHits, PlayerKills, HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, LogChops, Logs, MineHits, Mines, CreatureTamed, FoodEaten, Count }

public class PlayerProfile
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float> m_enemyStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_buildStats = new Dictionary<string, float>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f) { m_stats.TryGetValue(stat, out float have); m_stats[stat] = have + amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatEnemy(string name, float amount = 1f) { m_enemyStats.TryGetValue(name, out float have); m_enemyStats[name] = have + amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatBuildPiecePlaced(string name, float amount = 1f) { m_buildStats.TryGetValue(name, out float have); m_buildStats[name] = have + amount; }
}

public class Localization
{
    public static Action OnLanguageChange;
    static Localization _instance;
    public static Localization instance { get { return _instance ??= new Localization(); } }
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) { string text; return m_translations.TryGetValue(word, out text) ? text : "[" + word + "]"; }
    /// <summary>
    /// Returns the text unchanged. The game replaces the $ tokens in the text with their
    /// translations, and none are looked up here.
    /// </summary>
    public string Localize(string text) { return text; }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < text.Length; i += 2)
            {
                a = ((a << 5) + a) ^ text[i];
                if (i + 1 < text.Length) b = ((b << 5) + b) ^ text[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public bool m_enabled = true; public Heightmap.Biome m_biome; }
    public class SpawnSystemList : MonoBehaviour { public List<SpawnData> m_spawners = new List<SpawnData>(); }
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public GameObject m_playerPrefab;
    public PlayerProfile m_profile = new PlayerProfile();
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool showMessage = true) { m_profile.IncrementStat(stat, amount); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    /// <summary>
    /// The container and group are ignored; this only sets m_visible.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) { m_visible = true; }
    public void Hide() { m_visible = false; }
}

public class Container : MonoBehaviour { }

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_open;
    public Vector3 m_shownPoint;
    public static bool IsOpen() { return instance != null && instance.m_open; }
    public void ShowPointOnMap(Vector3 point) { m_open = true; m_shownPoint = point; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() { return m_visible; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public static bool InFreeFly() { return instance != null && instance.m_freeFly; }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool IsBarberGuiVisible() { return false; }
}

public class Tutorial : MonoBehaviour
{
    public class TutorialText { public string m_label = ""; public string m_name = ""; public string m_text = ""; }
    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixer m_masterMixer;
}

public static class Utils
{
    /// A prefab's name without the "(Clone)" an instance carries.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
