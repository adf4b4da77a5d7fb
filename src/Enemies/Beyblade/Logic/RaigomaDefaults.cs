namespace RallaNix.Enemies.Beyblade.Logic;

/// <summary>
/// ライゴマの設定の既定値 (BeybladeDefaults も参照)。
/// Values でまとめて渡す。
/// </summary>
public static class RaigomaDefaults
{
    /// <summary>
    /// 体力は BeybladeDefaults の 150 より大きい。
    /// KnockbackStrength も BeybladeDefaults の 20 より大きい (30)。
    /// </summary>
    public const int MaxHealth = 300;
    public const float KnockbackStrength = 30f;

    public const string WeaponWhitelist = "";

    /// <summary>検出半径は BeybladeDefaults の 6 より広い。</summary>
    public const float DetectionRadius = 8f;

    public const float SpawnChance = 100f;
    public const bool ImpactHurtEnabled = true;

    /// <summary>
    /// 弱 / 中 / 強の激突で受けるダメージ。
    /// </summary>
    public const int ImpactLightDamage = 0;
    /// <summary>
    /// The impact damages are the same as in BeybladeDefaults.
    /// </summary>
    public const int ImpactMediumDamage = 25;
    public const int ImpactHeavyDamage = 50;

    /// <summary>
    /// 触れたプレイヤーが受ける接触ダメージ (0 だと触っても痛くない)。
    /// </summary>
    public const int ContactDamage = 10;

    /// <summary>
    /// 突撃で触れたときのダメージ (追跡中にプレイヤーへ突っ込んだとき)。
    /// 接触ダメージ (10) より高い。
    /// </summary>
    public const int ChargeDamage = 50;

    /// <summary>
    /// 気絶の秒数倍率 (BeybladeDefaults と同じ)。
    /// </summary>
    public const float StunDurationMultiplier = 1.5f;

    /// <summary>プラズマ球に触れたときのダメージ</summary>
    public const int OrbDamage = 50;

    /// <summary>
    /// 倒されたときに充電エリアを出す確率 (%)。
    /// </summary>
    public const float ChargeAreaOnDefeatChance = 100f;

    /// <summary>
    /// 壁に激突したときに充電エリアを出す確率 (%)。
    /// </summary>
    public const float ChargeAreaOnWallImpactChance = 20f;

    /// <summary>
    /// The argument order must match EnemyConfigDefaults, the same as in BeybladeDefaults.Values.
    /// </summary>
    public static EnemyConfigDefaults Values => new(
        MaxHealth, KnockbackStrength, WeaponWhitelist,
        DetectionRadius, SpawnChance,
        ImpactHurtEnabled, ImpactLightDamage, ImpactMediumDamage, ImpactHeavyDamage,
        ContactDamage, ChargeDamage, StunDurationMultiplier);
}
