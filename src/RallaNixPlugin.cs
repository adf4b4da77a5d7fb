using BepInEx;
using RallaNix.Config;
using RallaNix.Enemies.Beyblade;
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Game;

namespace RallaNix;

/// <summary>
/// The start: BepInEx creates this on its manager object, and Awake binds the configs, applies
/// the patches and registers the enemies with the game.
/// </summary>
[BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
public sealed class RallaNixPlugin : BaseUnityPlugin {
    public static BeybladeConfig? BeybladeConfig { get; private set; }
    public static BeybladeConfig? RaigomaConfig { get; private set; }
    public static ShifterConfig? ShifterConfig { get; private set; }
    public static RaigomaAbilityConfig? RaigomaAbilities { get; private set; }

    /// <summary>The section a top binds is picked by its variant.</summary>
    public static BeybladeConfig? ConfigFor(BeybladeVariant variant) =>
        variant == BeybladeVariant.Raigoma ? RaigomaConfig : BeybladeConfig;

    private void Awake() {
        ModLog.Init(Logger, Config.Bind("Debug", "VerboseLogging", false,
            "詳しいログ (当たった武器の名前 \"hit by '...'\" など) を BepInEx のログに出す。\n" +
            "Writes detailed logs (such as the weapon name, \"hit by '...'\") to the BepInEx log."));

        BeybladeConfig = new BeybladeConfig(Config, BeybladeConfig.BeigomaSection, BeybladeDefaults.Values);
        RaigomaConfig = new BeybladeConfig(Config, BeybladeConfig.RaigomaSection, RaigomaDefaults.Values);
        RaigomaAbilities = new RaigomaAbilityConfig(Config, BeybladeConfig.RaigomaSection);
        ShifterConfig = new ShifterConfig(Config);

        HarmonyPatches.Apply();
        EnemyPrefabs.Register();
        ModLog.Info($"{PluginInfo.NAME} {PluginInfo.VERSION} loaded.");
    }
}
