/*
 * Compile-time defaults that ShifterConfig passes to each Bind. Changing one affects only entries
 * that are not already in the config file.
 */
namespace RallaNix.Enemies.Shifter.Logic;

public static class ShifterDefaults {
    public const int MaxHealth = 200;
    /// <summary>
    /// Light and medium impacts default to 0, so by default only heavy impacts cause damage.
    /// </summary>
    public const int ImpactLightDamage = 0;
    public const int ImpactMediumDamage = 0;
    public const int ImpactHeavyDamage = 25;
    public const float DetectionRadius = 12f;
    public const float DroneDetectionRadius = 12f;
    public const float SpawnChance = 100f;
    public const float TransformSeconds = 10f;
    public const ShifterSpawnForm SpawnForm = ShifterSpawnForm.DroneAfterTransform;
    public const int BodyExplosionDamage = 100;
    public const bool TransformInvincible = true;
    public const int EnergyShotDamage = 25;
    public const int BombDamage = 100;
    public const int CableSwingDamage = 15;
    public const int WhipThrowDamage = 50;
    public const int WindDamage = 20;
    /// <summary>
    /// An empty value means any color, per ShifterConfig's description.
    /// </summary>
    public const string ColorIndices = "";

    /// <summary>
    /// A single '|' separated string, the format that the ChatPhrases entry describes.
    /// </summary>
    public const string ChatPhrases =
        "hello?|is anyone there?|wait for me|this way|i found something|let's go|hmm|over here|help me|" +
        "sos sos|please help|i need help|i'm stuck|i can't move|come here quick|don't leave me|" +
        "can anyone hear me?|please come back";
}
