/*
 * Binds one Beyblade variant's settings to BepInEx config entries and serves their current values
 * through IBeybladeParameters and IEnemyParameters. The constructor binds every key under the
 * given section with the given defaults. A Beigoma instance and a Raigoma instance therefore share
 * key names but keep separate values. Each property reads ConfigEntry.Value when it is accessed
 * instead of caching it, so it returns the entry's value at that moment. The weapon list is stored
 * as raw text and is parsed into a case-insensitive name set each time it is read.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Template.Logic;

namespace RallaNix.Config;

/// <summary>
/// The one Beyblade config class, instantiated once per variant section.
/// Only the defaults and the section differ.
/// </summary>
public sealed class BeybladeConfig : IBeybladeParameters, IEnemyParameters {
    /// <summary>
    /// Section names for the two variants. The one-argument constructor uses BeigomaSection, and
    /// other variants pass their own name along with their own defaults.
    /// </summary>
    public const string BeigomaSection = "Beigoma";
    public const string RaigomaSection = "Raigoma";

    /// <summary>
    /// Entry handles are kept instead of plain values so that the properties below follow later
    /// changes to the entries.
    /// </summary>
    private readonly ConfigEntry<int> _maxHealth;
    private readonly ConfigEntry<float> _knockbackStrength;
    private readonly ConfigEntry<string> _weaponWhitelist;
    private readonly ConfigEntry<float> _detectionRadius;
    private readonly ConfigEntry<float> _spawnChance;
    private readonly ConfigEntry<bool> _impactHurtEnabled;
    private readonly ConfigEntry<int> _impactLightDamage;
    private readonly ConfigEntry<int> _impactMediumDamage;
    private readonly ConfigEntry<int> _impactHeavyDamage;
    private readonly ConfigEntry<int> _contactDamage;
    private readonly ConfigEntry<int> _chargeDamage;
    private readonly ConfigEntry<float> _stunDurationMultiplier;

    public string Section { get; }

    /// <summary>Defaults to the Beigoma section.</summary>
    public BeybladeConfig(ConfigFile cfg) : this(cfg, BeigomaSection, BeybladeDefaults.Values) { }

    /// <summary>Per-variant section and defaults.</summary>
    public BeybladeConfig(ConfigFile cfg, string section, EnemyConfigDefaults defaults) {
        // Assigned before any Bind because every binding below uses Section as its section name.
        Section = section;

        // BepInEx enforces the ranges attached through ConfigText.IntRange and FloatRange by
        // clamping out-of-range values, so the configured health stays within 1 to 10000.
        _maxHealth = cfg.Bind(Section, "MaxHealth", defaults.MaxHealth,
            ConfigText.IntRange(
                "体力 (1〜10000)。武器の攻撃では減らない (WeaponWhitelist の武器は除く)。" +
                "スタン中に壁などへぶつかったとき (Impact*Damage) に減る。\n" +
                "Health (1-10000). Weapon attacks do not reduce it (except WeaponWhitelist weapons). " +
                "Impacts while stunned (Impact*Damage) do.",
                1, 10000));

        // A boolean needs no range, so a plain description string is passed.
        _impactHurtEnabled = cfg.Bind(Section, "ImpactHurtEnabled", defaults.ImpactHurtEnabled,
            "スタン中に壁などへぶつかったときのダメージ (Impact*Damage) を受ける (true) / 受けない (false)。" +
            "false のときは WeaponWhitelist の武器でだけ倒せる。\n" +
            "Takes impact damage while stunned (true) or not (false). If false, only WeaponWhitelist weapons can kill it.");

        // Each impact tier accepts 0 to ConfigText.MaxDamage, which is 1000. The description says
        // 0 turns that tier off.
        _impactLightDamage = cfg.Bind(Section, "ImpactLightDamage", defaults.ImpactLightDamage,
            ConfigText.IntRange(ConfigText.ImpactLightDamage, 0, ConfigText.MaxDamage));

        _impactMediumDamage = cfg.Bind(Section, "ImpactMediumDamage", defaults.ImpactMediumDamage,
            ConfigText.IntRange(ConfigText.ImpactMediumDamage, 0, ConfigText.MaxDamage));

        _impactHeavyDamage = cfg.Bind(Section, "ImpactHeavyDamage", defaults.ImpactHeavyDamage,
            ConfigText.IntRange(ConfigText.ImpactHeavyDamage, 0, ConfigText.MaxDamage));

        // Bound as free text with no validator, so any string is accepted. It is only interpreted
        // when the WeaponWhitelist property parses it.
        _weaponWhitelist = cfg.Bind(Section, "WeaponWhitelist", defaults.WeaponWhitelist,
            "ダメージが入る武器の名前 (アイテムのアセット名。例: Item Melee Sword)。" +
            "カンマ区切りで複数、大文字小文字は区別しない。銃の弾・杖の弾・爆発 (手りゅう弾・地雷など) は、" +
            "出どころのアイテム名で指定する (例: Item Gun Handgun, Item Grenade Explosive)。" +
            "当たった武器の名前は Debug.VerboseLogging を true にすると BepInEx のログに \"hit by '...'\" と出る。" +
            "空 = どの武器でも吹き飛ぶだけ。\n" +
            "Weapons that deal damage (item asset name, e.g. Item Melee Sword). Comma separated, case-insensitive. " +
            "Bullets, staff projectiles and explosions use the name of the item they came from (e.g. Item Gun Handgun, Item Grenade Explosive). " +
            "The hit weapon name appears in the BepInEx log as \"hit by '...'\" when Debug.VerboseLogging is true. " +
            "Empty = weapons only knock it back.");

        // The last two Damage arguments replace the default zero wording, so 0 is described as
        // knockback only rather than no damage.
        _contactDamage = cfg.Bind(Section, "ContactDamage", defaults.ContactDamage,
            ConfigText.IntRange(ConfigText.Damage("突進中以外にプレイヤーへ触れたとき", "when touching a player outside a charge", "", "", "弾き飛ばすだけ", "knockback only"),
                0, ConfigText.MaxDamage));

        _chargeDamage = cfg.Bind(Section, "ChargeDamage", defaults.ChargeDamage,
            ConfigText.IntRange(ConfigText.Damage("突進が当たったとき", "when a charge hits a player", "", "", "弾き飛ばすだけ", "knockback only"),
                0, ConfigText.MaxDamage));

        // The range is 0 to 200. The description says contact knockback is half of this value, so
        // 100 would give 50 on contact.
        _knockbackStrength = cfg.Bind(Section, "KnockbackStrength", defaults.KnockbackStrength,
            ConfigText.FloatRange(
                "突進が当たったときに、プレイヤーを弾き飛ばす強さ (0〜200)。" +
                "突進中以外に触れたときはこの半分。0 = 弾き飛ばさない。\n" +
                "Knockback strength when a charge hits a player (0-200). Half of this when " +
                "touching outside a charge. 0 = no knockback.",
                0f, 200f));

        // Called without a prefix, so the text covers the whole enemy rather than a single form.
        _detectionRadius = cfg.Bind(Section, "DetectionRadius", defaults.DetectionRadius,
            ConfigText.FloatRange(ConfigText.DetectionRadius(), 0f, 100f));

        // Builds the ConfigDescription inline instead of through FloatRange, which gives the same
        // kind of 0 to 100 float range.
        _spawnChance = cfg.Bind(Section, "SpawnChance", defaults.SpawnChance,
            new ConfigDescription(ConfigText.SpawnChance, new AcceptableValueRange<float>(0f, 100f)));

        // The lower bound of 0.5 keeps the multiplier above zero: stuns can be halved but not
        // removed.
        _stunDurationMultiplier = cfg.Bind(Section, "StunDurationMultiplier", defaults.StunDurationMultiplier,
            new ConfigDescription(
                "スタン時間の倍率 (0.5〜5)。攻撃・掴み・落下など、ゲームが与えるすべてのスタンに掛ける。" +
                "1 = ゲーム標準。\n" +
                "Stun duration multiplier (0.5-5). Applies to every stun the game gives. 1 = vanilla.",
                new AcceptableValueRange<float>(0.5f, 5f)));
    }

    public int MaxHealth => _maxHealth.Value;
    public float KnockbackStrength => _knockbackStrength.Value;
    public float DetectionRadius => _detectionRadius.Value;
    public float SpawnChance => _spawnChance.Value;
    public bool ImpactHurtEnabled => _impactHurtEnabled.Value;
    public int ImpactLightDamage => _impactLightDamage.Value;
    public int ImpactMediumDamage => _impactMediumDamage.Value;
    public int ImpactHeavyDamage => _impactHeavyDamage.Value;
    public int ContactDamage => _contactDamage.Value;
    public int ChargeDamage => _chargeDamage.Value;
    public float StunDurationMultiplier => _stunDurationMultiplier.Value;

    /// <summary>
    /// Parses the text again on every read. For example, "Item Melee Sword, ,item melee sword"
    /// yields one name: the blank entry is dropped, entries are trimmed, and the set ignores case
    /// and keeps the first spelling.
    /// </summary>
    public IReadOnlyCollection<string> WeaponWhitelist =>
        RallaNix.Enemies.Beyblade.Logic.WeaponWhitelist.Parse(_weaponWhitelist.Value).Names;
}
