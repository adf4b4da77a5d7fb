using System;
using System.Diagnostics;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    /// <summary>
    /// The Shifter's voice: speaks lines through REPO's own TTS prefab, instantiated under the enemy's voice point.
    /// Text goes through the locale/pronunciation step first, then REPO's `TTSSpeakNow` (main thread only).
    /// A one-time muted warm-up runs while no player is near, so the first real line finds the pipeline warm.
    /// </summary>
    internal sealed class ShifterVoice
    {
        private TTSVoice _tts;
        private float _retryAt;
        private const float RetrySeconds = 5f;

        // One-time warm-up, run while no player is near: stage 1 runs the format/pronunciation step once, stage 2
        // (after WarmupFrameGap frames) speaks a muted line through the real speak pipeline, stage 3 waits for it to
        // finish (at least WarmupMinSeconds, at most WarmupMaxSeconds). One Shifter at a time owns the warm-up.
        private const string WarmupFormatText = "a";
        private const string WarmupSpeakText = "hi";
        private const int WarmupFrameGap = 3;
        private const float WarmupMinSeconds = 0.3f;
        private const float WarmupMaxSeconds = 2f;
        private static bool _formatWarmed;
        private static bool _warmupDone;
        private static ShifterVoice _warmupOwner;
        private int _warmStage;            // 0 idle, 2 waiting frames, 3 speaking muted
        private int _warmNextFrame;
        private float _warmSpeakStart;
        private long _warmMs;
        private AudioSource[] _mutedSources;

        // REPO's own TTS prefab: taken from the local player's voice chat when available, otherwise loaded from
        // Resources ("Voice"); a failed load is retried after RetrySeconds.
        private const string VoicePrefabPath = "Voice";
        private static PlayerVoiceChat _prefabChat;
        private static float _prefabRetryAt;

        // ---- public API ----

        public bool IsSpeaking => _tts != null && _tts.isSpeaking;
        /// <summary>
        /// False during the warm-up, because Speak drops lines then.
        /// </summary>
        public bool IsReady => _tts != null && _warmStage == 0;

        /// <summary>
        /// Speak a line through the TTS voice parented to the enemy's voice point. `text` is the already-resolved
        /// line, and the call requires the main thread.
        /// </summary>
        public void Speak(Transform parent, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (_tts == null) return;       // not set up yet: silence, no work
            // Lines during the warm-up are skipped.
            if (_warmStage != 0) return;
            SpeakCore(text);
        }

        /// <summary>
        /// Resolves the locale and pronunciation, then hands the text to REPO's TTS.
        /// </summary>
        private void SpeakCore(string text)
        {
            try
            {
                // The locale comes from LocalizationManager, the same call REPO uses.
                string presentedLocale = GetLocale();
                string resolvedText = text;
                // ResolveLocale may rewrite the text through ref. If it becomes blank, nothing is
                // spoken.
                string locale = TTSPronunciation.ResolveLocale(ref resolvedText, presentedLocale);
                if (string.IsNullOrWhiteSpace(resolvedText)) return;
                _tts.TTSSpeakNow(resolvedText, false, locale);
            }
            catch (Exception ex)
            {
                // Throttled to once per 30 s, so a voice that fails every line does not flood the
                // log.
                ModLog.WarnThrottled("shifter.voice", $"[Shifter] voice failed: {ex.Message}", 30f);
            }
        }

        public void Stop()
        {
            if (_tts == null) return;
            try { _tts.StopAndClearVoice(); } catch (Exception) { }
        }

        // ---- first-use warm-up ----

        internal bool IsWarming => _warmStage != 0;
        /// <summary>
        /// True while a warm-up could start here (none done, no owner) or is waiting out its frame
        /// gap. In stage 3 the line is already muted, so a player coming near no longer matters.
        /// </summary>
        internal bool WarmupWantsDistance => _tts != null && ((_warmStage == 0 && !_warmupDone && _warmupOwner == null) || _warmStage == 2);

        /// <summary>Advances the warm-up (muted, distance-gated). `playerNear` keeps it from starting and cancels it
        ///  while waiting. Runs once per session; the first real line then finds warm caches.</summary>
        internal void TickWarmup(bool playerNear)
        {
            if (_tts == null) { CancelWarmup(); return; }
            if (_warmStage == 0)
            {
                // The owner is static, so only one Shifter warms at a time. A player nearby only
                // delays the start.
                if (_warmupDone || _warmupOwner != null || playerNear) return;
                _warmupOwner = this;
                // _formatWarmed is static, so stage 1 runs once per session. A warm-up cancelled
                // later restarts at stage 2 and skips this cost.
                if (!_formatWarmed)
                {
                    ModLog.Debug(() => "[Shifter] voice warm-up stage 1");
                    Stopwatch sw = Stopwatch.StartNew();
                    try
                    {
                        string t = WarmupFormatText;
                        string locale = TTSPronunciation.ResolveLocale(ref t, GetLocale());
                        TTSFormatting.GetSpeechParts(t, locale, TTSFormatting.Reading.Standard);
                    }
                    catch (Exception ex) { ModLog.WarnThrottled("shifter.voice.warm1", $"[Shifter] voice warm-up stage 1 failed: {ex.Message}", 30f); }
                    _warmMs = sw.ElapsedMilliseconds;
                    _formatWarmed = true;
                }
                _warmStage = 2;
                // The muted speak waits at least WarmupFrameGap frames, so the format work and the
                // speak never land in the same frame. Stage 1 at frame 100 means speaking at frame
                // 103 or later.
                _warmNextFrame = Time.frameCount + WarmupFrameGap;
                return;
            }
            if (_warmStage == 2)
            {
                if (playerNear) { CancelWarmup(); return; }
                if (Time.frameCount < _warmNextFrame) return;
                ModLog.Debug(() => "[Shifter] voice warm-up stage 2");
                // Inactive children are included so every source in the prefab is muted. The array
                // is kept so CancelWarmup unmutes exactly these.
                _mutedSources = _tts.GetComponentsInChildren<AudioSource>(true);
                foreach (AudioSource src in _mutedSources) if (src != null) src.mute = true;
                Stopwatch sw = Stopwatch.StartNew();
                SpeakCore(WarmupSpeakText);      // real speak pipeline, muted
                _warmMs += sw.ElapsedMilliseconds;
                _warmSpeakStart = Time.realtimeSinceStartup;
                _warmStage = 3;
                return;
            }
            // stage 3: done when the clip finished (after WarmupMinSeconds) or at the WarmupMaxSeconds timeout
            float elapsed = Time.realtimeSinceStartup - _warmSpeakStart;
            // Before WarmupMinSeconds (0.3 s), isSpeaking being false is not taken as finished. At
            // WarmupMaxSeconds (2 s) the warm-up ends either way.
            if ((elapsed >= WarmupMinSeconds && !_tts.isSpeaking) || elapsed >= WarmupMaxSeconds)
            {
                ModLog.Debug(() => "[Shifter] voice warm-up stage 3");
                // This is set before CancelWarmup clears the owner, so no other Shifter can take
                // the warm-up afterwards.
                _warmupDone = true;
                // The debug lambda captures this local, so it logs the total as it was at
                // completion.
                long ms = _warmMs;
                CancelWarmup();
                ModLog.Debug(() => $"[Shifter] voice warm-up done ({ms} ms)");
            }
        }

        internal void CancelWarmup()
        {
            // Sources are only muted once stage 2 has spoken. Stop() therefore runs only when a
            // muted line may be playing, never when cancelling during the frame wait.
            if (_mutedSources != null)
            {
                foreach (AudioSource src in _mutedSources) if (src != null) src.mute = false;
                _mutedSources = null;
                Stop();
            }
            _warmStage = 0;
            // Only the owning instance releases the static owner slot.
            if (ReferenceEquals(_warmupOwner, this)) _warmupOwner = null;
        }

        /// <summary>
        /// Without a LocalizationManager, "en-US" is used.
        /// </summary>
        private static string GetLocale() => LocalizationManager.instance != null ? LocalizationManager.instance.TTSLocaleGetCode() : "en-US";

        // ---- setup ----

        // At most one Ensure() setup per frame (see TryTakePrepareSlot).
        private static int _lastPrepareFrame = -1;

        /// <summary>Mod-init preload: resolve the voice prefab so the first Ensure() finds it.</summary>
        internal static void Preload() => FindVoiceChat();

        /// <summary>True once per frame: the load gate for Ensure() instantiation.</summary>
        internal static bool TryTakePrepareSlot()
        {
            // Static, so the slot is shared by all Shifters. The first caller in a frame gets
            // true; every other call in that frame gets false.
            if (Time.frameCount == _lastPrepareFrame) return false;
            _lastPrepareFrame = Time.frameCount;
            return true;
        }

        private static PlayerVoiceChat FindVoiceChat()
        {
            PlayerVoiceChat live = PlayerAvatar.instance != null ? PlayerAvatar.instance.voiceChat : null;
            // The live player's voice chat is preferred over the cached Resources copy.
            if (live != null && live.TTSprefab != null) return live;
            if (_prefabChat != null && _prefabChat.TTSprefab != null) return _prefabChat;
            // A failed Resources load is not retried for RetrySeconds (5 s). The timer is static
            // and shared by all Shifters.
            if (Time.realtimeSinceStartup < _prefabRetryAt) return null;     // resources load is not free; retry slowly
            GameObject prefab = Resources.Load<GameObject>(VoicePrefabPath);
            PlayerVoiceChat loaded = prefab != null ? prefab.GetComponent<PlayerVoiceChat>() : null;
            if (loaded != null && loaded.TTSprefab != null)
            {
                _prefabChat = loaded;
                return loaded;
            }
            _prefabRetryAt = Time.realtimeSinceStartup + RetrySeconds;
            return null;
        }

        /// <summary>Spawn one copy of REPO's own TTS prefab, positioned above the enemy's voice point.</summary>
        internal bool Ensure(Transform parent)
        {
            if (_tts != null) return true;
            // Per-instance back-off. After any failure this Shifter waits 5 s before trying again.
            if (Time.realtimeSinceStartup < _retryAt) return false;       // retry later
            PlayerVoiceChat voiceChat = FindVoiceChat();
            if (voiceChat == null || voiceChat.TTSprefab == null)
            {
                ModLog.WarnOnce("shifter.voice.noPrefab", "[Shifter] voice: no TTS prefab found (will retry)");
                _retryAt = Time.realtimeSinceStartup + RetrySeconds;
                return false;
            }
            GameObject instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(voiceChat.TTSprefab, parent);
                instance.name = "Shifter Voice";
                // One unit above the parent, in the parent's local space.
                instance.transform.localPosition = Vector3.up;
                instance.transform.localRotation = Quaternion.identity;
                _tts = instance.GetComponent<TTSVoice>();

                // The prefab's own audio chain is used; output is forced to 3D, routed to the voice chat's TTS mixer
                // group (or its mixer fallback), and the low-pass logic is set up again.
                AudioSource src = _tts != null ? _tts.GetComponent<AudioSource>() : null;
                if (src != null)
                {
                    src.spatialBlend = 1f;   // 3D (spatial)
                    src.outputAudioMixerGroup = voiceChat.ttsAudioSource != null ? voiceChat.ttsAudioSource.outputAudioMixerGroup : voiceChat.mixerTTSSound;
                    AudioLowPassLogic lowPass = src.GetComponent<AudioLowPassLogic>();
                    if (lowPass != null) { lowPass.Fetch = true; lowPass.Setup(); }
                }

                ModLog.Debug(() => $"[Shifter] voice ready (tts={_tts != null})");
                // A prefab without TTSVoice is destroyed here, so a failed attempt leaves no stray
                // object.
                if (_tts == null) { UnityEngine.Object.Destroy(instance); _retryAt = Time.realtimeSinceStartup + RetrySeconds; }
                return _tts != null;
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("shifter.voice.setup", "[Shifter] voice setup failed: " + ex.Message, 30f);
                if (instance != null) UnityEngine.Object.Destroy(instance);
                _tts = null;
                _retryAt = Time.realtimeSinceStartup + RetrySeconds;
                return false;
            }
        }

    }
}
