/*
 * Binds every tunable Shifter setting under the fixed Shifter section, taking defaults from
 * ShifterDefaults. It serves the current values for IEnemyParameters and the rest of the Shifter
 * code. Unlike BeybladeConfig, it has one section and one constructor. Numeric entries carry
 * ranges that BepInEx enforces, the spawn form is bound as an enum, and the color and phrase lists
 * stay raw strings that this class does not parse. Properties read the entries on each access
 * instead of caching them.
 */
using BepInEx.Configuration;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Template.Logic;

namespace RallaNix.Config;

public sealed class ShifterConfig : IEnemyParameters {
    /// <summary>
    /// A single fixed section name, so no per-variant constructor is needed.
    /// </summary>
    public const string Section = "Shifter";

    private readonly ConfigEntry<int> _maxHealth;
    private readonly ConfigEntry<int> _impactLightDamage;
    private readonly ConfigEntry<int> _impactMediumDamage;
    private readonly ConfigEntry<int> _impactHeavyDamage;
    private readonly ConfigEntry<float> _detectionRadius;
    private readonly ConfigEntry<float> _droneDetectionRadius;
    private readonly ConfigEntry<float> _spawnChance;
    private readonly ConfigEntry<float> _transformSeconds;
    private readonly ConfigEntry<ShifterSpawnForm> _spawnForm;
    private readonly ConfigEntry<int> _bodyExplosionDamage;
    private readonly ConfigEntry<bool> _transformInvincible;
    private readonly ConfigEntry<int> _energyShotDamage;
    private readonly ConfigEntry<int> _bombDamage;
    private readonly ConfigEntry<int> _cableSwingDamage;
    private readonly ConfigEntry<int> _whipThrowDamage;
    private readonly ConfigEntry<int> _windDamage;
    private readonly ConfigEntry<string> _colorIndices;
    private readonly ConfigEntry<string> _chatPhrases;

