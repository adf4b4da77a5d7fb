// Stand-in for the game's sound classes: Sound (clips played at a point or as a loop), Materials (footstep impulses), AudioLowPassLogic.
using System;
using UnityEngine;

// A set of clips; Play picks one and reports it in the log, PlayLoop drives Source and reports starts and stops.
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioSource Source;
    public float Volume = 0.5f;
    public float VolumeRandom = 0.1f;
    public float Pitch = 1f;
    public float PitchRandom = 0.1f;
    public float SpatialBlend = 1f;
    public float VolumeDefault = 0.5f;
    public float VolumeRandomDefault = 0.1f;
    private bool _looping;

    public void StoreDefault(bool _force = false)
    {
        VolumeDefault = Volume;
        VolumeRandomDefault = VolumeRandom;
    }

    private AudioClip Pick() => Sounds != null && Sounds.Length > 0 ? Sounds[UnityEngine.Random.Range(0, Sounds.Length)] : null;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        var clip = Pick();
        if (clip == null) return null;
        Console.WriteLine($"[Game] Sound.Play '{clip.name}' at {GameLog.Pos(position)}");
        if (Source == null) return null;
        Source.clip = clip;
        Source.volume = Volume * volumeMultiplier;
        Source.pitch = Pitch;
        Source.Play();
        return Source;
    }

    // Called every frame: fades Source in while playing is true and out otherwise.
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
    {
        if (Source == null) return;
        if (playing && !_looping)
        {
            var clip = Pick();
            if (clip == null) return;
            _looping = true;
            Source.clip = clip;
            Source.loop = true;
            Source.volume = 0f;
            Source.Play();
            Console.WriteLine($"[Game] Sound.PlayLoop '{clip.name}' starts at {GameLog.Pos(Source.transform.position)}");
        }
        if (!_looping) return;
        float target = playing ? Volume * volumeMultiplier : 0f;
        Source.volume = Mathf.MoveTowards(Source.volume, target, (playing ? fadeInSpeed : fadeOutSpeed) * Time.deltaTime);
        Source.pitch = Pitch * pitchMultiplier;
        if (playing || Source.volume > 0f) return;
        _looping = false;
        Source.Stop();
        Console.WriteLine($"[Game] Sound.PlayLoop '{(Source.clip != null ? Source.clip.name : "")}' stops");
    }

    public void Stop()
    {
        _looping = false;
        if (Source != null) Source.Stop();
    }
}

// Surface sounds: an impulse at a point plays the material's sound (silent here).
public class Materials : MonoBehaviour
{
    public enum SoundType { Light, Medium, Heavy }
    public enum HostType { LocalPlayer, OtherPlayer, Enemy, AI }

    public class MaterialTrigger { }

    public static Materials Instance;

    private void Awake() => Instance = this;

    // Plays the surface's impact (or footstep) sound there, which the log reports.
    public void Impulse(Vector3 origin, Vector3 direction, SoundType soundType, bool footstep, bool footstepParticles, MaterialTrigger materialTrigger, HostType hostType) =>
        GameLog.Write($"{(footstep ? "Footstep" : "Impact")} {soundType} on the surface at {GameLog.Pos(origin)} ({hostType})");
}

// Muffles an audio source behind walls (no effect here).
public class AudioLowPassLogic : MonoBehaviour
{
    public bool Fetch;

    public void Setup() { }
}
