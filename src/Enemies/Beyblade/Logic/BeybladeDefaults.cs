/*
 * Holds the baseline tuning constants for the Beyblade enemy and packs them into an
 * EnemyConfigDefaults record, the twelve-field shape that RaigomaDefaults also fills with its own
 * numbers.
 */
namespace RallaNix.Enemies.Beyblade.Logic;

/// <summary>
/// ベイブレードの設定の既定値。
/// Values でまとめて渡す。
/// </summary>
public static class BeybladeDefaults
{
    public const int MaxHealth = 150;
    public const float KnockbackStrength = 20f;
    public const string WeaponWhitelist = "";
    public const float DetectionRadius = 6f;
    public const float SpawnChance = 100f;
    public const bool ImpactHurtEnabled = true;
    public const int ImpactLightDamage = 0;
    public const int ImpactMediumDamage = 25;
    public const int ImpactHeavyDamage = 50;
    public const int ContactDamage = 0;
    public const int ChargeDamage = 20;
    public const float StunDurationMultiplier = 1.5f;

    /// <summary>
    /// A getter, so each read builds a fresh record; the arguments are positional in the record's
    /// parameter order, so adding or reordering a field means editing the record and every Values
    /// list together, and swapping two values of the same type would still compile.
    /// </summary>
    public static EnemyConfigDefaults Values => new(
        MaxHealth, KnockbackStrength, WeaponWhitelist,
        DetectionRadius, SpawnChance,
        ImpactHurtEnabled, ImpactLightDamage, ImpactMediumDamage, ImpactHeavyDamage,
        ContactDamage, ChargeDamage, StunDurationMultiplier);
}

/// <summary>
/// 1 種類の敵の設定の既定値。
/// </summary>
public readonly record struct EnemyConfigDefaults(
    int MaxHealth,
    float KnockbackStrength,
    string WeaponWhitelist,
    float DetectionRadius,
    float SpawnChance,
    bool ImpactHurtEnabled,
    int ImpactLightDamage,
    int ImpactMediumDamage,
    int ImpactHeavyDamage,
    int ContactDamage,
    int ChargeDamage,
    float StunDurationMultiplier);
