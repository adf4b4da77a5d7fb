/*
 * Declares every call the mod's enemies make into the game, so EnemyTemplateBehaviour and its
 * subclasses reach the game only through the Game property that Initialize sets. Most members take
 * the calling enemy as their first argument, and the few that do not work on a target, a
 * GameObject or the session as a whole. Positions and directions travel mostly as the engine-free
 * Vec3, while the members that deal with paths, follow points, transforms and hurt colliders use
 * Unity types. The Hook methods take callbacks and return a bool. The Try methods return a bool
 * and hand their result back through an out parameter or, for TryGetPathCorners, through a list
 * the caller supplies.
 */
using System;
using System.Collections.Generic;
using RallaNix.Game;
using RallaNix.Template.Logic;
using UnityEngine;

namespace RallaNix.Template;

/// <summary>
/// Everything the enemies ask of the game, in one place (RepoGameBridge is the game's side).
/// </summary>
public interface IRepoGameBridge
{
    /// <summary>
    /// EnemyTemplateBehaviour.Position reads this once Initialize has set the bridge, so from then
    /// on it reports the physics body rather than the behaviour's own transform.
    /// </summary>
    Vec3 GetBodyPosition(EnemyTemplateBehaviour enemy);
    bool IsStunned(EnemyTemplateBehaviour enemy);
    float GetBodyTiltDegrees(EnemyTemplateBehaviour enemy);
    bool IsDespawnRequested(EnemyTemplateBehaviour enemy);
    string DescribeDespawnCause(EnemyTemplateBehaviour enemy);
    /// <summary>
    /// Takes one callback per event kind: a sighting and a grab report an ITarget, a touch reports
    /// an IKnockbackTarget, and a noise reports only its position.
    /// </summary>
    bool HookGameEvents(EnemyTemplateBehaviour enemy, Action<ITarget> onPlayerSeen, Action<IKnockbackTarget> onPlayerTouched, Action<Vec3> onNoiseHeard, Action<ITarget> onGrabbedByPlayer);
    void ConfigureVision(EnemyTemplateBehaviour enemy, float visionDistance);
    /// <summary>
    /// The three impact damages line up with the light, medium and heavy fields of
    /// IEnemyParameters, which also supplies MaxHealth.
    /// </summary>
    void ConfigureHealth(EnemyTemplateBehaviour enemy, int maxHealth, int lightDamage, int mediumDamage, int heavyDamage);
    ChargeLine EvaluateChargeLine(EnemyTemplateBehaviour enemy, ITarget target, out Vec3 approachPoint);
    bool IsSpawnIdlePaused();
    bool ShouldForceLeave(EnemyTemplateBehaviour enemy);
    bool TryPickRoamDestination(EnemyTemplateBehaviour enemy, out Vec3 destination);
    bool TryPickLeaveDestination(EnemyTemplateBehaviour enemy, out Vec3 destination);
    void WalkTo(EnemyTemplateBehaviour enemy, Vec3 destination, float speed);
    void StopMoving(EnemyTemplateBehaviour enemy);
    /// <summary>
    /// UpdateStuckWatchdog compares this with its two-second threshold. Below that threshold the
    /// watchdog's own stuck count is cleared, even while the enemy is trying to move.
    /// </summary>
    float GetNotMovingSeconds(EnemyTemplateBehaviour enemy);
    void FaceDirection(EnemyTemplateBehaviour enemy, Vec3 direction, float maxDegreesPerSecond);
    Vec3 GetFacing(EnemyTemplateBehaviour enemy);
    void AlignAgentToBody(EnemyTemplateBehaviour enemy);
    void SuppressStuckJump(EnemyTemplateBehaviour enemy, float seconds);
    void BeginCharge(EnemyTemplateBehaviour enemy);
    void DriveCharge(EnemyTemplateBehaviour enemy, Vec3 direction, float speed);
    void EndCharge(EnemyTemplateBehaviour enemy, Vec3 bounceVelocity);
    void QueueHitKnockback(EnemyTemplateBehaviour enemy, Vec3 velocity, float minStunSeconds);
    void ApplyPendingHitKnockback(EnemyTemplateBehaviour enemy);
    void ApplyImpulse(IKnockbackTarget target, Vec3 impulse);
    void DealContactDamage(EnemyTemplateBehaviour enemy, IKnockbackTarget target, int amount);
    void HoldInPlace(EnemyTemplateBehaviour enemy, float seconds);
    Vec3 GetPathDirection(EnemyTemplateBehaviour enemy, Vec3 destination);
    void SetRespawnDelay(EnemyTemplateBehaviour enemy, float seconds);
    void RequestDespawn(EnemyTemplateBehaviour enemy);
    void CancelDespawnRequest(EnemyTemplateBehaviour enemy);
    bool HookDeath(EnemyTemplateBehaviour enemy, Action onDeath);
    int MuteLegacyAiEvents(EnemyTemplateBehaviour enemy, Type legacyAiType);
    void OverrideBodyFollow(EnemyTemplateBehaviour enemy, float maxSpeed, float turnSpeed);
    float GetTargetHorizontalSpeed(ITarget target);
    bool HookHurt(EnemyTemplateBehaviour enemy, Action onHurt);
    bool HookImpacts(EnemyTemplateBehaviour enemy, Action<int> onImpact);
    /// <summary>
    /// ApplyLocalizedName calls StartsWith on this result. It picks the Japanese name when the code
    /// starts with "ja" under ordinal comparison, so a null code would throw there.
    /// </summary>
    string GetLocaleCode();
    /// <summary>
    /// Called only when the locale code differs from the cached one or a rename is forced, so it is
    /// not called every frame.
    /// </summary>
    void SetDisplayName(EnemyTemplateBehaviour enemy, string name);
    bool HookSpawn(EnemyTemplateBehaviour enemy, Action onSpawn);
    void SpawnTeleport(EnemyTemplateBehaviour enemy);
    void DeathEffectsAndDespawn(EnemyTemplateBehaviour enemy, string[]? particleNames = null, Color? debrisColor = null);
    int GetTargetId(object target);
    bool IsHost();
    bool IsMultiplayer();
    bool SendRpc(Component owner, string method, bool includeSelf, params object[] args);
    /// <summary>
    /// EnableVanillaStuckDespawn passes true with a count of five, which keeps the game's own stuck
    /// despawn running beside the mod's watchdog.
    /// </summary>
    void ConfigureStuckDespawn(EnemyTemplateBehaviour enemy, bool enabled, int count);
    /// <summary>
    /// The watchdog calls this on every paused frame, so time spent standing still while attacking,
    /// stunned or transforming never adds up toward either despawn.
    /// </summary>
    void ResetStuckCounters(EnemyTemplateBehaviour enemy);
    /// <summary>
    /// The watchdog reaches this after fifteen seconds of accumulated stuck time and zeroes its
    /// count just before the call. If the enemy stays, another request comes only after fifteen
    /// more stuck seconds.
    /// </summary>
    void RequestStuckDespawn(EnemyTemplateBehaviour enemy);
    Vec3 ClampToReachable(EnemyTemplateBehaviour enemy, Vec3 destination);
    bool PreventWallCling(EnemyTemplateBehaviour enemy);
    bool TryClimbStep(EnemyTemplateBehaviour enemy, float maxStepHeight, float liftScale, out float stepHeight);
    void SetBodyFollowPoint(EnemyTemplateBehaviour enemy, Vector3? worldPoint);
    Vector3 GetDefaultFollowPoint(EnemyTemplateBehaviour enemy);
    /// <summary>
    /// Fills the caller's list rather than returning a new one, so one list can be reused from call
    /// to call.
    /// </summary>
    bool TryGetPathCorners(EnemyTemplateBehaviour enemy, Vector3 destination, List<Vector3> corners);
    void TeleportBodyToAgent(EnemyTemplateBehaviour enemy);
    bool TryRelocate(EnemyTemplateBehaviour enemy, float minDistance, float maxDistance, out Vector3 destination);
    void SetBodyGravity(EnemyTemplateBehaviour enemy, bool gravity);
    PlayerAvatar? GetPlayerAvatar(ITarget target);
    bool TryGetLookUnderPoint(EnemyTemplateBehaviour enemy, ITarget target, out Vector3 point);
    void KeepAgentUnderBody(EnemyTemplateBehaviour enemy, float speed, float warpDistance);
    bool KeepAgentNearBody(EnemyTemplateBehaviour enemy, float maxLead);
    void SetVisualPresence(EnemyTemplateBehaviour enemy, float amount, float sinkDepth);
    bool PlayEnemyParticle(EnemyTemplateBehaviour enemy, string name);
    Transform? GetBodyTransform(EnemyTemplateBehaviour enemy);
    Behaviour? SetupPlayerHurtCollider(EnemyTemplateBehaviour enemy, GameObject target, int damage, float cooldownSeconds);
    void SetPlayerHurtDamage(Behaviour hurtCollider, int damage);
    int ChargeBatteriesInRange(GameObject charger, Vector3 center, float radius, float chargeMultiplier);
    AudioSource? FindLoopAudioSource(EnemyTemplateBehaviour enemy);
    void SpinVisual(EnemyTemplateBehaviour enemy, float degreesThisFrame);
    Transform? GetSpinVisualTransform(EnemyTemplateBehaviour enemy);
}
