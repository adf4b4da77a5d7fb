// Stand-in for the Unity engine: audio sources, clips and mixer groups as plain data holders.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored here and the clip holds no sample data, only its length,
        /// channel count and frequency, whereas Unity's Create uses it to choose a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    // Playback is timed against Time.time: a clip that does not loop stops at its end.
    public class AudioSource : Behaviour
    {
        float _startedAt = -1f, _pausedAt = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed => ((_pausedAt >= 0f ? _pausedAt : Time.time) - _startedAt) * Math.Abs(pitch);

        public bool isPlaying
            => _startedAt >= 0f && _pausedAt < 0f && Time.time >= _startedAt
               && (loop || clip == null || clip.length <= 0f || Elapsed < clip.length);

        public float time
        {
            get
            {
                if (_startedAt < 0f || clip == null || clip.length <= 0f) return 0f;
                float t = Math.Max(0f, Elapsed);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set { if (_startedAt >= 0f) _startedAt = (_pausedAt >= 0f ? _pausedAt : Time.time) - value / Math.Max(1e-4f, Math.Abs(pitch)); }
        }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();

        public void Play() { _startedAt = Time.time; _pausedAt = -1f; }
        public void PlayDelayed(float delay) { _startedAt = Time.time + delay; _pausedAt = -1f; }
        public void Stop() { _startedAt = -1f; _pausedAt = -1f; }
        public void Pause() { if (_startedAt >= 0f && _pausedAt < 0f) _pausedAt = Time.time; }
        public void UnPause() { if (_pausedAt >= 0f) { _startedAt += Time.time - _pausedAt; _pausedAt = -1f; } }
        /// <summary>
        /// Both PlayOneShot overloads do nothing in this stub: no timing state changes and
        /// isPlaying is unaffected, unlike Unity, which plays the clip once through this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
