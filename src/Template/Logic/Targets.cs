using System.Collections.Generic;

namespace RallaNix.Template.Logic;

/// <summary>Something the enemy can see and chase (a player).</summary>
public interface ITarget
{
    Vec3 Position { get; }
}

/// <summary>Something the enemy can push away on contact.</summary>
public interface IKnockbackTarget
{
    Vec3 Position { get; }
}

/// <summary>Settings every enemy reads (health, impact damage, vision).</summary>
public interface IEnemyParameters
{
    int MaxHealth { get; }
    int ImpactLightDamage { get; }
    int ImpactMediumDamage { get; }
    int ImpactHeavyDamage { get; }
    float DetectionRadius { get; }
}

/// <summary>Settings of the spinning tops.</summary>
public interface IBeybladeParameters
{
    IReadOnlyCollection<string> WeaponWhitelist { get; }
    float KnockbackStrength { get; }
    int ContactDamage { get; }
    int ChargeDamage { get; }
    float StunDurationMultiplier { get; }
    bool ImpactHurtEnabled { get; }
}
