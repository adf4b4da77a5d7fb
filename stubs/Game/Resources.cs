// Stand-in for the game's loaded resources and managers: blank placeholders with the names src/ looks for.
using UnityEngine;

public static class GameResources
{
    private static GameObject _voice;

    // Creates, once, the game's managers (GameDirector, EnemyDirector, LevelGenerator, RoundDirector,
    // MetaManager, AssetManager, Materials, LocalizationManager) and the blank resources: "Voice",
    // "items/Item Grenade Explosive" (tick clip, explosion preset and prefab), "items/Item Melee Whip",
    // "enemies/Enemy - Animal" and their clips. Resource roots are inactive root objects, like assets.
    public static void EnsureCreated()
    {
        if (_voice != null) return;
        var managers = new GameObject("Game Managers");
        if (GameDirector.instance == null) managers.AddComponent<GameDirector>();
        if (EnemyDirector.instance == null) managers.AddComponent<EnemyDirector>();
        if (LevelGenerator.Instance == null) managers.AddComponent<LevelGenerator>();
        if (RoundDirector.instance == null) managers.AddComponent<RoundDirector>();
        if (MetaManager.instance == null) managers.AddComponent<MetaManager>();
        if (AssetManager.instance == null) managers.AddComponent<AssetManager>();
        if (Materials.Instance == null) managers.AddComponent<Materials>();
        if (LocalizationManager.instance == null) managers.AddComponent<LocalizationManager>();

        // "Voice": the player voice chat prefab; its TTSprefab holds TTSVoice and its audio chain.
        var voice = _voice = Root("Voice");
        var chat = voice.AddComponent<PlayerVoiceChat>();
        var tts = Child(voice, "TTS Voice");
        var ttsSource = tts.AddComponent<AudioSource>();
        tts.AddComponent<AudioLowPassLogic>();
        tts.AddComponent<TTSVoice>();
        chat.TTSprefab = tts;
        chat.ttsAudioSource = ttsSource;

        // The explosive grenade: tick clip, explosion preset and the explosion prefab.
        var grenade = Root("Item Grenade Explosive");
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = "Item Grenade Explosive";
        grenade.AddComponent<ItemAttributes>().item = item;
        grenade.AddComponent<ItemGrenade>().soundTick.Sounds = new[] { Clip("grenade tick") };
        grenade.AddComponent<ItemGrenadeExplosive>();
        var mesh = Child(grenade, "Grenade Mesh");
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Grenade Mesh" };
        mesh.AddComponent<MeshRenderer>();
        var preset = ScriptableObject.CreateInstance<ExplosionPreset>();
        preset.name = "Explosion Preset Grenade";
        preset.explosionSoundSmall.Sounds = new[] { Clip("explosion small") };
        preset.explosionSoundSmallGlobal.Sounds = new[] { Clip("explosion small global") };
        preset.explosionSoundMedium.Sounds = new[] { Clip("explosion medium") };
        preset.explosionSoundMediumGlobal.Sounds = new[] { Clip("explosion medium global") };
        preset.explosionSoundBig.Sounds = new[] { Clip("explosion big") };
        preset.explosionSoundBigGlobal.Sounds = new[] { Clip("explosion big global") };
        var script = grenade.AddComponent<ParticleScriptExplosion>();
        script.explosionPreset = preset;
        script.explosionPrefab = ExplosionPrefab(grenade);

        Root("Item Melee Whip");
        Clip("sound_melee_whip_swing02");
        Root("Enemy - Animal");
        Clip("enemy animal despawn");
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    // "Part Prefab Explosion": fire, smoke, light and a player+enemy hurt collider that tumbles players.
    private static GameObject ExplosionPrefab(GameObject parent)
    {
        var go = Child(parent, "Part Prefab Explosion");
        var explosion = go.AddComponent<ParticlePrefabExplosion>();
        explosion.particleFire = Child(go, "Fire").AddComponent<ParticleSystem>();
        explosion.particleFire.GetComponent<ParticleSystemRenderer>().sharedMaterial =
            new Material(Shader.Find("Particles/Standard Unlit")) { name = "Particle Fire" };
        explosion.particleSmoke = Child(go, "Smoke").AddComponent<ParticleSystem>();
        explosion.light = Child(go, "Light").AddComponent<Light>();
        var hurt = ItemAttributes.NewHurtCollider(go.transform, "Hurt Collider", 2.5f);
        hurt.playerTumbleForce = 8f;
        hurt.playerTumbleTime = 1f;
        explosion.HurtCollider = hurt;
        return go;
    }
}
