/*
 * Binds the three Raigoma-only entries under a section chosen by the caller, with defaults from
 * RaigomaDefaults, and serves their current values. Its key names differ from BeybladeConfig's
 * keys, so both classes can bind into the same section without clashing.
 */
using BepInEx.Configuration;
using RallaNix.Enemies.Beyblade.Logic;

namespace RallaNix.Config;

/// <summary>Raigoma-only settings, bound under the given section.</summary>
public sealed class RaigomaAbilityConfig {
    private readonly ConfigEntry<int> _orbDamage;
    private readonly ConfigEntry<float> _chargeAreaOnDefeatChance;
    private readonly ConfigEntry<float> _chargeAreaOnWallImpactChance;

    public RaigomaAbilityConfig(ConfigFile cfg, string section) {
        // With a note supplied, Damage yields English text like "Damage when touching the plasma
        // orb ... No knockback, once per second per player. 0 = no damage."
        _orbDamage = cfg.Bind(section, "OrbDamage", RaigomaDefaults.OrbDamage,
            ConfigText.IntRange(
                ConfigText.Damage("プラズマ球 (攻撃中に本体の周りを回る雷の玉) に触れたとき",
                    "when touching the plasma orb that circles the body while attacking",
                    "弾き飛ばしはしない。同じプレイヤーには 1 秒に 1 回まで", "No knockback, once per second per player"),
                0, ConfigText.MaxDamage));

        // Both chances are percentages limited to 0 to 100. The description says 0 means never.
        _chargeAreaOnDefeatChance = cfg.Bind(section, "ChargeAreaOnDefeatChance",
            RaigomaDefaults.ChargeAreaOnDefeatChance,
            new ConfigDescription(
                "撃破したときに、武器・道具のバッテリーを充電できるエリアが少しの間出る確率 (%)。0 = 出ない。\n" +
                "Chance (%) to leave a short-lived battery charging area when defeated. 0 = never.",
                new AcceptableValueRange<float>(0f, 100f)));

        _chargeAreaOnWallImpactChance = cfg.Bind(section, "ChargeAreaOnWallImpactChance",
            RaigomaDefaults.ChargeAreaOnWallImpactChance,
            new ConfigDescription(
                "スタン中に壁などへ中程度以上にぶつかったときに、充電エリアが出る確率 (%)。" +
                "一度出ると、しばらくは出ない。0 = 出ない。\n" +
                "Chance (%) to leave a charging area on a medium or heavy impact while stunned. " +
                "Has a short cooldown. 0 = never.",
                new AcceptableValueRange<float>(0f, 100f)));
    }

    /// <summary>
    /// These read the entries on access, so they follow changes to the entries.
    /// </summary>
    public int OrbDamage => _orbDamage.Value;
    public float ChargeAreaOnDefeatChance => _chargeAreaOnDefeatChance.Value;
    public float ChargeAreaOnWallImpactChance => _chargeAreaOnWallImpactChance.Value;
}
