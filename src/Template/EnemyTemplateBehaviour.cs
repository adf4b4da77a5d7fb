using RallaNix.Template.Logic;
using UnityEngine;

namespace RallaNix.Template;

/// <summary>
/// Base of the mod's enemies: holds the settings and the game bridge, drives OnActiveUpdate once
/// a frame after Initialize, and keeps the shared chores (stuck watchdog, localized name).
/// Subclasses call Initialize from their own Awake.
/// </summary>
public abstract class EnemyTemplateBehaviour : MonoBehaviour
{
    // The game's own stuck despawn stays on as a backstop; this many of its stuck events despawn.
    private const int VanillaStuckDespawnCount = 5;
    // The body counts as stuck once it has not moved for this long while trying to move...
    private const float StuckNotMovingSeconds = 2f;
    // ...and after this much stuck time the game is asked to despawn (and respawn) the enemy.
    private const float StuckDespawnSeconds = 15f;
    // How often the game language is checked, so a change in the menu renames living enemies.
    private const float LocaleCheckSeconds = 1f;

    private bool _initialized;
    private float _stuckSeconds;
    private float _localeTimer;
    private string? _localeCode;

    public IRepoGameBridge Game { get; private set; } = null!;
    public IEnemyParameters Parameters { get; private set; } = null!;

    /// <summary>Where the physics body is (the object's own position before the bridge is set).</summary>
    public Vec3 Position => Game != null ? Game.GetBodyPosition(this) : transform.position.ToVec3();

    protected EnemyParent ParentEnemy => GetComponentInParent<EnemyParent>();

    protected virtual string LogTag => GetType().Name;

    public void Initialize(IEnemyParameters parameters, IRepoGameBridge game)
    {
        Parameters = parameters;
        Game = game;
        OnInitialized();
        // Set last: an enemy whose setup threw stays inert rather than failing every frame.
        _initialized = true;
    }

    protected virtual void OnInitialized() { }

    /// <summary>Called every frame while the enemy is active, once Initialize has run.</summary>
    protected abstract void OnActiveUpdate();

    private void Update()
    {
        if (_initialized) OnActiveUpdate();
    }

    protected void EnableVanillaStuckDespawn()
    {
        Game.ConfigureStuckDespawn(this, true, VanillaStuckDespawnCount);
    }

    protected void ResetStuckState()
    {
        _stuckSeconds = 0f;
    }

    /// <summary>
    /// Counts the time the enemy tries to move without moving; past StuckDespawnSeconds the game
    /// is asked to despawn it. While paused (attacking, stunned, transforming) standing still is
    /// expected, so the count and the game's own stuck counters are cleared.
    /// </summary>
    protected void UpdateStuckWatchdog(bool trying, bool paused, float dt)
    {
        if (paused)
        {
            _stuckSeconds = 0f;
            Game.ResetStuckCounters(this);
            return;
        }
        if (!trying || Game.GetNotMovingSeconds(this) < StuckNotMovingSeconds)
        {
            _stuckSeconds = 0f;
            return;
        }
        _stuckSeconds += dt;
        if (_stuckSeconds < StuckDespawnSeconds) return;
        _stuckSeconds = 0f;
        ModLog.Info($"[{LogTag}] stuck for {StuckDespawnSeconds:F0}s -> despawn");
        Game.RequestStuckDespawn(this);
    }

    /// <summary>Names the enemy in the game's language (Japanese or English); force renames even if the language is unchanged.</summary>
    protected void ApplyLocalizedName(string en, string ja, bool force)
    {
        string code = Game.GetLocaleCode();
        if (!force && code == _localeCode) return;
        _localeCode = code;
        Game.SetDisplayName(this, code.StartsWith("ja", System.StringComparison.Ordinal) ? ja : en);
    }

    protected void TickLocalizedName(float dt, string en, string ja)
    {
        _localeTimer -= dt;
        if (_localeTimer > 0f) return;
        _localeTimer = LocaleCheckSeconds;
        ApplyLocalizedName(en, ja, false);
    }
}
