/*
 * Holds shared bilingual help text and helpers that build BepInEx config descriptions, with
 * Japanese first and English after a newline. IntRange and FloatRange pair a description with an
 * acceptable value range. Damage and DetectionRadius compose sentences from parts so that every
 * damage entry and vision entry reads the same way.
 */
using BepInEx.Configuration;

namespace RallaNix.Config;

internal static class ConfigText {
    /// <summary>
    /// Upper bound used by every damage entry in the config classes.
    /// </summary>
    public const int MaxDamage = 1000;

    public const string ImpactLightDamage =
        "スタン中に壁などへ弱くぶつかったときのダメージ。0 = ダメージなし。\n" +
        "Damage from a light impact while stunned. 0 = no damage.";

    public const string ImpactMediumDamage =
        "スタン中に壁などへ中程度にぶつかったときのダメージ。0 = ダメージなし。\n" +
        "Damage from a medium impact while stunned. 0 = no damage.";

    public const string ImpactHeavyDamage =
        "スタン中に壁などへ強くぶつかったときのダメージ。0 = ダメージなし。\n" +
        "Damage from a heavy impact while stunned. 0 = no damage.";

    public const string SpawnChance =
        "出現の抽選の重み (0〜100)。ゲーム標準のほとんどの敵は 100 (Very Common)、" +
        "Very Rare の敵は 60。0 でもごくまれに出る (ゲームの仕様)。\n" +
        "Spawn weight (0-100). Most vanilla enemies use 100 (Very Common); Very Rare ones use 60. " +
        "Even 0 can rarely spawn (vanilla behaviour).";

    /// <summary>
    /// DetectionRadius appends these notes after the vision sentence in each language.
    /// </summary>
    private const string DetectionNoteJa =
        "ゲーム標準の敵は 10、目が悪い敵は 8。視野角と、近くで気付く距離はプレハブ側の設定。";

    private const string DetectionNoteEn =
        "Vanilla enemies use 10, short-sighted ones 8. FOV and close-range detection are set in the prefab.";

    public static ConfigDescription IntRange(string description, int min, int max) =>
        new(description, new AcceptableValueRange<int>(min, max));

    public static ConfigDescription FloatRange(string description, float min, float max) =>
        new(description, new AcceptableValueRange<float>(min, max));

    /// <summary>A prefix names who it applies to (ja, en).</summary>
    public static string DetectionRadius(string whenJa = "", string whenEn = "") =>
        $"{whenJa}プレイヤーが見える距離 (m)。{DetectionNoteJa}\n" +
        $"Vision distance (m){whenEn}. {DetectionNoteEn}";

    /// <summary>zero* defaults to "ダメージなし", the common harmless case.</summary>
    public static string Damage(string whatJa, string whatEn, string noteJa = "", string noteEn = "",
        string zeroJa = "ダメージなし", string zeroEn = "no damage") {
        // An empty note adds nothing. Otherwise the note gets a closing mark in Japanese and a
        // leading space and period in English. For example, calling Damage with "when a charge
        // hits a player", empty notes and "knockback only" gives the English line "Damage when a
        // charge hits a player. 0 = knockback only."
        string note = noteJa.Length > 0 ? $"{noteJa}。" : "";
        string noteEnSpaced = noteEn.Length > 0 ? $" {noteEn}." : "";
        string ja = $"{whatJa}のダメージ。{note}0 = {zeroJa}。";
        string en = $"Damage {whatEn}.{noteEnSpaced} 0 = {zeroEn}.";
        return $"{ja}\n{en}";
    }
}
