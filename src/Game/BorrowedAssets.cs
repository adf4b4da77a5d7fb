using System;
using UnityEngine;

namespace RallaNix.Game
{
    /// <summary>
    /// Assets borrowed from the game's own resources (nothing is copied): the explosive grenade
    /// (its tick clips, explosion preset and explosion effect) and the owners of borrowed sounds.
    /// Each is looked up once and cached; a miss is looked up again on the next call.
    /// </summary>
    internal static class BorrowedAssets
    {
        private const string GrenadeResource = "items/Item Grenade Explosive";
        // Owner of the Beigoma's borrowed despawn sound (see SoundUtil.FillFromGame).
        private const string DespawnSoundOwnerResource = "enemies/Enemy - Animal";

        private static GameObject _grenade;
        private static GameObject _despawnSoundOwner;

        /// <summary>Loads the despawn sound's owner now, so its clip is in memory at the first despawn.</summary>
        public static void PreloadForBeigoma() => Load(DespawnSoundOwnerResource, ref _despawnSoundOwner);

        /// <summary>Loads the grenade now, so the bomb, its ticks and the explosions are ready in a fight.</summary>
        public static void PreloadForShifter() => GrenadePrefab();

        public static GameObject GrenadePrefab() => Load(GrenadeResource, ref _grenade);

        /// <summary>The grenade's tick clips, or null when the grenade or its clips are missing.</summary>
        public static AudioClip[] GrenadeTickClips()
        {
            ItemGrenade grenade = Grenade<ItemGrenade>();
            return grenade != null && SoundUtil.HasClips(grenade.soundTick) ? grenade.soundTick.Sounds : null;
        }

        public static ExplosionPreset GrenadeExplosionPreset()
        {
            ParticleScriptExplosion script = Grenade<ParticleScriptExplosion>();
            return script != null ? script.explosionPreset : null;
        }

        /// <summary>The explosion effect the grenade spawns (holds ParticlePrefabExplosion).</summary>
        public static GameObject ExplosionEffectPrefab()
        {
            ParticleScriptExplosion script = Grenade<ParticleScriptExplosion>();
            return script != null ? script.explosionPrefab : null;
        }

        private static T Grenade<T>() where T : Component
        {
            GameObject prefab = GrenadePrefab();
            return prefab != null ? prefab.GetComponentInChildren<T>(true) : null;
        }

        private static GameObject Load(string path, ref GameObject cache)
        {
            // Unity's null check also drops an asset that was unloaded since.
            if (cache != null) return cache;
            try
            {
                cache = Resources.Load<GameObject>(path);
                if (cache != null) ModLog.Debug(() => "[Game] borrowed '" + path + "'");
                else ModLog.WarnOnce("BorrowedAssets:" + path, "[Game] game resource '" + path + "' not found");
            }
            catch (Exception ex)
            {
                ModLog.WarnOnce("BorrowedAssets:" + path, "[Game] loading '" + path + "' failed: " + ex.Message);
            }
            return cache;
        }
    }
}