    public ShifterConfig(ConfigFile cfg) {
        // Uses the same 1 to 10000 range as BeybladeConfig, but this description says weapons do
        // reduce health.
        _maxHealth = cfg.Bind(Section, "MaxHealth", ShifterDefaults.MaxHealth,
            ConfigText.IntRange(
                "体力 (1〜10000)。武器の攻撃でも、スタン中に壁などへぶつかったとき (Impact*Damage) にも減る " +
                "(ゲーム標準の敵と同じ)。\n" +
                "Health (1-10000). Reduced by weapon attacks and by impacts while stunned (Impact*Damage), like vanilla enemies.",
                1, 10000));

        // The impact tiers share their ConfigText texts and the 0 to 1000 range with
        // BeybladeConfig.
        _impactLightDamage = cfg.Bind(Section, "ImpactLightDamage", ShifterDefaults.ImpactLightDamage,
            ConfigText.IntRange(ConfigText.ImpactLightDamage, 0, ConfigText.MaxDamage));

        _impactMediumDamage = cfg.Bind(Section, "ImpactMediumDamage", ShifterDefaults.ImpactMediumDamage,
            ConfigText.IntRange(ConfigText.ImpactMediumDamage, 0, ConfigText.MaxDamage));

        _impactHeavyDamage = cfg.Bind(Section, "ImpactHeavyDamage", ShifterDefaults.ImpactHeavyDamage,
            ConfigText.IntRange(ConfigText.ImpactHeavyDamage, 0, ConfigText.MaxDamage));

        // The Japanese prefix goes before its sentence and the English part goes after "Vision
        // distance (m)", which is why it starts with a space. The English line reads "Vision
        // distance (m) in semibot form. Vanilla enemies use 10, ...".
        _detectionRadius = cfg.Bind(Section, "DetectionRadius", ShifterDefaults.DetectionRadius,
            ConfigText.FloatRange(ConfigText.DetectionRadius("セミボット形態のとき、", " in semibot form"),
                0f, 100f));

        // A separate radius for the drone form, built the same way with its own prefix.
        _droneDetectionRadius = cfg.Bind(Section, "DroneDetectionRadius", ShifterDefaults.DroneDetectionRadius,
            ConfigText.FloatRange(ConfigText.DetectionRadius("ドローン形態のとき、", " in drone form"),
                0f, 100f));

        _spawnChance = cfg.Bind(Section, "SpawnChance", ShifterDefaults.SpawnChance,
            new ConfigDescription(ConfigText.SpawnChance, new AcceptableValueRange<float>(0f, 100f)));

        // The range is 1 to 300 seconds, so a zero transform time cannot be configured.
        _transformSeconds = cfg.Bind(Section, "TransformSeconds", ShifterDefaults.TransformSeconds,
            new ConfigDescription(
                "プレイヤーを初めて見つけてから、ドローンに変身するまでの時間 (秒)。" +
                "見失っても数え続ける。プレイヤーに攻撃されたときはすぐ変身する。\n" +
                "Time (s) from first spotting a player until it transforms into the drone, even if it loses sight. " +
                "Being attacked by a player transforms it immediately.",
                new AcceptableValueRange<float>(1f, 300f)));

        // Bound as a ShifterSpawnForm enum, so the file holds a member name. The description lists
        // the three names instead of giving a range.
        _spawnForm = cfg.Bind(Section, "SpawnForm", ShifterDefaults.SpawnForm,
            "出現するときの形態。AlwaysDrone = 毎回ドローン / DroneAfterTransform = 最初は" +
            "セミボット、一度ドローンになった個体は次からドローン / AlwaysSemibot = 毎回セミボット。" +
            "変身を中断された個体も、ドローンになったものとして数える。\n" +
            "Form when it spawns. AlwaysDrone = always a drone / DroneAfterTransform = semibot first, " +
            "a Shifter that has transformed respawns as a drone / AlwaysSemibot = always a semibot. " +
            "(A transform interrupted by an attack still ends as a drone, and counts as transformed.)");

        // A plain description, since a boolean needs no range. The text explains what an
        // interrupted transform does when this is false.
        _transformInvincible = cfg.Bind(Section, "TransformInvincible", ShifterDefaults.TransformInvincible,
            "変身している間、ダメージを受けない (true) / 受ける (false)。" +
            "変身中は掴めず、動かせない。false のとき、変身中に攻撃を受ける (スタンや時間切れも同じ) と" +
            "変身は中断される。体はその場に残って変身の流れどおりに爆発し、本体は消えて、少し後に" +
            "離れた場所へドローンとして現れる (受けたダメージ・色はそのまま。SpawnForm に関係なくドローン)。\n" +
            "Takes no damage while transforming (true) or does (false). It cannot be grabbed or moved while " +
            "transforming. When false, an attack during the transform (or a stun or timeout) interrupts it: " +
            "the semibot body is left behind and still explodes on schedule, while the Shifter vanishes " +
            "and reappears a little later somewhere else as a drone, keeping its damage and color " +
            "(whatever SpawnForm is).");

        // The zero wording is passed explicitly here, but it matches the defaults in Damage.
        _bodyExplosionDamage = cfg.Bind(Section, "BodyExplosionDamage", ShifterDefaults.BodyExplosionDamage,
            ConfigText.IntRange(
                ConfigText.Damage("変身のときに残った胴体が爆発したとき", "of the body explosion when it transforms", "", "", "ダメージなし", "no damage"),
                0, ConfigText.MaxDamage));

        // The note marks this damage as per shot, giving the English text "Damage when a blaster
        // shot (cannon energy shot) hits. Per shot. 0 = no damage."
        _energyShotDamage = cfg.Bind(Section, "EnergyShotDamage", ShifterDefaults.EnergyShotDamage,
            ConfigText.IntRange(
                ConfigText.Damage("ブラスター (キャノンのエネルギー弾) が当たったとき", "when a blaster shot (cannon energy shot) hits", "1 発ごと", "Per shot", "ダメージなし", "no damage"),
                0, ConfigText.MaxDamage));

        _bombDamage = cfg.Bind(Section, "BombDamage", ShifterDefaults.BombDamage,
            ConfigText.IntRange(
                ConfigText.Damage("真下へ落とす手りゅう弾が爆発したとき", "of the grenade dropped straight down", "", "", "ダメージなし", "no damage"),
                0, ConfigText.MaxDamage));

        // This is a per-lash value. The note states four lashes per attack, so the default of 15
        // totals 60 if every lash lands.
        _cableSwingDamage = cfg.Bind(Section, "CableSwingDamage", ShifterDefaults.CableSwingDamage,
            ConfigText.IntRange(
                ConfigText.Damage("物の下に隠れたプレイヤーを、床すれすれに降りてケーブルで叩いたとき",
                    "of the cable attack against a player hiding under something", "1 回打つごと。1 回の攻撃で 4 回打つ", "Per lash, 4 lashes per attack", "ダメージなし", "no damage"),
                0, ConfigText.MaxDamage));

        // The note compares the default with the game's own throw damage of 55.
        _whipThrowDamage = cfg.Bind(Section, "WhipThrowDamage", ShifterDefaults.WhipThrowDamage,
            ConfigText.IntRange(
                ConfigText.Damage("ムチで捕まえて投げたプレイヤーが、壁などにぶつかったとき",
                    "when a player thrown by the whip hits something", "投げてから 3 秒の間。ゲーム標準の Bonnie の投げは 55", "Within 3 s of the throw. The vanilla Bonnie throw uses 55", "ダメージなし", "no damage"),
                0, ConfigText.MaxDamage));

        // Only four arguments are passed, so the zero wording falls back to "no damage", while the
        // note says knockback still happens at 0.
        _windDamage = cfg.Bind(Section, "WindDamage", ShifterDefaults.WindDamage,
            ConfigText.IntRange(
                ConfigText.Damage("プロペラの風圧を真下へ吹き付けたとき",
                    "of the propeller wind blast straight down", "当たったプレイヤーは吹き飛んで転がる (0 でも吹き飛ぶ)",
                    "The player is knocked back and tumbles, even at 0"),
                0, ConfigText.MaxDamage));

        // Raw comma-separated indices. Per the description, the empty default lets any color be
        // picked.
        _colorIndices = cfg.Bind(Section, "ColorIndices", ShifterDefaults.ColorIndices,
            "化けるセミボットの色の候補 (ゲームの色番号、0 から)。カンマ区切りで複数。空 = 全色からランダム。\n" +
            "Semibot colors it can disguise as (game color index, from 0). Comma separated. Empty = any color.");

        // Entries are split on '|' rather than commas. The default list comes from
        // ShifterDefaults.ChatPhrases, and an empty value means silent.
        _chatPhrases = cfg.Bind(Section, "ChatPhrases", ShifterDefaults.ChatPhrases,
            "セミボット形態のとき、ときどきチャットの読み上げ声でしゃべる言葉 (音だけ。文字は出ない)。" +
            "'|' 区切りで複数。空 = しゃべらない。\n" +
            "Phrases it sometimes says in semibot form, with the chat text-to-speech voice (sound only, no text). " +
            "Separated by '|'. Empty = silent.");
    }

