/*
 * Fills a game Sound with a loaded AudioClip found by name and plays it with errors logged instead
 * of thrown. FillFromGame leaves a Sound that already has clips alone; otherwise FindLoadedClip
 * looks the name up in a static name-to-clip cache, rescanning every loaded clip on a miss, and an
 * optional owner resource is loaded before one more try. A name still not found is not searched
 * again for five seconds of real time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RallaNix.Game
{
    /// <summary>
    /// Game sounds are reached from Resources (no copying). Stale or missing
    /// lookups are retried briefly because game bundles/components can register
    /// after the first lookup.
    /// </summary>
    internal static class SoundUtil
    {
        private static readonly Dictionary<string, AudioClip> ClipCache = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, float> MissRetryAt = new Dictionary<string, float>();
        private const float MissRetrySeconds = 5f;

        public static bool HasClips(Sound sound)
        {
            return sound != null && sound.Sounds != null && sound.Sounds.Length > 0;
        }

        public static bool FillFromGame(Sound sound, string clipName, string label,
            string ownerResource = null)
        {
            if (sound == null || string.IsNullOrEmpty(clipName)) return false;
            if (HasClips(sound)) return true;
            float now = Time.realtimeSinceStartup;
            // Example: a miss at real time 10 blocks this name until 15, so calls in between
            // return false without scanning.
            if (MissRetryAt.TryGetValue(clipName, out float retryAt) && now < retryAt)
                return false;
            AudioClip clip = FindLoadedClip(clipName);
            if (clip == null && !string.IsNullOrEmpty(ownerResource))
            {
                // The loaded object isn't kept; the load only serves to bring the clips it
                // references into memory before the second scan.
                try { Resources.Load<GameObject>(ownerResource); }
                catch (Exception ex)
                { ModLog.Warn("[Game] " + label + ": loading '" + ownerResource + "' failed: " + ex.Message); }
                clip = FindLoadedClip(clipName);
            }
            if (clip != null)
            {
                MissRetryAt.Remove(clipName);
                sound.Sounds = new[] { clip };
                ModLog.Debug(() => "[Game] " + label + ": using game sound '" + clipName + "'");
                return true;
            }
            MissRetryAt[clipName] = now + MissRetrySeconds;
            ModLog.WarnOnce("SoundUtil.NotLoaded:" + clipName,
                "[Game] " + label + ": game sound '" + clipName + "' is not loaded (no sound this time)");
            return false;
        }

        private static AudioClip FindLoadedClip(string clipName)
        {
            if (ClipCache.TryGetValue(clipName, out AudioClip cached))
            {
                if (cached != null) return cached;
                ClipCache.Remove(clipName);
            }
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (c == null) continue;
                // When several loaded clips share a name, the first one seen stays cached unless
                // it has been destroyed.
                if (!ClipCache.TryGetValue(c.name, out AudioClip existing) || existing == null)
                    ClipCache[c.name] = c;
            }
            return ClipCache.TryGetValue(clipName, out AudioClip found) && found != null ? found : null;
        }

        /// <summary>
        /// Returns false without playing when the Sound has no clips; an exception from Play is
        /// logged through WarnThrottled per label and reported as false.
        /// </summary>
        public static bool PlaySafe(Sound sound, Vector3 position, float volume, string label)
        {
            if (!HasClips(sound)) return false;
            try
            {
                sound.Play(position, volume, 1f, 1f, 1f);
                return true;
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("PlaySafe:" + label,
                    "[Game] " + label + " sound failed: " + ex.Message, 30f);
                return false;
            }
        }
    }
}
