// Stand-in for the game's own classes that the skills mod touches: only the members it calls, with
// just enough behaviour that the mod's code runs through them. Members private in the game are public here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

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
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || skill.m_level >= 100f) return;
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        float next = Mathf.Pow(Mathf.Floor(skill.m_level + 1f), 1.5f) * 0.5f + 0.5f;
        if (skill.m_accumulator < next) return;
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
    public SEMan GetSEMan() { return m_seman; }
    public Skills GetSkills() { return m_skills; }
    public virtual bool IsPlayer() { return false; }
    public virtual bool IsDead() { return m_health <= 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText = true, bool triggerEffects = true) { m_health -= hit.GetTotalDamage(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) { return m_damageModifiers; }
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) { return go != null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) { return hit != null && hit.m_blockable; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public List<Food> m_foods = new List<Food>();
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public float m_maxCarryWeight = 300f;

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
    public void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        m_seman?.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt) { GetDamageModifiers(null); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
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
    public float m_addMaxCarryWeight;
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
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class Fish : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_itemDrop;
    public bool m_waypointFF;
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character) { return character != null && character.Pickup(gameObject); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pickup(long uid) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RandomizeWaypoint(bool canHook, float timeNow) { return canHook; }
}

public class FishingFloat : MonoBehaviour
{
    public ZNetView m_nview;
    public Fish m_nibbler;
    public ItemDrop.ItemData m_bait;
    public float m_nibbleTime;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt) { return m_sailForce; }
    public float GetSpeed() { return m_speed; }
}

public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_picked;
    public GameObject m_itemPrefab;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt) { if (m_picked) return false; m_picked = true; return true; }
}

public class MineRock : MonoBehaviour
{
    public ZNetView m_nview;
    public DropTable m_dropItems = new DropTable();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { m_dropItems.GetDropList(); }
}

public class MineRock5 : MonoBehaviour
{
    public ZNetView m_nview;
    public DropTable m_dropItems = new DropTable();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex) { m_dropItems.GetDropList(); }
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold; }
}

public class RuneStone : MonoBehaviour
{
    public string m_name = "";
    public string m_text = "";
    public string m_label = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) { return !hold; }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public StatusEffect m_guardianPower;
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem() { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return false; }
    public long GetUID() { return 1L; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll() { }
}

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
    public HashSet<string> m_globalKeys = new HashSet<string>();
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
    public Dictionary<string, object> m_values = new Dictionary<string, object>();
    public bool IsOwner() { return m_owner == (ZNet.instance != null ? ZNet.instance.GetUID() : 1L); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) { m_owner = uid; }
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
}

public class ZDOMan
{
    public static ZDOMan instance;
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

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) { }
}

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, PlayerHits, PlayerKills, HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, WorldLoads, TreeChops, Tree, LogChops, Logs, MineHits, Mines, CreatureTamed, FoodEaten, Count }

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
    static Localization _instance;
    public static Localization instance { get { return _instance ??= new Localization(); } }
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) { string text; return m_translations.TryGetValue(word, out text) ? text : "[" + word + "]"; }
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