    public int MaxHealth => _maxHealth.Value;
    public int ImpactLightDamage => _impactLightDamage.Value;
    public int ImpactMediumDamage => _impactMediumDamage.Value;
    public int ImpactHeavyDamage => _impactHeavyDamage.Value;
    public float DetectionRadius => _detectionRadius.Value;
    public float DroneDetectionRadius => _droneDetectionRadius.Value;
    public float SpawnChance => _spawnChance.Value;
    public float TransformSeconds => _transformSeconds.Value;
    /// <summary>
    /// Returns the enum value that BepInEx read from the file.
    /// </summary>
    public ShifterSpawnForm SpawnForm => _spawnForm.Value;
    public int BodyExplosionDamage => _bodyExplosionDamage.Value;
    public bool TransformInvincible => _transformInvincible.Value;
    public int EnergyShotDamage => _energyShotDamage.Value;
    public int BombDamage => _bombDamage.Value;
    public int CableSwingDamage => _cableSwingDamage.Value;
    public int WhipThrowDamage => _whipThrowDamage.Value;
    public int WindDamage => _windDamage.Value;
    /// <summary>
    /// Both are returned as the raw stored text, without parsing.
    /// </summary>
    public string ColorIndices => _colorIndices.Value;
    public string ChatPhrases => _chatPhrases.Value;
}
