// Stand-in for the game's text-to-speech: TTSVoice (reports what it says), TTSPronunciation, TTSFormatting, LocalizationManager.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TTSVoice : MonoBehaviour
{
    public bool isSpeaking;
    private float _speakTimer;

    // Says the text: reported in the log; isSpeaking stays true for about the time it takes to say it.
    public void TTSSpeakNow(string text, bool crouch, string locale = "en-US")
    {
        var source = GetComponent<AudioSource>();
        bool muted = source != null && source.mute;
        Console.WriteLine($"[Game] TTS says{(muted ? " (muted)" : "")}: \"{text}\"");
        isSpeaking = true;
        _speakTimer = 0.3f + 0.06f * text.Length;
    }

    public void StopAndClearVoice()
    {
        isSpeaking = false;
        _speakTimer = 0f;
    }

    private void Update()
    {
        if (!isSpeaking) return;
        _speakTimer -= Time.deltaTime;
        if (_speakTimer <= 0f) isSpeaking = false;
    }
}

public static class TTSPronunciation
{
    // The locale the text is spoken in; the text may be rewritten for pronunciation.
    public static string ResolveLocale(ref string text, string presentedLocale) => string.IsNullOrEmpty(presentedLocale) ? "en-US" : presentedLocale;
}

public static class TTSFormatting
{
    public enum Reading { Standard }

    public static List<string> GetSpeechParts(string text, string locale, Reading reading)
        => new List<string>(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    private void Awake() => instance = this;

    public string TTSLocaleGetCode() => "en-US";
}
