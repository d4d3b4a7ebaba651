/*
 * The stats a boss power's mastery levels can raise, in the order the power tooltip lists them.
 */
namespace CyriBex.Skills;

public enum MasteryStat
{
    Damage, Speed, SwimSpeed, IceSpeed, CarryWeight, RunStamina, JumpStamina, SwimStamina, ToolStamina, Stagger,
    HealthRegen, StaminaRegen, EitrRegen, AllRegen, ColdStaminaRegen, EitrPerSecond,
    WoodcuttingSpeed, MiningSpeed, FrostResist, PoisonResist, MagicResist, AllResist
}

/// How ProgressRules.Scale grows a power's field.
public enum ScaleKind { Amount, Multiplier, Modifier }
