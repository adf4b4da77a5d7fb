using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace RallaNix;

/// <summary>
/// The mod's one logger. Debug lines appear only with [Debug] VerboseLogging; the Once and
/// Throttled forms keep a failure that repeats every frame from flooding the log.
/// </summary>
internal static class ModLog {
    private static ManualLogSource? _log;
    private static ConfigEntry<bool>? _verbose;
    private static readonly HashSet<string> Once = new();
    private static readonly Dictionary<string, float> LastThrottled = new();

    public static void Init(ManualLogSource log, ConfigEntry<bool> verbose) {
        _log = log;
        _verbose = verbose;
    }

    public static bool Verbose => _verbose?.Value ?? false;

    public static void Debug(string message) {
        if (Verbose) _log?.LogDebug(message);
    }

    /// <summary>The message is only built when verbose logging is on.</summary>
    public static void Debug(Func<string> message) {
        if (Verbose) _log?.LogDebug(message());
    }

    public static void Info(string message) => _log?.LogInfo(message);
    public static void Warn(string message) => _log?.LogWarning(message);
    public static void Error(string message) => _log?.LogError(message);

    public static void WarnOnce(string key, string message) {
        if (Once.Add("W:" + key)) Warn(message);
    }

    public static void ErrorOnce(string key, string message) {
        if (Once.Add("E:" + key)) Error(message);
    }

    /// <summary>At most one warning per key every <paramref name="seconds"/> of real time.</summary>
    public static void WarnThrottled(string key, string message, float seconds = 5f) {
        float now = Time.realtimeSinceStartup;
        if (LastThrottled.TryGetValue(key, out var last) && now - last < seconds) return;
        LastThrottled[key] = now;
        Warn(message);
    }
}
