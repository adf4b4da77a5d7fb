/*
 * Adapts a game-neutral enemy template (Vec3, ITarget, EnemyTemplateBehaviour) to the game's
 * Enemy, EnemyRigidbody, navmesh agent, vision, health and effect components. Resolve, GameEnemy
 * and Body find those components lazily and cache them in instance fields, so one bridge instance
 * belongs to one enemy. Movement is split in two: the agent on the enemy transform walks the
 * navmesh and the physics body follows it. The charge, knockback, step-climb and wall-cling
 * methods briefly switch that follow off, set rigidbody velocity directly, and then realign the
 * agent to the body. Most state-changing calls return early unless
 * SemiFunc.IsMasterClientOrSingleplayer holds, and exceptions are caught and logged instead of
 * thrown; SpinVisual and AnimateShides pose the visual meshes every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using RallaNix.Template;
using RallaNix.Template.Logic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Photon.Pun;
using Vec3 = RallaNix.Template.Logic.Vec3;

namespace RallaNix.Game;

// Base pipeline: NavMeshAgent + Jump/Grounded/Animator + Body-follow + BeybladeVisual spin.
public sealed class RepoGameBridge : IRepoGameBridge
{
    // NavMesh-projection radius for body and destination positions.
    private const float NavMeshSampleRadius = 3f;

    /// <summary>
    /// Seconds the body's follow is switched off in EndCharge so the bounce velocity is not pulled
    /// back toward the agent at once.
    /// </summary>
    private const float BounceFollowDisableSeconds = 0.35f;
    /// <summary>
    /// Cap on the vertical speed kept while charging or bouncing; Mathf.Min lets falling speeds
    /// through, so a current y of -4 stays -4 and a y of 5 becomes 2.
    /// </summary>
    private const float MaxChargeUpwardSpeed = 2f;
    /// <summary>
    /// ApplyImpulse uses these two durations: how long the player's tumble is forced and how long
    /// the tumble cannot hurt enemies.
    /// </summary>
    private const float KnockbackTumbleSeconds = 1f;
    private const float KnockbackTumbleEnemyHurtDisableSeconds = 0.6f;
    /// <summary>
    /// EvaluateChargeLine uses these four: the floor ray under the player's feet, the navmesh snap
    /// radius at the target, the height gap still counted as one level, and how short of the target
    /// a navmesh edge hit may fall.
    /// </summary>
    private const float RouteGroundRayLength = 3f;
    private const float RouteTargetSampleRadius = 0.5f;
    private const float RouteDirectMaxHeightDiff = 0.8f;
    private const float RouteEdgeTolerance = 1f;
    /// <summary>
    /// A queued knockback that could not be applied within this many seconds is dropped.
    /// </summary>
    private const float PendingKnockbackLifetime = 1f;
    /// <summary>
    /// Seconds the body's follow stays off after a hit knockback, so the agent does not pull the
    /// body straight back.
    /// </summary>
    private const float HitKnockbackFollowDisableSeconds = 0.6f;
    /// <summary>
    /// Child name searched under the body by FindLoopAudioSource.
    /// </summary>
    private const string LoopAudioSourceName = "Audio Source";
    private const string ShideNamePrefix = "Shide";
    /// <summary>
    /// Spin speeds in degrees per second that map to no flare and full flare in AnimateShides.
    /// </summary>
    private const float ShideFlareMinSpin = 360f;
    private const float ShideFlareMaxSpin = 1440f;
    /// <summary>
    /// Hang angle from straight down at rest, and the largest angle at full spin.
    /// </summary>
    private const float ShideRestDegrees = 15f;
    private const float ShideFlareMaxDegrees = 50f;
    /// <summary>
    /// Rate of the exponential smoothing that moves the current flare toward its target.
    /// </summary>
    private const float ShideFlareFollowRate = 6f;
    /// <summary>
    /// The flutter is a sine of this amplitude and frequency, and each child's phase is offset by
    /// ShidePhaseStep times its index.
    /// </summary>
    private const float ShideFlutterMaxDegrees = 8f;
    private const float ShideFlutterHz = 2.5f;
    private const float ShidePhaseStep = 1.7f;
    /// <summary>
    /// Child name searched first by ResolveVisualTransform; other renderers are only a fallback.
    /// </summary>
    private const string VisualObjectName = "BeybladeVisual";
    /// <summary>
    /// Wobble tilt runs from WobbleMaxDegrees at WobbleBaseSpin or slower down to WobbleMinDegrees
    /// at WobbleStableSpin or faster, circling at WobbleHz.
    /// </summary>
    private const float WobbleMaxDegrees = 4f;
    private const float WobbleMinDegrees = 0.5f;
    private const float WobbleHz = 1.2f;
    private const float WobbleBaseSpin = 720f;
    private const float WobbleStableSpin = 1440f;
    /// <summary>
    /// SpinVisual blends with 1 - exp(-rate * dt); at rate 3 and dt = 1/60 that is about 0.049 per
    /// frame, at rate 14 about 0.208, so a stunned visual catches the body's tilt far faster.
    /// </summary>
    private const float TiltFollowRateRecover = 3f;
    private const float TiltFollowRateStunned = 14f;

    /// <summary>
    /// Components cached by Resolve; each is looked up again only while it is still null.
    /// </summary>
    private Enemy? _enemy;
    private EnemyRigidbody? _body;
    private EnemyVision? _vision;
    private EnemyStateInvestigate? _investigate;
    /// <summary>
    /// Once set, HookGameEvents returns true at once without touching any listener.
    /// </summary>
    private bool _hooked;
    /// <summary>
    /// Separate flags for each subscription keep a listener from being added twice when its hook
    /// method is called again.
    /// </summary>
    private bool _visionHooked;
    private bool _touchHooked;
    private bool _grabHooked;
    private bool _noiseHooked;
    private bool _deathHooked;
    private bool _hurtHooked;
    private bool _impactsHooked;
    private bool _spawnHooked;
    // Held until ApplyPendingHitKnockback can apply it (expires after PendingKnockbackLifetime).
    private Vector3 _pendingKnockback;
    /// <summary>
    /// Game time after which ApplyPendingHitKnockback discards the queued velocity.
    /// </summary>
    private float _pendingKnockbackExpire;
    /// <summary>
    /// Stun length passed to StateStunned.Set when the queued knockback is applied; zero or less
    /// means no stun is set.
    /// </summary>
    private bool _hasPendingKnockback;
    private float _pendingStunSeconds;
    /// <summary>
    /// These three lists run in parallel: index i in each belongs to the same child transform.
    /// </summary>
    private readonly List<Transform> _shides = new();
    private readonly List<Quaternion> _shideBaseLocalRotations = new();
    private readonly List<Vector3> _shideLocalHang = new(); // local hang direction, taken from the mesh bounds
    /// <summary>
    /// Set on the first AnimateShides call, so children added to the visual later are never picked
    /// up.
    /// </summary>
    private bool _shidesResolved;
    /// <summary>
    /// Current flare angle in degrees, eased toward the target each frame.
    /// </summary>
    private float _shideFlare;
    private Vector3 _visualUp = Vector3.up; // smoothed tilt direction (world up when upright), maintained in SpinVisual
    /// <summary>
    /// Reused path buffers: GetPathDirection fills the first, TryGetPathCorners the second, so
    /// neither overwrites the other's result.
    /// </summary>
    private readonly NavMeshPath _pathBuffer = new();
    private readonly NavMeshPath _cornerPathBuffer = new();
    /// <summary>
    /// First transform found by ResolveVisualTransform; it is kept for the bridge's lifetime.
    /// </summary>
    private Transform? _cachedVisual;
    /// <summary>
    /// Accumulated spin around the visual's up axis, wrapped to [0, 360).
    /// </summary>
    private float _spinYaw;
    /// <summary>
    /// False until the first SpinVisual frame, which snaps _visualUp to its target instead of
    /// blending from world up.
    /// </summary>
    private bool _visualUpInitialized;
    private float _wobblePhase;

    /// <summary>
    /// PreventWallCling treats the body as falling when its drop below the agent reaches this and
    /// it is not grounded.
    /// </summary>
    private const float FallBelowAgentThreshold = 1.74f;
    private bool _fallingLogged;
    /// <summary>
    /// A grounded body at least this far below the agent may have the agent moved down to it;
    /// ResyncSampleRadius is the navmesh search around the body's floor.
    /// </summary>
    private const float ResyncBelowAgentThreshold = 2.5f;
    private const float ResyncSampleRadius = 1.5f;
    /// <summary>
    /// Keeps that agent move from repeating more than once per second.
    /// </summary>
    private float _resyncCooldownUntil;

    /// <summary>
    /// TryClimbStep uses these: the riser probe reaches body radius plus StepProbeExtra, and any
    /// speed toward the agent above StepBlockedSpeed means the body is not blocked.
    /// </summary>
    private const float StepProbeExtra = 0.3f;
    private const float StepBlockedSpeed = 1.2f;
    private const float StepForwardPush = 1.2f;
    /// <summary>
    /// A hit whose normal has y at or below this counts as a riser; a step top must have y of at
    /// least this.
    /// </summary>
    private const float StepRiserMaxNormalY = 0.7f;
    /// <summary>
    /// The larger step allowed when the agent's path rises at least StepClimbPathRise within
    /// StepClimbPathLookAhead metres ahead and the top lies on the navmesh within the sample radius
    /// and height tolerance.
    /// </summary>
    private const float StepClimbPathMaxHeight = 0.9f;
    private const float StepClimbPathRise = 0.3f;
    private const float StepClimbPathLookAhead = 2f;
    private const float StepClimbPathSampleRadius = 0.3f;
    private const float StepClimbPathTopTolerance = 0.15f;
    /// <summary>
    /// For that larger step the lift scale is clamped to this range and the forward push is raised.
    /// </summary>
    private const float StepClimbPathMinLift = 1.25f;
    private const float StepClimbPathMaxLift = 1.4f;
    private const float StepClimbPathForwardPush = 1.8f;
    /// <summary>
    /// Game time before which TryClimbStep does nothing, so a lift is not repeated while the body
    /// is still rising.
    /// </summary>
    private float _stepClimbCooldownUntil;
    /// <summary>
    /// Non-trigger colliders under the body, gathered once by TryGetBodyBounds.
    /// </summary>
    private bool _bodyCollidersResolved;
    private readonly List<Collider> _bodyColliders = new();

    /// <summary>
    /// KeepAgentNearBody stops holding the agent back once the body has not moved for longer than
    /// this, so a stuck body does not also hold the agent.
    /// </summary>
    private const float LeashReleaseStuckSeconds = 1.5f;
    /// <summary>
    /// The body's follow target and its local position, captured on first use;
    /// SetBodyFollowPoint(null) restores that position.
    /// </summary>
    private Transform? _followTarget;
    private Vector3 _followBaseLocal;
    private bool _followCaptured;

    /// <summary>
    /// Most random LevelPoints TryRelocate checks before giving up.
    /// </summary>
    private const int RelocateAttempts = 6;

    /// <summary>
    /// Mesh parent scaled by SetVisualPresence, with its original scale and position; _presenceLast
    /// starts at -1 so the first call with any 0..1 amount is applied.
    /// </summary>
    private Transform? _presenceMesh;
    private Vector3 _presenceBaseScale;
    private Vector3 _presenceBasePosition;
    private bool _presenceResolved;
    private float _presenceLast = -1f;

    /// <summary>
    /// Reused by ChargeBatteriesInRange to collect each battery once per call.
    /// </summary>
    private readonly List<ItemBattery> _chargeTargets = new();

    /// <summary>
    /// Default particle children played on death; DeathEffectsAndDespawn replaces the whole list
    /// when given its own names.
    /// </summary>
    private static readonly string[] DeathParticleNames = { "Impact", "Bits", "Directional Bits" };

    public Vec3 GetBodyPosition(EnemyTemplateBehaviour enemy)
    {
        // Without a body the enemy transform's position is returned, which is the agent's position
        // rather than the physical one.
        if (enemy == null) return Vec3.Zero;
        var body = Body(enemy);
        return (body != null ? body.transform.position : enemy.transform.position).ToVec3();
    }

    public bool IsStunned(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        return ge != null && ge.IsStunned();
    }

    public float GetBodyTiltDegrees(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        // -1 marks a missing body, since a real angle is never negative.
        return body != null ? Vector3.Angle(body.transform.up, Vector3.up) : -1f;
    }

    // The game's despawn is requested through the enemy's Despawn state.
    public bool IsDespawnRequested(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        // True as soon as the enemy's state is Despawn, before the parent is destroyed, so
        // CancelDespawnRequest can still revert it.
        return ge != null && ge.CurrentState == EnemyState.Despawn;
    }

    // Why the game's despawn state was reached, as recorded in Enemy.EnemyParent.
    public string DescribeDespawnCause(EnemyTemplateBehaviour enemy)
    {
        try
        {
            var ge = GameEnemy(enemy);
            if (ge == null || ge.EnemyParent == null) return "unknown";
            var parent = ge.EnemyParent;
            // Reason is "stuck" when stuck despawn is enabled and StuckCount has reached the
            // threshold, for example 3 of 3; otherwise "time" when the spawned timer has run out,
            // else "other".
            var stateDespawn = FindInOwnEnemy<EnemyStateDespawn>(enemy);
            // -1 when no despawn state is found; the stuck branch is then skipped because
            // stateDespawn is null.
            int stuckNeed = stateDespawn != null ? stateDespawn.StuckDespawnCount : -1;
            string reason = stateDespawn != null && stateDespawn.StuckDespawn
                && ge.StuckCount >= stuckNeed
                ? "stuck"
                : parent.SpawnedTimer <= 0f ? "time" : "other";
            return $"{reason} (stuckCount={ge.StuckCount}/{stuckNeed}, spawnedTimer={parent.SpawnedTimer:F0}s, " +
                   $"playerClose={parent.playerClose})";
        }
        catch (Exception e) { return "unknown (" + e.Message + ")"; }
    }

    public bool HookGameEvents(EnemyTemplateBehaviour enemy,
        Action<ITarget> onPlayerSeen, Action<IKnockbackTarget> onPlayerTouched,
        Action<Vec3> onNoiseHeard, Action<ITarget> onGrabbedByPlayer)
    {
        // Hooks only once per bridge; the caller may keep calling this every frame.
        if (_hooked) return true;
        if (enemy == null) return false;
        try
        {
            Resolve(enemy);
            // Vision is required; returning false here leaves _hooked unset so the next call tries
            // again.
            if (_vision == null) return false;
            // Hook each event independently (a later call may find a component an earlier call did not).
            if (!_visionHooked)
            {
                // The component is copied to a local so the listener reads the same instance it
                // was added to.
                var vision = _vision;
                vision.onVisionTriggered.AddListener(() =>
                {
                    var p = vision.onVisionTriggeredPlayer;
                    // Disabled players are filtered out before the template callback runs.
                    if (p != null && !p.isDisabled) onPlayerSeen(new PlayerTarget(p));
                });
                _visionHooked = true;
            }
            if (_body != null && !_touchHooked)
            {
                var body = _body;
                // The listener fires with no arguments, so the touching player is read from the
                // body's onTouchPlayerAvatar when it fires.
                body.onTouchPlayer.AddListener(() =>
                {
                    var p = body.onTouchPlayerAvatar;
                    if (p != null && !p.isDisabled) onPlayerTouched(new PlayerTarget(p));
                });
                _touchHooked = true;
            }
            if (_body != null && !_grabHooked)
            {
                var body = _body;
                body.onGrabbed.AddListener(() =>
                {
                    var p = body.onGrabbedPlayerAvatar;
                    if (p != null && !p.isDisabled) onGrabbedByPlayer(new PlayerTarget(p));
                });
                _grabHooked = true;
            }
            if (_investigate != null && !_noiseHooked)
            {
                var investigate = _investigate;
                // The position is read from the investigate state when the event fires and passed
                // on as a Vec3.
                investigate.onInvestigateTriggered.AddListener(() =>
                    onNoiseHeard(investigate.onInvestigateTriggeredPosition.ToVec3()));
                _noiseHooked = true;
            }
            // From here on every call returns at the first line.
            _hooked = true;
            ModLog.Debug(() => $"[Game] HookGameEvents OK (vision=true, touch={_body != null}, noise={_investigate != null})");
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Warn("[Game] HookGameEvents failed: " + ex.Message);
            return false;
        }
    }

    public void ConfigureVision(EnemyTemplateBehaviour enemy, float visionDistance)
    {
        Resolve(enemy);
        // A distance of zero or less keeps the game's own vision distance.
        if (_vision != null && visionDistance > 0f) _vision.VisionDistance = visionDistance;
    }

    public void ConfigureHealth(EnemyTemplateBehaviour enemy, int maxHealth,
        int lightDamage, int mediumDamage, int heavyDamage)
    {
        if (enemy == null) return;
        try
        {
            var health = enemy.GetComponent<EnemyHealth>();
            // Falls back to searching the enemy's parents and then the whole enemy tree when
            // EnemyHealth is not on the template object itself.
            if (health == null) health = FindInOwnEnemy<EnemyHealth>(enemy);
            if (health == null)
            {
                ModLog.Warn("[Game] ConfigureHealth: EnemyHealth not found");
                return;
            }
            // Both the maximum and the current health are set, so the enemy starts at full health.
            health.health = maxHealth;
            health.healthCurrent = maxHealth;
            health.impactLightDamage = lightDamage;
            health.impactMediumDamage = mediumDamage;
            health.impactHeavyDamage = heavyDamage;
            ModLog.Debug(() => $"[{EnemyTag(enemy)}] health config applied: " +
                $"HP={maxHealth}, impact L/M/H={lightDamage}/{mediumDamage}/{heavyDamage}");
        }
        catch (Exception ex)
        {
            ModLog.Warn("[Game] ConfigureHealth failed: " + ex.Message);
        }
    }

    public ChargeLine EvaluateChargeLine(EnemyTemplateBehaviour enemy, ITarget target, out Vec3 approachPoint)
    {
        // Set before any early return, so Direct and the error paths still give the caller a point
        // to aim at.
        approachPoint = target != null ? target.Position : Vec3.Zero;
        var body = Body(enemy);
        if (enemy == null || body == null || target == null) return ChargeLine.Direct;
        try
        {
            // Both ends are snapped to the navmesh so the height check, the navmesh raycast and
            // the path all start from comparable points.
            if (!NavMesh.SamplePosition(body.transform.position, out var startHit, NavMeshSampleRadius, NavMesh.AllAreas))
                return ChargeLine.Direct; // body already off-navmesh
            var player = target as PlayerTarget;
            // The player's feet, dropped to the floor below them before sampling the navmesh.
            var targetPos = player != null && player.Avatar != null
                ? player.Avatar.transform.position
                : target.Position.ToUnity();
            var groundPos = targetPos;
            // The ray starts 0.1 m above the feet and reaches 3 m down on the Default layer; if it
            // misses, the feet position is sampled as it is.
            if (Physics.Raycast(targetPos + Vector3.up * 0.1f, Vector3.down, out var floorHit,
                    RouteGroundRayLength, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                groundPos = floorHit.point;
            // A target more than 0.5 m from any navmesh, such as a player up on a prop, gives
            // NoRoute.
            if (!NavMesh.SamplePosition(groundPos, out var endHit, RouteTargetSampleRadius, NavMesh.AllAreas))
                return ChargeLine.NoRoute;
            approachPoint = endHit.position.ToVec3();
            // Only targets on about the same level get the straight-line test: start y 0 and end y
            // 0.5 differ by 0.5, within 0.8; an end at y 1.2 goes straight to path planning.
            float heightDiff = Mathf.Abs(endHit.position.y - startHit.position.y);
            if (heightDiff <= RouteDirectMaxHeightDiff)
            {
                // NavMesh.Raycast returns false when nothing blocks the navmesh line between the
                // two points.
                if (!NavMesh.Raycast(startHit.position, endHit.position, out var losHit, NavMesh.AllAreas))
                    return ChargeLine.Direct;
                // The navmesh edge is hit only near the target: still a direct line.
                var toTarget = endHit.position - startHit.position;
                toTarget.y = 0f;
                // Example: 10 m to the target horizontally with the edge hit at 9.2 m gives 9.2 >=
                // 9, so the line still counts as Direct.
                if (losHit.distance >= toTarget.magnitude - RouteEdgeTolerance)
                    return ChargeLine.Direct;
            }
            // A blocked line or a level change needs a full navmesh path; a partial or invalid
            // path gives NoRoute.
            var path = new NavMeshPath();
            if (NavMesh.CalculatePath(startHit.position, endHit.position, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete)
                return ChargeLine.Approach;
            return ChargeLine.NoRoute;
        }
        catch (Exception ex)
        {
            ModLog.WarnThrottled("EvaluateChargeLine", "[Game] EvaluateChargeLine failed: " + ex.Message);
            // Errors fall back to Direct, so the caller charges in a straight line.
            return ChargeLine.Direct;
        }
    }

    public bool IsSpawnIdlePaused()
    {
        // Errors report "not paused" so the template keeps acting.
        try { return SemiFunc.EnemySpawnIdlePause(); }
        catch (Exception ex) { ModLog.WarnThrottled("IsSpawnIdlePaused", "[Game] IsSpawnIdlePaused failed: " + ex.Message); return false; }
    }

    public bool ShouldForceLeave(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        // Clients never force a leave; only the host decides.
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        try { return SemiFunc.EnemyForceLeave(ge); }
        catch (Exception ex) { ModLog.WarnThrottled("ShouldForceLeave", "[Game] ShouldForceLeave failed: " + ex.Message); return false; }
    }

    private const int RoamPickAttempts = 8;
    // Room probe used to find the RoomVolume a point stands in.
    private const float RoomProbeRadius = 0.5f;
    private const float RoomProbeLowerOffset = 1f; // second probe this far below the point
    /// <summary>
    /// Static buffer shared by every bridge; the overlap query stores at most eight colliders in
    /// it.
    /// </summary>
    private static readonly Collider[] RoomProbeBuffer = new Collider[8];
    /// <summary>
    /// Static scratch arrays for TryFindReachableInRoom's three best LevelPoints; every bridge
    /// shares them.
    /// </summary>
    private const int SameRoomCandidateCount = 3;
    /// <summary>
    /// Height counts half as much as horizontal distance when candidates are ranked.
    /// </summary>
    private const float SameRoomHeightWeight = 0.5f;
    private static readonly LevelPoint[] SameRoomBest = new LevelPoint[SameRoomCandidateCount];
    private static readonly float[] SameRoomBestScore = new float[SameRoomCandidateCount];

    public bool TryPickRoamDestination(EnemyTemplateBehaviour enemy, out Vec3 destination)
    {
        destination = Vec3.Zero;
        if (enemy == null) return false;
        try
        {
            // LevelPoints are chosen around the physical body, while the fallback distance is
            // measured from the agent.
            var physPos = GetBodyPosition(enemy).ToUnity();
            var agentPos = enemy.transform.position;
            const float MinSpotDistance = 5f;
            // Fallback when no sampled point has a complete path: the end of the first partial path
            // that leads somewhere away from the agent.
            Vector3? fallback = null;
            var gameEnemy = GameEnemy(enemy);
            for (int i = 0; i < RoamPickAttempts; i++)
            {
                // The first half of the attempts prefer a LevelPoint at some distance.
                var spot = i < 4 ? SemiFunc.LevelPointGet(physPos, MinSpotDistance, 15f) : null;
                if (spot == null) spot = SemiFunc.LevelPointGet(physPos, 0f, 999f);
                if (spot == null) continue;
                const float SpotProbeDistance = 5f;
                // The LevelPoint is jittered by up to 3 m so repeated picks differ, then snapped
                // to navmesh within 5 m.
                if (!NavMesh.SamplePosition(spot.transform.position + UnityEngine.Random.insideUnitSphere * 3f,
                        out var navHit, SpotProbeDistance, NavMesh.AllAreas)) continue;
                if (!Physics.Raycast(navHit.position, Vector3.down, SpotProbeDistance,
                        LayerMask.GetMask("Default"))) continue; // no floor below the navmesh point -> drop it
                // Without a game enemy no path can be tested, so each attempt is skipped and only
                // false is returned.
                if (gameEnemy == null) continue;
                // The path is computed from the agent, so the result is a place the agent can
                // actually walk toward.
                if (!TryGetPath(gameEnemy, navHit.position, out Vector3 end, out bool complete)) continue;
                if (complete)
                {
                    destination = navHit.position.ToVec3();
                    return true;
                }
                // Only the first partial end more than 3 m from the agent is kept, so the enemy
                // does not "roam" to where it already stands.
                if (!fallback.HasValue && Vector3.Distance(end, agentPos) > 3f)
                    fallback = end;
            }
            if (fallback.HasValue)
            {
                destination = fallback.Value.ToVec3();
                return true;
            }
        }
        catch (Exception ex)
        {
            ModLog.WarnThrottled("TryPickRoamDestination", "[Game] TryPickRoamDestination failed: " + ex.Message);
        }
        return false;
    }

    public bool TryPickLeaveDestination(EnemyTemplateBehaviour enemy, out Vec3 destination)
    {
        destination = Vec3.Zero;
        var ge = GameEnemy(enemy);
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        try
        {
            var pos = GetBodyPosition(enemy).ToUnity();
            const float MinSpotDistance = 25f;
            // First tries a point 25 to 50 m from the players, then the point furthest from the
            // player within 5 m of the body.
            var spot = SemiFunc.LevelPointGetPlayerDistance(pos, MinSpotDistance, 50f, false);
            if (!spot) spot = SemiFunc.LevelPointGetFurthestFromPlayer(pos, 5f);
            bool found = false;
            if (spot)
            {
                destination = spot.transform.position.ToVec3();
                found = true;
            }
            else
            {
                // No point to leave to: zero the spawn timer so the game despawns the enemy.
                ge.EnemyParent.SpawnedTimerSet(0f);
            }
            // The game's leave state starts whether or not a destination was found.
            SemiFunc.EnemyLeaveStart(ge);
            return found;
        }
        catch (Exception ex) { ModLog.WarnThrottled("TryPickLeaveDestination", "[Game] TryPickLeaveDestination failed: " + ex.Message); return false; }
    }

    public void WalkTo(EnemyTemplateBehaviour enemy, Vec3 destination, float speed)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !ge.HasNavMeshAgent || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            var target = destination.ToUnity();
            // A destination that cannot be projected to the navmesh is passed to the agent as
            // given.
            ge.NavMeshAgent.SetDestination(TryProjectToNavMesh(target, out Vector3 onNav) ? onNav : target);
            // Acceleration is three times the speed and the override lasts 0.25 s, so this must be
            // called repeatedly; speed 4 gives acceleration 12, and speed 0 leaves the agent's own
            // values.
            if (speed > 0f) ge.NavMeshAgent.OverrideAgent(speed, speed * 3f, 0.25f);
        }
        catch (Exception ex) { ModLog.WarnThrottled("WalkTo", "[Game] WalkTo failed: " + ex.Message); }
    }

    public void StopMoving(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !ge.HasNavMeshAgent || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            var body = GetBodyPosition(enemy).ToUnity();
            // The agent is sent to the navmesh point under the body, or to its own position when
            // the body is over 3 m from navmesh, which clears its previous target.
            var here = NavMesh.SamplePosition(body, out var hit, NavMeshSampleRadius, NavMesh.AllAreas)
                ? hit.position
                : enemy.transform.position;
            ge.NavMeshAgent.SetDestination(here); // agent stays in place
        }
        catch (Exception ex) { ModLog.WarnThrottled("StopMoving", "[Game] StopMoving failed: " + ex.Message); }
    }

    public float GetNotMovingSeconds(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        // 0 when there is no body, so a missing body never reads as stuck.
        return body != null ? body.notMovingTimer : 0f;
    }

    public void FaceDirection(EnemyTemplateBehaviour enemy, Vec3 direction, float maxDegreesPerSecond)
    {
        if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var dir = direction.Horizontal().ToUnity();
        // A direction with almost no horizontal part, such as straight up, leaves the rotation
        // unchanged.
        if (dir.sqrMagnitude < 1e-4f) return;
        var target = Quaternion.LookRotation(dir.normalized, Vector3.up);
        // The step is scaled by frame time: at 180 degrees per second and 60 fps the enemy turns
        // at most 3 degrees per frame.
        enemy.transform.rotation = Quaternion.RotateTowards(enemy.transform.rotation, target,
            maxDegreesPerSecond * Time.deltaTime);
    }

    public Vec3 GetFacing(EnemyTemplateBehaviour enemy)
    {
        // Falls back to world forward (+Z) when there is no enemy or the transform points almost
        // straight up or down.
        if (enemy == null) return new Vec3(0f, 0f, 1f);
        var forward = enemy.transform.forward;
        forward.y = 0f;
        return forward.sqrMagnitude > 1e-4f ? forward.normalized.ToVec3() : new Vec3(0f, 0f, 1f);
    }

    public void AlignAgentToBody(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null || !ge.HasNavMeshAgent || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // Project the body onto the navmesh and put the agent there.
            if (NavMesh.SamplePosition(body.transform.position, out var bodyHit, NavMeshSampleRadius, NavMesh.AllAreas))
            {
                // Warp moves the agent without walking, and setting the destination to the same
                // point drops the old path so the agent does not pull the body away again.
                ge.NavMeshAgent.Warp(bodyHit.position, true);
                ge.NavMeshAgent.SetDestination(bodyHit.position);
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("AlignAgentToBody", "[Game] AlignAgentToBody failed: " + ex.Message); }
    }

    public void SuppressStuckJump(EnemyTemplateBehaviour enemy, float seconds)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !ge.HasJump || ge.Jump == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // StuckDisable switches off the game's stuck jump for the given number of seconds.
        try { ge.Jump.StuckDisable(seconds); }
        catch (Exception ex) { ModLog.WarnThrottled("SuppressStuckJump", "[Game] SuppressStuckJump failed: " + ex.Message); }
    }

    public void BeginCharge(EnemyTemplateBehaviour enemy)
    {
        // Starting a charge only aligns the agent; DriveCharge then takes over the body every
        // frame.
        AlignAgentToBody(enemy);
    }

    public void DriveCharge(EnemyTemplateBehaviour enemy, Vec3 direction, float speed)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // Keep the agent out of the way while the body is under direct control.
            body.DisableFollowPosition(0.15f, 10f);
            if (ge.HasNavMeshAgent) ge.NavMeshAgent.Disable(0.15f);
            var rb = body.rb;
            // A kinematic body ignores velocity, so nothing is driven.
            if (rb == null || rb.isKinematic) return;
            // Horizontal velocity is direction times speed; the vertical part is kept from the
            // current motion.
            var velocity = direction.Horizontal().Normalized().ToUnity() * speed;
            var current = rb.linearVelocity;
            // A body rising at 3 m/s is clamped to 2 m/s so it does not launch off slopes, while a
            // falling body keeps its speed.
            float upward = Mathf.Min(current.y, MaxChargeUpwardSpeed);
            rb.linearVelocity = new Vector3(velocity.x, upward, velocity.z);
        }
        catch (Exception ex) { ModLog.WarnThrottled("DriveCharge", "[Game] DriveCharge failed: " + ex.Message); }
    }

    public void EndCharge(EnemyTemplateBehaviour enemy, Vec3 bounceVelocity)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            if (ge.HasNavMeshAgent)
            {
                // The enemy transform is moved onto the navmesh before the agent is switched back
                // on, so the agent resumes where the body ended up.
                if (NavMesh.SamplePosition(body.transform.position, out var hit, NavMeshSampleRadius, NavMesh.AllAreas))
                    ge.transform.position = hit.position;
                ge.NavMeshAgent.Enable();
            }
            // Aligning again warps the agent and clears its destination after the charge.
            AlignAgentToBody(enemy);
            var bounce = bounceVelocity.ToUnity();
            // A bounce of about 0.01 m/s or less is ignored and the body keeps its current
            // velocity.
            if (bounce.sqrMagnitude > 1e-4f && body.rb != null && !body.rb.isKinematic)
            {
                body.DisableFollowPosition(BounceFollowDisableSeconds, 5f);
                var current = body.rb.linearVelocity;
                body.rb.linearVelocity = new Vector3(bounce.x, Mathf.Min(current.y, MaxChargeUpwardSpeed), bounce.z);
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("EndCharge", "[Game] EndCharge failed: " + ex.Message); }
    }

    public void QueueHitKnockback(EnemyTemplateBehaviour enemy, Vec3 velocity, float minStunSeconds)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // A new hit replaces any knockback still queued; only the latest one is applied.
            _pendingStunSeconds = minStunSeconds;
            _pendingKnockback = velocity.ToUnity();
            _pendingKnockbackExpire = Time.time + PendingKnockbackLifetime;
            _hasPendingKnockback = true;
        }
        catch (Exception ex) { ModLog.WarnThrottled("QueueHitKnockback", "[Game] QueueHitKnockback failed: " + ex.Message); }
    }

    public void ApplyPendingHitKnockback(EnemyTemplateBehaviour enemy)
    {
        // Meant to be called every frame; it does nothing until a knockback is queued.
        if (!_hasPendingKnockback) return;
        if (Time.time > _pendingKnockbackExpire)
        {
            _hasPendingKnockback = false;
            return;
        }
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        // The queue is cleared when the pieces are missing or this is not the host, so the
        // knockback is not retried.
        if (ge == null || body == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            _hasPendingKnockback = false;
            return;
        }
        // The knockback stays queued during a freeze: queued at t = 10 with a freeze until 10.5 it
        // is applied, with a freeze until 11.2 it expires first.
        if (ge.FreezeTimer > 0f) return; // wait until the freeze is over
        // Cleared before the try, so an exception or a kinematic body does not make it apply again
        // next frame.
        _hasPendingKnockback = false;
        try
        {
            var rb = body.rb;
            if (rb == null || rb.isKinematic) return;
            if (ge.HasStateStunned && ge.StateStunned != null && _pendingStunSeconds > 0f)
                ge.StateStunned.Set(_pendingStunSeconds);
            body.DisableFollowPosition(HitKnockbackFollowDisableSeconds, 5f);
            var current = rb.linearVelocity;
            // The vertical part takes the larger of the current and the queued y: knockback y 3 on
            // a body rising at 5 keeps 5, while one falling at -2 is thrown up at 3.
            rb.linearVelocity = new Vector3(_pendingKnockback.x, Mathf.Max(current.y, _pendingKnockback.y), _pendingKnockback.z);
        }
        catch (Exception ex) { ModLog.WarnThrottled("ApplyPendingHitKnockback", "[Game] ApplyPendingHitKnockback failed: " + ex.Message); }
    }

    public void ApplyImpulse(IKnockbackTarget target, Vec3 impulse)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // Only players get an impulse; other knockback targets are ignored.
            if (target is PlayerTarget p && p.Avatar != null)
            {
                var tumble = p.Avatar.tumble;
                if (tumble != null)
                {
                    // The tumble is requested first so the override time, force and enemy-hurt
                    // lockout act on a tumbling player.
                    tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(KnockbackTumbleSeconds);
                    tumble.TumbleForce(impulse.ToUnity());
                    tumble.OverrideEnemyHurt(KnockbackTumbleEnemyHurtDisableSeconds);
                }
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("ApplyImpulse", "[Game] ApplyImpulse failed: " + ex.Message); }
    }

    public void DealContactDamage(EnemyTemplateBehaviour enemy, IKnockbackTarget target, int amount)
    {
        if (amount <= 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            if (target is PlayerTarget p && p.Avatar != null)
            {
                var health = p.Avatar.playerHealth;
                if (health == null) return;
                var ge = GameEnemy(enemy);
                // -1 is passed as the enemy index when the game enemy is not found.
                int enemyIndex = ge != null ? SemiFunc.EnemyGetIndex(ge) : -1;
                // Damage is dealt with a zero hit direction.
                health.HurtOther(amount, Vector3.zero, true, enemyIndex, false);
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("DealContactDamage", "[Game] DealContactDamage failed: " + ex.Message); }
    }

    public void HoldInPlace(EnemyTemplateBehaviour enemy, float seconds)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null) return;
        try
        {
            // OverrideGrabDisable keeps the body ungrabbable for the given time.
            if (body.physGrabObject != null) body.physGrabObject.OverrideGrabDisable(seconds);
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // rest is master-only
            // A grab already in progress is released.
            if (body.physGrabObject != null && body.physGrabObject.playerGrabbing.Count > 0)
                body.GrabRelease(false, seconds);
            // The freeze is renewed only when under half of it is left: with seconds = 2 a
            // FreezeTimer of 0.8 gives Freeze(2), while 1.5 is left as it is.
            if (ge.FreezeTimer < seconds * 0.5f) ge.Freeze(seconds);
        }
        catch (Exception ex) { ModLog.WarnThrottled("HoldInPlace", "[Game] HoldInPlace failed: " + ex.Message); }
    }

    // Direction of the navmesh path toward `destination`. Falls back to the straight direction
    // when no walkable path exists.
    public Vec3 GetPathDirection(EnemyTemplateBehaviour enemy, Vec3 destination)
    {
        var fromUnity = GetBodyPosition(enemy).ToUnity();
        var toUnity = destination.ToUnity();
        // Kept as the fallback when no navmesh path is found.
        var straight = toUnity - fromUnity;
        straight.y = 0f;
        try
        {
            if (TryProjectToNavMesh(toUnity, out var projected)) toUnity = projected;
            if (NavMesh.SamplePosition(fromUnity, out var startHit, NavMeshSampleRadius, NavMesh.AllAreas)
                && NavMesh.CalculatePath(startHit.position, toUnity, NavMesh.AllAreas, _pathBuffer)
                && _pathBuffer.corners.Length >= 2)
            {
                var corners = _pathBuffer.corners;
                // Corner 0 is the start itself, so the first later corner more than 0.2 m away
                // horizontally (0.04 squared) gives the direction.
                for (int i = 1; i < corners.Length; i++)
                {
                    var d = corners[i] - startHit.position;
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.04f) return d.normalized.ToVec3();
                }
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level because the straight direction below is used instead.
            ModLog.Debug(() => "[Game] GetPathDirection failed: " + ex.Message);
        }
        // Zero is returned when the destination is straight above or below the body.
        return straight.sqrMagnitude > 1e-4f ? straight.normalized.ToVec3() : Vec3.Zero;
    }

    public void SetRespawnDelay(EnemyTemplateBehaviour enemy, float seconds)
    {
        if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var parent = enemy.GetComponentInParent<EnemyParent>();
        // At least one second, so 0 becomes 1.
        if (parent != null) parent.DespawnedTimer = Mathf.Max(1f, seconds);
    }

    public void RequestDespawn(EnemyTemplateBehaviour enemy)
    {
        if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            var parent = enemy.GetComponentInParent<EnemyParent>();
            // Despawn here is the EnemyParent's own method, unlike RequestStuckDespawn which only
            // changes the state.
            if (parent != null) parent.Despawn();
        }
        catch (Exception ex) { ModLog.Warn("[Game] RequestDespawn failed: " + ex.Message); }
    }

    public void CancelDespawnRequest(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        // Nothing happens unless the state is still Despawn.
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer() || ge.CurrentState != EnemyState.Despawn) return;
        // Despawn requested but the parent not destroyed yet: revert to a normal state.
        ge.CurrentState = EnemyState.Roaming;
    }

    public bool HookDeath(EnemyTemplateBehaviour enemy, Action onDeath)
    {
        if (_deathHooked) return true;
        if (enemy == null || onDeath == null) return false;
        try
        {
            var health = enemy.GetComponent<EnemyHealth>();
            if (health == null) health = FindInOwnEnemy<EnemyHealth>(enemy);
            if (health == null) { ModLog.Warn("[Game] HookDeath: EnemyHealth not found"); return false; }
            // The caller's action is wrapped so it is invoked with no arguments.
            health.onDeath.AddListener(() => onDeath.Invoke());
            _deathHooked = true;
            return true;
        }
        catch (Exception ex) { ModLog.Warn("[Game] HookDeath failed: " + ex.Message); return false; }
    }

    // Mutes the original game enemy's AI: only persistent listeners targeting an object of type
    // legacyAiType are switched off, so the template's own subscriptions (HookGameEvents /
    // HookDeath) survive.
    public int MuteLegacyAiEvents(EnemyTemplateBehaviour enemy, Type legacyAiType)
    {
        if (enemy == null || legacyAiType == null) return 0;
        int muted = 0;
        try
        {
            var vision = FindInOwnEnemy<EnemyVision>(enemy);
            var investigate = FindInOwnEnemy<EnemyStateInvestigate>(enemy);
            var body = FindInOwnEnemy<EnemyRigidbody>(enemy);
            var health = FindInOwnEnemy<EnemyHealth>(enemy);
            if (vision != null) MuteListeners(vision.onVisionTriggered);
            if (investigate != null) MuteListeners(investigate.onInvestigateTriggered);
            if (body != null)
            {
                MuteListeners(body.onGrabbed);
                MuteListeners(body.onTouchPlayer);
                MuteListeners(body.onTouchPlayerGrabbedObject);
            }
            if (health != null) MuteListeners(health.onHurt);
        }
        catch (Exception ex)
        {
            ModLog.Warn("[Game] MuteLegacyAiEvents failed: " + ex.Message);
        }
        // Counts listeners switched off before any exception, so after a failure the number may be
        // partial.
        return muted;

        void MuteListeners(UnityEventBase? ev)
        {
            if (ev == null) return;
            for (int i = 0; i < ev.GetPersistentEventCount(); i++)
            {
                var target = ev.GetPersistentTarget(i);
                // IsInstanceOfType also matches subclasses of legacyAiType.
                if (target == null || !legacyAiType.IsInstanceOfType(target)) continue;
                // Only the persistent listener's call state changes; listeners added at runtime
                // are not part of GetPersistentEventCount.
                ev.SetPersistentListenerState(i, UnityEventCallState.Off);
                muted++;
            }
        }
    }

    public void OverrideBodyFollow(EnemyTemplateBehaviour enemy, float maxSpeed, float turnSpeed)
    {
        if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var body = Body(enemy);
        if (body == null) return;
        try
        {
            // Both overrides last 0.2 s, so they must be renewed each frame; a turn speed of zero
            // or less keeps the game's rotation follow.
            body.OverrideFollowPosition(0.2f, maxSpeed, -1f);
            if (turnSpeed > 0f) body.OverrideFollowRotation(0.2f, turnSpeed);
        }
        catch (Exception ex) { ModLog.WarnThrottled("OverrideBodyFollow", "[Game] OverrideBodyFollow failed: " + ex.Message); }
    }

    public float GetTargetHorizontalSpeed(ITarget target)
    {
        try
        {
            if (target is PlayerTarget p && p.Avatar != null)
            {
                // The raw rigidbody velocity without its vertical part: moving at (3, -5, 4) gives
                // 5.
                var v = p.Avatar.rbVelocityRaw;
                v.y = 0f;
                return v.magnitude;
            }
        }
        catch (Exception ex) { ModLog.WarnOnce("GetTargetHorizontalSpeed", "[Game] GetTargetHorizontalSpeed failed: " + ex.Message); }
        // Non-player targets and failures report 0.
        return 0f;
    }

    public bool HookHurt(EnemyTemplateBehaviour enemy, Action onHurt)
    {
        if (_hurtHooked) return true;
        if (enemy == null || onHurt == null) return false;
        try
        {
            // Same lookup order as HookDeath: the template object first, then the enemy tree.
            var health = enemy.GetComponent<EnemyHealth>() ?? FindInOwnEnemy<EnemyHealth>(enemy);
            if (health == null) { ModLog.Warn($"[{EnemyTag(enemy)}] HookHurt: EnemyHealth not found"); return false; }
            health.onHurt.AddListener(() => onHurt.Invoke());
            _hurtHooked = true;
            return true;
        }
        catch (Exception ex) { ModLog.Warn("[Game] HookHurt failed: " + ex.Message); return false; }
    }

    public bool HookImpacts(EnemyTemplateBehaviour enemy, Action<int> onImpact)
    {
        if (_impactsHooked) return true;
        if (enemy == null || onImpact == null) return false;
        try
        {
            // The body's own impact detector.
            var body = Body(enemy);
            // Only the detector on the body itself is used; children are not searched.
            var detector = body != null ? body.GetComponent<PhysGrabObjectImpactDetector>() : null;
            if (detector == null) { ModLog.Warn("[Game] HookImpacts: impact detector not found"); return false; }
            // Impact levels are reported as 1 light, 2 medium and 3 heavy.
            detector.onBreakLight.AddListener(() => onImpact.Invoke(1));
            detector.onBreakMedium.AddListener(() => onImpact.Invoke(2));
            detector.onBreakHeavy.AddListener(() => onImpact.Invoke(3));
            _impactsHooked = true;
            return true;
        }
        catch (Exception ex) { ModLog.Warn("[Game] HookImpacts failed: " + ex.Message); return false; }
    }

    // Game locale ("en"/...): SemiFunc.LocaleGetCode is looked up once by reflection.
    private static bool _localeLookupResolved;
    private static MethodInfo? _localeGetCode;

    public string GetLocaleCode()
    {
        try
        {
            if (!_localeLookupResolved)
            {
                // Set before the lookup, so a missing method is not searched for again and Unity
                // Localization is used from then on.
                _localeLookupResolved = true;
                _localeGetCode = typeof(SemiFunc).GetMethod("LocaleGetCode",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (_localeGetCode == null) ModLog.Warn("[Game] SemiFunc.LocaleGetCode not found; fallback to Unity Localization");
            }
            string? code = _localeGetCode != null
                ? _localeGetCode.Invoke(null, null) as string
                : UnityLocaleCode();
            // An empty or null code becomes "en".
            return string.IsNullOrEmpty(code) ? "en" : code;
        }
        catch (Exception ex) { ModLog.WarnOnce("GetLocaleCode", "[Game] GetLocaleCode failed: " + ex.Message); return "en"; }
    }

    private static string EnemyTag(EnemyTemplateBehaviour enemy)
    {
        // Log prefix only; any behaviour type other than that name gets the second tag.
        return enemy.GetType().Name == "ShifterEnemyBehaviour" ? "Shifter" : "Beigoma";
    }

    // Unity Localization is read by reflection (the assembly is not referenced).
    private static string? UnityLocaleCode()
    {
        // Each step uses null-propagation, so a missing assembly, property or locale gives null,
        // which GetLocaleCode turns into "en".
        Type? settingsType = Type.GetType("UnityEngine.Localization.Settings.LocalizationSettings, Unity.Localization");
        object? locale = settingsType?.GetProperty("SelectedLocale")?.GetValue(null);
        object? identifier = locale?.GetType().GetProperty("Identifier")?.GetValue(locale);
        return identifier?.GetType().GetProperty("Code")?.GetValue(identifier) as string;
    }

    public void SetDisplayName(EnemyTemplateBehaviour enemy, string name)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || ge.EnemyParent == null) return;
        ge.EnemyParent.enemyNameLocalized = null; // skip the localization path so the plain name is used
        // Sets the plain name the game shows for this enemy.
        ge.EnemyParent.enemyName = name;
    }

    public bool HookSpawn(EnemyTemplateBehaviour enemy, Action onSpawn)
    {
        if (_spawnHooked) return true;
        // A null enemy gives null here, because FindInOwnEnemy checks its origin, so this returns
        // false.
        var spawn = FindInOwnEnemy<EnemyStateSpawn>(enemy);
        if (spawn == null || onSpawn == null) return false;
        spawn.OnSpawn.AddListener(() => onSpawn.Invoke());
        _spawnHooked = true;
        return true;
    }

    // Respawn through SemiFunc.EnemySpawn (master only).
    public void SpawnTeleport(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Exceptions are logged and the enemy stays where it is.
        try { SemiFunc.EnemySpawn(ge); }
        catch (Exception ex) { ModLog.Warn("[Game] SpawnTeleport failed: " + ex.Message); }
    }

    // Death effects (camera shake + the enemy's death particles), then despawn.
    public void DeathEffectsAndDespawn(EnemyTemplateBehaviour enemy,
        string[]? particleNames = null, Color? debrisColor = null)
    {
        var ge = GameEnemy(enemy);
        if (ge == null) return;
        try
        {
            var origin = GetBodyPosition(enemy).ToUnity();
            if (GameDirector.instance != null)
            {
                // Both shakes use the same distances around the body and differ only in their last
                // argument.
                GameDirector.instance.CameraShake.ShakeDistance(3f, 3f, 8f, origin, 0.5f);
                GameDirector.instance.CameraImpact.ShakeDistance(3f, 3f, 8f, origin, 0.1f);
            }
            // Effects may sit under EnemyParent rather than under the body.
            var searchRoot = EnemyRoot(enemy);
            // A given list replaces the defaults entirely rather than adding to them.
            foreach (var name in particleNames ?? DeathParticleNames)
            {
                var t = TransformSearch.FindDeep(searchRoot, name);
                var ps = t != null ? t.GetComponent<ParticleSystem>() : null;
                if (ps != null)
                {
                    // Only names containing "Bits" are tinted, and only when a colour is given.
                    if (debrisColor.HasValue && name.Contains("Bits")) DebrisTint.Apply(ps, debrisColor.Value);
                    if (particleNames != null) ps.transform.position = origin; // custom effect nodes are moved to the body
                    // The directional burst is turned to face away from the last hurt direction; a
                    // near-zero direction leaves its rotation unchanged.
                    if (name == "Directional Bits" && ge.HasHealth && ge.Health.hurtDirection.sqrMagnitude > 1e-4f)
                        ps.transform.rotation = Quaternion.LookRotation(-ge.Health.hurtDirection.normalized);
                    ps.Play();
                }
            }
        }
        catch (Exception ex) { ModLog.Warn("[Game] DeathEffects failed: " + ex.Message); }
        // Outside the try, so the host despawns the enemy even when the effects failed.
        if (SemiFunc.IsMasterClientOrSingleplayer() && ge.EnemyParent != null)
            ge.EnemyParent.Despawn();
    }

    public int GetTargetId(object target)
    {
        // Players are identified by the avatar's Unity instance ID; anything else gets -1.
        return target is PlayerTarget p && p.Avatar != null ? p.Avatar.GetInstanceID() : -1;
    }

    public bool IsHost()
    {
        return SemiFunc.IsMasterClientOrSingleplayer();
    }

    public bool IsMultiplayer()
    {
        return SemiFunc.IsMultiplayer();
    }

    private bool _rpcWarned;

    public bool SendRpc(Component owner, string method, bool includeSelf, params object[] args)
    {
        // Nothing is sent in singleplayer; false tells the caller to act locally.
        if (owner == null || !SemiFunc.IsMultiplayer()) return false;
        try
        {
            var pv = owner.GetComponent<PhotonView>();
            if (pv == null)
            {
                // Warns once per bridge, since this is usually hit on every call.
                if (!_rpcWarned)
                {
                    _rpcWarned = true;
                    ModLog.Warn($"[Game] RPC '{method}' not sent: no PhotonView on '{owner.gameObject.name}' (ability components must be attached to the Controller object)");
                }
                return false;
            }
            // includeSelf picks RpcTarget.All so the sender runs the method too, otherwise
            // RpcTarget.Others.
            pv.RPC(method, includeSelf ? RpcTarget.All : RpcTarget.Others, args);
            return true;
        }
        catch (Exception ex) { ModLog.Warn($"[Game] SendRpc({method}) failed: " + ex.Message); return false; }
    }

    // Navmesh path from the enemy's agent to a world point: the path end and whether it is complete.
    private static bool TryGetPath(Enemy gameEnemy, Vector3 to, out Vector3 end, out bool complete)
    {
        // end stays the requested point when false is returned.
        end = to;
        complete = false;
        NavMeshPath path;
        // Fails without an agent, when the target cannot be projected to navmesh, or when the path
        // has no corners.
        if (!gameEnemy.HasNavMeshAgent || !TryProjectToNavMesh(to, out Vector3 dest)
            || (path = gameEnemy.NavMeshAgent.CalculatePath(dest)) == null || path.corners == null || path.corners.Length == 0)
            return false;
        complete = path.status == NavMeshPathStatus.PathComplete;
        // The last corner is the end of the path; for a partial path it is the closest point the
        // agent can reach.
        end = path.corners[path.corners.Length - 1];
        return true;
    }

    public void ConfigureStuckDespawn(EnemyTemplateBehaviour enemy, bool enabled, int count)
    {
        if (enemy == null) return;
        try
        {
            var state = FindInOwnEnemy<EnemyStateDespawn>(enemy);
            if (state == null) { ModLog.Warn("[Game] EnemyStateDespawn not found (vanilla stuck despawn unavailable)"); return; }
            state.StuckDespawn = enabled;
            // At least 1, so 0 or a negative count becomes 1.
            state.StuckDespawnCount = System.Math.Max(1, count);
        }
        catch (Exception ex) { ModLog.Warn("[Game] ConfigureStuckDespawn failed: " + ex.Message); }
    }

    public void ResetStuckCounters(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        var ge = GameEnemy(enemy);
        try
        {
            // Reset only when both the body and the game enemy were found.
            if (body != null && ge != null) body.StuckReset();
        }
        catch (Exception ex) { ModLog.Warn("[Game] ResetStuckCounters failed: " + ex.Message); }
    }

    public void RequestStuckDespawn(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (ge.CurrentState == EnemyState.Despawn) return; // already requested
        // Briefly blind the enemy so a sighted player does not pull it out of the despawn state.
        if (ge.HasVision && ge.Vision != null) ge.Vision.DisableTimer = 0.25f;
        ge.CurrentState = EnemyState.Despawn; // EnemyStateDespawn runs OnDespawn and destroys the parent
    }

    public Vec3 ClampToReachable(EnemyTemplateBehaviour enemy, Vec3 destination)
    {
        var ge = GameEnemy(enemy);
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer()) return destination;
        try
        {
            var destUnity = destination.ToUnity();
            if (!TryGetPath(ge, destUnity, out Vector3 endpoint, out bool complete)) return destination;
            // A complete path keeps the exact destination; a partial one is cut back to where the
            // path ends.
            var result = complete ? destination : endpoint.ToVec3();
            // A path ending in another room than the requested spot: prefer a reachable
            // LevelPoint in the spot's own room.
            if (TryGetRoom(destUnity, out var spotRoom) && !spotRoom.Truck
                && TryGetRoom(endpoint, out var resultRoom) && resultRoom != spotRoom)
            {
                if (TryFindReachableInRoom(ge, spotRoom, destUnity, out var inRoom, out int tried))
                {
                    ModLog.Debug(() => $"[Game] destination room: spot={RoomName(spotRoom)} result={RoomName(resultRoom)} " +
                        $"-> same-room point {inRoom} ({tried} tried)");
                    // The returned point is the end of a complete path to a LevelPoint in the
                    // spot's room.
                    return inRoom.ToVec3();
                }
                ModLog.Debug(() => $"[Game] destination room: spot={RoomName(spotRoom)} result={RoomName(resultRoom)}" +
                    " -> fallback (no reachable point in the room)");
            }
            // Otherwise the path-based result stands.
            return result;
        }
        catch (Exception ex) { ModLog.WarnThrottled("ClampToReachable", "[Game] ClampToReachable failed: " + ex.Message); }
        return destination;
    }

    /// <summary>
    /// Prefers the module's name and falls back to the volume object's name.
    /// </summary>
    private static string RoomName(RoomVolume room) =>
        room.Module != null ? room.Module.name : room.gameObject.name;

    // Two probes: at the point and RoomProbeLowerOffset below it.
    private static bool TryGetRoom(Vector3 p, out RoomVolume room)
    {
        // The second probe catches points just above a room's volume, such as a spot resting on
        // the floor.
        return TryGetRoomAt(p, out room) || TryGetRoomAt(p + Vector3.down * RoomProbeLowerOffset, out room);
    }

    private static bool TryGetRoomAt(Vector3 p, out RoomVolume room)
    {
        room = null!;
        // QueryTriggerInteraction.Collide is needed because trigger colliders are otherwise left
        // out of the overlap.
        int count = Physics.OverlapSphereNonAlloc(p, RoomProbeRadius, RoomProbeBuffer, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
        RoomVolume? first = null;
        for (int i = 0; i < count; i++)
        {
            var candidate = RoomProbeBuffer[i].GetComponentInParent<RoomVolume>();
            if (candidate == null) continue;
            // A volume whose bounds contain the point is returned even if another was found first.
            if (RoomProbeBuffer[i].bounds.Contains(p)) { room = candidate; return true; } // true containment always wins
            // Otherwise the first overlapping room is kept as an approximate answer.
            first ??= candidate;
        }
        if (first == null) return false;
        room = first;
        return true;
    }

    // The closest LevelPoints of the room (horizontal distance plus weighted height), tried in
    // order until one has a complete path.
    private static bool TryFindReachableInRoom(Enemy gameEnemy, RoomVolume room, Vector3 spot, out Vector3 point, out int tried)
    {
        point = spot;
        tried = 0;
        var generator = LevelGenerator.Instance;
        // No generator or point list means no candidates, so the caller uses its fallback.
        if (generator == null || generator.LevelPathPoints == null) return false;
        int count = 0;
        var levelPoints = generator.LevelPathPoints;
        for (int i = 0; i < levelPoints.Count; i++)
        {
            var levelPoint = levelPoints[i];
            if (levelPoint == null || levelPoint.Room != room || !levelPoint.gameObject.activeInHierarchy) continue;
            var offset = levelPoint.transform.position - spot;
            // Example offset (3, 2, 4): horizontal 5 plus 0.5 times height 2 gives a score of 6.
            float score = new Vector2(offset.x, offset.z).magnitude + SameRoomHeightWeight * Mathf.Abs(offset.y);
            // Insertion into a sorted top three: while filling, the new point starts in the next
            // free slot; once full, it starts in the last slot.
            int slot = count < SameRoomCandidateCount ? count : SameRoomCandidateCount - 1;
            // When the list is full, a point no better than the current third is skipped.
            if (count >= SameRoomCandidateCount && score >= SameRoomBestScore[slot]) continue;
            if (count < SameRoomCandidateCount) count++;
            // Worse entries move down one slot until the new score sits in order, so index 0
            // always holds the lowest score.
            while (slot > 0 && SameRoomBestScore[slot - 1] > score)
            {
                SameRoomBest[slot] = SameRoomBest[slot - 1];
                SameRoomBestScore[slot] = SameRoomBestScore[slot - 1];
                slot--;
            }
            SameRoomBest[slot] = levelPoint;
            SameRoomBestScore[slot] = score;
        }
        // Candidates are tested best first, and the first one with a complete path wins.
        for (int i = 0; i < count; i++)
        {
            tried++;
            if (TryGetPath(gameEnemy, SameRoomBest[i].transform.position, out Vector3 end, out bool complete) && complete)
            {
                point = end;
                return true;
            }
        }
        return false;
    }

    // A body hanging well below its agent: while airborne the follow is disabled so it is not
    // pulled up a wall; when grounded far below, the agent is moved down to the body's floor.
    public bool PreventWallCling(EnemyTemplateBehaviour enemy)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        try
        {
            // Vertical gap measured from the agent's y plus 0.743 down to the body's y: agent at
            // 10 and body at 7 gives about 3.74, which passes both the resync and the falling
            // threshold.
            float drop = ge.transform.position.y + 0.743f - body.transform.position.y;
            bool grounded = ge.HasGrounded && ge.Grounded != null && ge.Grounded.grounded;
            if (grounded && drop >= ResyncBelowAgentThreshold && Time.time >= _resyncCooldownUntil)
            {
                // The cooldown is set before the raycast, so a failed attempt also waits a second.
                _resyncCooldownUntil = Time.time + 1f;
                // The floor is found with a 10 m ray from just above the body; when it misses, the
                // body position itself is used.
                var floor = Physics.Raycast(body.transform.position + Vector3.up * 0.1f, Vector3.down, out var floorHit, 10f,
                        LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision"))
                    ? floorHit.point
                    : body.transform.position;
                // The agent is moved only when the navmesh near the floor is more than 1 m below
                // the agent, so a small difference does not move it.
                if (ge.HasNavMeshAgent && NavMesh.SamplePosition(floor, out var navHit, ResyncSampleRadius, NavMesh.AllAreas)
                    && navHit.position.y < ge.transform.position.y - 1f)
                {
                    ge.NavMeshAgent.AgentMove(floor);
                    ModLog.Debug(() => $"[Game] landed {drop:F1}m below agent -> agent moved to body floor");
                }
            }
            // Grounded or close enough counts as not falling; the log flag is reset so the next
            // fall is logged again.
            if (drop < FallBelowAgentThreshold || grounded)
            {
                _fallingLogged = false;
                return false;
            }
            // Both windows are short and are renewed on each call while the body keeps falling.
            body.DisableFollowPosition(0.2f, 5f);
            if (ge.HasJump && ge.Jump != null) ge.Jump.StuckDisable(0.3f);
            if (!_fallingLogged)
            {
                _fallingLogged = true;
                ModLog.Debug(() => $"[Game] falling (body {drop:F1}m below agent) -> follow disabled");
            }
            return true;
        }
        catch (Exception ex) { ModLog.WarnThrottled("PreventWallCling", "[Game] PreventWallCling failed: " + ex.Message); return false; }
    }

    // Lifts the body over a step in front of it (toward the agent). A higher step is only taken
    // when the agent's path rises ahead and the step top lies on the navmesh.
    public bool TryClimbStep(EnemyTemplateBehaviour enemy, float maxStepHeight, float liftScale, out float stepHeight)
    {
        stepHeight = 0f;
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (maxStepHeight <= 0f || ge == null || body == null || !SemiFunc.IsMasterClientOrSingleplayer()
            || Time.time < _stepClimbCooldownUntil) return false;
        try
        {
            var rb = body.rb;
            // Stunned or jumping bodies are left to the game's own movement.
            if (rb == null || rb.isKinematic || ge.IsStunned() || (ge.HasJump && ge.Jump != null && ge.Jump.jumping)) return false;
            bool grounded = ge.HasGrounded && ge.Grounded != null && ge.Grounded.grounded;
            if (!grounded) return false;
            // The step is looked for toward the agent, which the body should be following; under
            // 0.3 m apart there is no clear direction.
            var toAgent = ge.transform.position - body.transform.position;
            toAgent.y = 0f;
            if (toAgent.magnitude < 0.3f) return false;
            var dir = toAgent.normalized;
            var velocity = rb.linearVelocity;
            // Example: moving toward the agent at 1.5 m/s is more than 1.2, so the body is not
            // blocked and no step is climbed.
            if (Vector3.Dot(new Vector3(velocity.x, 0f, velocity.z), dir) > StepBlockedSpeed) return false; // still moving freely
            if (!TryGetBodyBounds(body, out var bounds)) return false;
            float bottom = bounds.min.y;
            // The larger horizontal extent is used as the radius, so the probe reaches past the
            // body's widest side.
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            float probeLength = radius + StepProbeExtra;
            var centerXZ = new Vector3(bounds.center.x, 0f, bounds.center.z);
            int mask = LayerMask.GetMask("Default");
            // The riser ray starts 0.06 m above the body's lowest point, so the floor under the
            // body does not count.
            var riserOrigin = centerXZ + Vector3.up * (bottom + 0.06f);
            // A hit that faces up too much (normal y above 0.7) is a slope, not a step.
            if (!RaycastIgnoringSelf(riserOrigin, dir, probeLength, mask, rb, out var riser) || riser.normal.y > StepRiserMaxNormalY)
                return false;
            float forwardPush = StepForwardPush;
            // First attempt uses the caller's height limit with the normal push.
            if (!TryMeasureStep(rb, centerXZ, bottom, dir, mask, riser, maxStepHeight, out var top, out float height))
            {
                // The second, higher attempt needs all of these: the caller's limit below 0.9, a
                // path rising ahead, a step that measures above the caller's limit but within 0.9,
                // and a top on the navmesh.
                if (StepClimbPathMaxHeight <= maxStepHeight || !PathRisesAhead(ge, centerXZ, bottom)
                    || !TryMeasureStep(rb, centerXZ, bottom, dir, mask, riser, StepClimbPathMaxHeight, out top, out height)
                    || height <= maxStepHeight || !IsOnNavMeshTop(top.point))
                    return false;
                liftScale = Mathf.Clamp(liftScale, StepClimbPathMinLift, StepClimbPathMaxLift);
                forwardPush = StepClimbPathForwardPush;
            }
            // The game's custom gravity is added as an acceleration (force over mass, mass at
            // least 0.1) on top of world gravity when the body uses it.
            float gravity = Physics.gravity.magnitude
                + (body.gravity && body.customGravity > 0f ? body.customGravity / Mathf.Max(0.1f, rb.mass) : 0f);
            // Launch speed to rise the step height plus 0.06 m: with g = 9.81 and a 0.3 m step,
            // sqrt(2 * 9.81 * 0.36) is about 2.66 m/s, then scaled by at least 1.
            float lift = Mathf.Sqrt(2f * gravity * (height + 0.06f)) * Mathf.Max(1f, liftScale);
            // The push toward the agent is added to the current horizontal velocity, and the
            // vertical part only rises.
            rb.linearVelocity = new Vector3(velocity.x + dir.x * forwardPush, Mathf.Max(velocity.y, lift),
                velocity.z + dir.z * forwardPush);
            // The game's stuck jump is held off briefly so it does not fire during the climb.
            if (ge.HasJump && ge.Jump != null) ge.Jump.StuckDisable(0.5f);
            // Scaled lifts wait 0.45 s before the next climb, unscaled ones 0.25 s.
            _stepClimbCooldownUntil = Time.time + (liftScale > 1.01f ? 0.45f : 0.25f);
            stepHeight = height;
            return true;
        }
        catch (Exception ex) { ModLog.WarnThrottled("TryClimbStep", "[Game] TryClimbStep failed: " + ex.Message); return false; }
    }

    private bool TryMeasureStep(Rigidbody rb, Vector3 centerXZ, float bottom, Vector3 dir, int mask, RaycastHit riser,
        float maxHeight, out RaycastHit top, out float height)
    {
        height = 0f;
        top = default;
        // The forward ray runs 0.05 m above the highest allowed top; a hit there means the
        // obstacle is taller than maxHeight.
        var origin = centerXZ + Vector3.up * (bottom + maxHeight + 0.05f);
        if (RaycastIgnoringSelf(origin, dir, riser.distance + 0.12f, mask, rb, out _)) return false; // blocked above the step
        // The downward ray starts 0.12 m past the riser, so it lands on the step's top surface.
        var downOrigin = origin + dir * (riser.distance + 0.12f);
        if (!RaycastIgnoringSelf(downOrigin, Vector3.down, maxHeight + 0.1f, mask, rb, out top) || top.normal.y < StepRiserMaxNormalY)
            return false;
        height = top.point.y - bottom;
        // Example: bottom at 0 and top at 0.25 gives 0.25, which passes when maxHeight is at least
        // 0.25; rises under 0.04 m are not treated as steps.
        return height >= 0.04f && height <= maxHeight;
    }

    private bool PathRisesAhead(Enemy gameEnemy, Vector3 centerXZ, float bottom)
    {
        var agent = gameEnemy.NavMeshAgent != null ? gameEnemy.NavMeshAgent.Agent : null;
        // Without an active agent on the navmesh that has a path, the path cannot be said to rise.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.hasPath) return false;
        var corners = agent.path.corners;
        if (corners.Length == 0) return false;
        // Horizontal distance already covered before reaching the first corner.
        float travelled = Horizontal(corners[0] - centerXZ).magnitude;
        if (corners[0].y - bottom >= StepClimbPathRise) return true;
        for (int i = 1; i < corners.Length && travelled < StepClimbPathLookAhead; i++)
        {
            var from = corners[i - 1];
            var to = corners[i];
            float segment = Horizontal(to - from).magnitude;
            float y = to.y;
            // A segment that crosses the 2 m look-ahead is cut there: travelled 1.5 with a 1 m
            // segment gives t = 0.5, the height halfway along it.
            if (travelled + segment > StepClimbPathLookAhead)
            {
                float t = segment > 0.0001f ? (StepClimbPathLookAhead - travelled) / segment : 1f;
                y = Mathf.Lerp(from.y, to.y, t);
            }
            // A rise of 0.3 m above the body's bottom anywhere within the look-ahead is enough.
            if (y - bottom >= StepClimbPathRise) return true;
            travelled += segment;
        }
        return false;
    }

    private static bool IsOnNavMeshTop(Vector3 point)
    {
        // The top must be within 0.3 m of navmesh and at most 0.15 m off it in height, so a ledge
        // above a walkable floor does not count.
        return NavMesh.SamplePosition(point, out var hit, StepClimbPathSampleRadius, NavMesh.AllAreas)
            && Mathf.Abs(hit.position.y - point.y) <= StepClimbPathTopTolerance;
    }

    private static Vector3 Horizontal(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    private Transform? FollowTarget(EnemyTemplateBehaviour enemy)
    {
        // The follow target is captured once; if the body has none yet, later calls keep trying.
        if (!_followCaptured)
        {
            var body = Body(enemy);
            if (body != null && body.followTarget != null)
            {
                _followTarget = body.followTarget;
                // Its local position at capture is the base that SetBodyFollowPoint(null) and
                // GetDefaultFollowPoint return to.
                _followBaseLocal = _followTarget.localPosition;
                _followCaptured = true;
            }
        }
        return _followTarget;
    }

    // Moves the body's follow target to a world point, or back to its original local position (null).
    public void SetBodyFollowPoint(EnemyTemplateBehaviour enemy, Vector3? worldPoint)
    {
        if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            var target = FollowTarget(enemy);
            if (target == null) return;
            if (worldPoint.HasValue)
            {
                target.position = worldPoint.Value;
                // WarpDisable is called for 0.3 s so the body travels toward the moved point
                // instead of jumping to it.
                Body(enemy)?.WarpDisable(0.3f);
            }
            else
            {
                // Null puts the follow target back at the base position captured on first use.
                target.localPosition = _followBaseLocal;
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("SetBodyFollowPoint", "[Game] SetBodyFollowPoint failed: " + ex.Message); }
    }

    public Vector3 GetDefaultFollowPoint(EnemyTemplateBehaviour enemy)
    {
        var target = FollowTarget(enemy);
        // Without a follow target, the enemy transform stands in for the default point.
        if (target == null) return enemy.transform.position;
        // The stored local base is turned into world space through the current parent; without a
        // parent it is already in world space.
        return target.parent != null ? target.parent.TransformPoint(_followBaseLocal) : _followBaseLocal;
    }

    // Projects a point to the navmesh under it: floor raycast first, then a plain navmesh sample.
    private static bool TryProjectToNavMesh(Vector3 point, out Vector3 onNav)
    {
        onNav = point;
        // The floor is searched up to 30 m below on three layers, then navmesh within 1.5 m of the
        // floor hit; only if that fails is the point sampled directly within 3 m.
        if (Physics.Raycast(point + Vector3.up * 0.1f, Vector3.down, out var floorHit,
                30f, LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision"),
                QueryTriggerInteraction.Ignore)
            && NavMesh.SamplePosition(floorHit.point, out var onFloor, 1.5f, NavMesh.AllAreas))
        {
            onNav = onFloor.position;
            return true;
        }
        if (NavMesh.SamplePosition(point, out var hit, NavMeshSampleRadius, NavMesh.AllAreas))
        {
            onNav = hit.position;
            return true;
        }
        return false;
    }

    public bool TryGetPathCorners(EnemyTemplateBehaviour enemy, Vector3 destination, List<Vector3> corners)
    {
        // Cleared first, so every false return leaves the list empty.
        corners.Clear();
        var body = Body(enemy);
        if (body == null || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        try
        {
            if (!TryProjectToNavMesh(body.transform.position, out var from)
                || !TryProjectToNavMesh(destination, out var to)
                || !NavMesh.CalculatePath(from, to, NavMesh.AllAreas, _cornerPathBuffer)
                || _cornerPathBuffer.corners.Length < 2)
                return false;
            // Corners are copied, so the buffer can be reused on the next call.
            corners.AddRange(_cornerPathBuffer.corners);
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "[Game] TryGetPathCorners failed: " + ex.Message);
            return false;
        }
    }

    public void TeleportBodyToAgent(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        if (body == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // Stuck counters are reset after the move so the new position is not judged by the old
            // one.
            body.Teleport();
            body.StuckReset();
        }
        catch (Exception ex) { ModLog.WarnThrottled("TeleportBodyToAgent", "[Game] TeleportBodyToAgent failed: " + ex.Message); }
    }

    // Teleports the enemy to a free LevelPoint within the given distance range from the players.
    public bool TryRelocate(EnemyTemplateBehaviour enemy, float minDistance, float maxDistance, out Vector3 destination)
    {
        destination = Vector3.zero;
        var ge = GameEnemy(enemy);
        // Not before the enemy has used its first spawn point.
        if (ge == null || !SemiFunc.IsMasterClientOrSingleplayer() || ge.EnemyParent == null || !ge.EnemyParent.firstSpawnPointUsed)
            return false;
        try
        {
            List<LevelPoint>? candidates = null;
            // Once all extraction points are complete, the query with the last argument true is
            // tried first, and the false query only if it returns nothing.
            if (RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted)
                candidates = SemiFunc.LevelPointsGetPlayerDistance(ge.transform.position, minDistance, maxDistance, true);
            if (candidates == null || candidates.Count == 0)
                candidates = SemiFunc.LevelPointsGetPlayerDistance(ge.transform.position, minDistance, maxDistance, false);
            if (candidates == null || candidates.Count == 0) return false;
            // Up to six random picks; each tried point is removed so it cannot be picked again.
            for (int i = 0; i < RelocateAttempts && candidates.Count > 0; i++)
            {
                int index = UnityEngine.Random.Range(0, candidates.Count);
                var levelPoint = candidates[index];
                candidates.RemoveAt(index);
                if (levelPoint == null) continue;
                var position = levelPoint.transform.position;
                // With a rigidbody, a bounding-box check of the enemy at the new position; without
                // one, a 1 m sphere check.
                bool blocked = ge.HasRigidbody
                    ? SemiFunc.EnemyPhysObjectBoundingBoxCheck(ge.transform.position, position, ge.Rigidbody.rb, false, 1.2f)
                    : SemiFunc.EnemyPhysObjectSphereCheck(position, 1f);
                if (blocked) continue;
                // The game's own teleport moves the enemy so its usual teleport handling runs.
                ge.EnemyTeleported(position);
                destination = position;
                return true;
            }
        }
        catch (Exception ex) { ModLog.Warn("[Game] TryRelocate failed: " + ex.Message); }
        return false;
    }

    public void SetBodyGravity(EnemyTemplateBehaviour enemy, bool gravity)
    {
        var body = Body(enemy);
        if (body != null) body.gravity = gravity;
    }

    public PlayerAvatar? GetPlayerAvatar(ITarget target)
    {
        return target is PlayerTarget p ? p.Avatar : null;
    }

    public bool TryGetLookUnderPoint(EnemyTemplateBehaviour enemy, ITarget target, out Vector3 point)
    {
        point = default;
        var ge = GameEnemy(enemy);
        if (ge == null || !ge.HasNavMeshAgent) return false;
        if (!(target is PlayerTarget p) || p.Avatar == null) return false;
        try
        {
            // The game decides whether the enemy should look under something for this player; the
            // point is the player's last navmesh position.
            if (!SemiFunc.EnemyLookUnderCondition(ge, 1f, 0f, p.Avatar)) return false;
            point = p.Avatar.LastNavmeshPosition;
            return true;
        }
        catch (Exception ex) { ModLog.WarnThrottled("TryGetLookUnderPoint", "[Game] TryGetLookUnderPoint failed: " + ex.Message); return false; }
    }

    public void KeepAgentUnderBody(EnemyTemplateBehaviour enemy, float speed, float warpDistance)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (ge == null || body == null || !ge.HasNavMeshAgent || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        try
        {
            // Nothing changes when the body cannot be projected to the navmesh.
            if (!TryProjectToNavMesh(body.transform.position, out var onNav)) return;
            var offset = onNav - ge.transform.position;
            float horizontal = new Vector2(offset.x, offset.z).magnitude;
            // Example with warpDistance 2: a 2.5 m horizontal gap or a height gap over 1.5 m warps
            // the agent; smaller gaps leave it walking.
            if (horizontal > warpDistance || Mathf.Abs(offset.y) > 1.5f)
                ge.NavMeshAgent.Warp(onNav, true);
            // The destination is set every call, warp or not, so the agent keeps heading to the
            // point under the body.
            ge.NavMeshAgent.SetDestination(onNav);
            // Same override as WalkTo: acceleration three times the speed for 0.25 s.
            if (speed > 0f) ge.NavMeshAgent.OverrideAgent(speed, speed * 3f, 0.25f);
        }
        catch (Exception ex) { ModLog.WarnThrottled("KeepAgentUnderBody", "[Game] KeepAgentUnderBody failed: " + ex.Message); }
    }

    // Stops the agent when it runs more than maxLead ahead of a still-moving body.
    public bool KeepAgentNearBody(EnemyTemplateBehaviour enemy, float maxLead)
    {
        var ge = GameEnemy(enemy);
        var body = Body(enemy);
        if (maxLead <= 0f || ge == null || body == null || !ge.HasNavMeshAgent || !SemiFunc.IsMasterClientOrSingleplayer())
            return false;
        try
        {
            // A body that has not moved for over 1.5 s no longer holds the agent back.
            if (body.notMovingTimer > LeashReleaseStuckSeconds) return false;
            var lead = ge.transform.position - body.transform.position;
            lead.y = 0f;
            if (lead.magnitude > maxLead)
            {
                // The agent is stopped for 0.1 s, so the call must repeat while the lead lasts.
                ge.NavMeshAgent.Stop(0.1f);
                return true;
            }
        }
        catch (Exception ex) { ModLog.WarnThrottled("KeepAgentNearBody", "[Game] KeepAgentNearBody failed: " + ex.Message); }
        return false;
    }

    // Scales and sinks the enemy's mesh (EnemyHealth.meshParent) by a 0..1 presence amount.
    public void SetVisualPresence(EnemyTemplateBehaviour enemy, float amount, float sinkDepth)
    {
        if (enemy == null) return;
        try
        {
            if (!_presenceResolved)
            {
                _presenceResolved = true;
                // Only the EnemyHealth on the template object itself is used, and the lookup is
                // done once even when it fails.
                var health = enemy.GetComponent<EnemyHealth>();
                _presenceMesh = health != null ? health.meshParent : null;
                if (_presenceMesh != null)
                {
                    _presenceBaseScale = _presenceMesh.localScale;
                    _presenceBasePosition = _presenceMesh.localPosition;
                }
                else
                {
                    ModLog.WarnOnce("SetVisualPresence.MeshParent", "[Game] SetVisualPresence: EnemyHealth.meshParent is not set");
                }
            }
            if (_presenceMesh == null) return;
            float presence = Mathf.Clamp01(amount);
            // Unchanged amounts are skipped, so calling this every frame only writes when the
            // value moves.
            if (Mathf.Approximately(presence, _presenceLast)) return;
            _presenceLast = presence;
            // Smoothstep easing: 0.5 stays 0.5, while 0.25 becomes 0.15625.
            float eased = presence * presence * (3f - 2f * presence);
            // Scale never goes fully to zero.
            _presenceMesh.localScale = _presenceBaseScale * Mathf.Max(0.0001f, eased);
            // At presence 0 the mesh sits sinkDepth below its base; at 1 it is back at the base.
            _presenceMesh.localPosition = _presenceBasePosition + Vector3.down * ((1f - eased) * sinkDepth);
        }
        catch (Exception ex) { ModLog.WarnThrottled("SetVisualPresence", "[Game] SetVisualPresence failed: " + ex.Message); }
    }

    public bool PlayEnemyParticle(EnemyTemplateBehaviour enemy, string name)
    {
        if (enemy == null || string.IsNullOrEmpty(name)) return false;
        try
        {
            // Searched under EnemyParent when there is one, so effect nodes outside the body are
            // found.
            var t = TransformSearch.FindDeep(EnemyRoot(enemy), name);
            var ps = t != null ? t.GetComponent<ParticleSystem>() : null;
            if (ps == null) return false;
            // Play(true) also starts child particle systems.
            ps.Play(true);
            return true;
        }
        catch (Exception ex) { ModLog.WarnThrottled("PlayEnemyParticle", "[Game] PlayEnemyParticle(" + name + ") failed: " + ex.Message); return false; }
    }

    private bool TryGetBodyBounds(EnemyRigidbody body, out Bounds bounds)
    {
        bounds = default;
        if (!_bodyCollidersResolved)
        {
            _bodyCollidersResolved = true;
            // Collected once, including inactive children, and trigger colliders are left out.
            foreach (var collider in body.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.isTrigger) _bodyColliders.Add(collider);
            }
        }
        bool found = false;
        foreach (var collider in _bodyColliders)
        {
            // Disabled or inactive colliders are skipped on each call, so the bounds follow the
            // current shape.
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        return found;
    }

    private static bool RaycastIgnoringSelf(Vector3 origin, Vector3 direction, float distance, int mask, Rigidbody self, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        // RaycastAll returns hits in no set order, so the nearest hit that is not on the body is
        // found by hand.
        foreach (var hit in Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.collider.attachedRigidbody == self) continue;
            if (!found || hit.distance < nearest.distance)
            {
                nearest = hit;
                found = true;
            }
        }
        return found;
    }

    public Transform? GetBodyTransform(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        return body != null ? body.transform : null;
    }

    // A player-only HurtCollider on the target object (a trigger sphere is added when it has no collider).
    public Behaviour? SetupPlayerHurtCollider(EnemyTemplateBehaviour enemy, GameObject target, int damage, float cooldownSeconds)
    {
        if (target == null) return null;
        try
        {
            var hurt = target.GetComponent<HurtCollider>();
            if (hurt == null)
            {
                // A 0.5 m trigger sphere is added only when the object has neither a sphere nor a
                // box collider.
                if (target.GetComponent<SphereCollider>() == null && target.GetComponent<BoxCollider>() == null)
                {
                    var sphere = target.AddComponent<SphereCollider>();
                    sphere.radius = 0.5f;
                    sphere.isTrigger = true;
                }
                hurt = target.AddComponent<HurtCollider>();
            }
            // Player damage only: no kill, no force, no tumble, and no physics-object or enemy
            // effects.
            hurt.playerLogic = true;
            hurt.playerKill = false;
            hurt.playerDamage = System.Math.Max(0, damage);
            // The cooldown is at least 0.05 s and the damage at least 0.
            hurt.playerDamageCooldown = System.Math.Max(0.05f, cooldownSeconds);
            hurt.playerRayCast = false;
            hurt.playerHitForce = 0f;
            hurt.playerTumbleForce = 0f;
            hurt.playerTumbleTorque = 0f;
            hurt.playerTumbleTime = 0f;
            // Set through Harmony reflection; when the field does not exist nothing is written.
            AccessTools.Field(typeof(HurtCollider), "playerStunTime")?.SetValue(hurt, 0f);
            hurt.playerTumbleImpactHurtTime = 0f;
            hurt.playerTumbleEnemyHurtDisableTime = 0f;
            hurt.physLogic = false;
            hurt.enemyLogic = false;
            hurt.deathPit = false;
            hurt.hasTimer = false;
            // The hurt collider is tied to this enemy's game component, which may be null.
            hurt.enemyHost = GameEnemy(enemy);
            return hurt;
        }
        catch (Exception ex) { ModLog.Warn("[Game] SetupPlayerHurtCollider failed: " + ex.Message); return null; }
    }

    public void SetPlayerHurtDamage(Behaviour hurtCollider, int damage)
    {
        // Anything other than a HurtCollider is ignored.
        var hurt = hurtCollider as HurtCollider;
        if (hurt != null) hurt.playerDamage = System.Math.Max(0, damage);
    }

    // Charges every unfull battery in range, splitting the charge rate among them.
    public int ChargeBatteriesInRange(GameObject charger, Vector3 center, float radius, float chargeMultiplier)
    {
        if (charger == null || !SemiFunc.IsMasterClientOrSingleplayer()) return 0;
        try
        {
            _chargeTargets.Clear();
            // Every grabbable object within the radius is checked for a battery.
            foreach (var physObject in SemiFunc.PhysGrabObjectGetAllWithinRange(radius, center, false, default(LayerMask), null))
            {
                if (physObject == null) continue;
                var battery = physObject.GetComponent<ItemBattery>();
                // Only batteries below 100, not marked uncharged, and not already listed.
                if (battery != null && battery.batteryLife < 100f && !battery.isUnchargable && !_chargeTargets.Contains(battery))
                    _chargeTargets.Add(battery);
            }
            if (_chargeTargets.Count == 0) return 0;
            // The rate is split evenly: two batteries with a multiplier of 1 each get half of
            // BatteryGetChargeRate(3).
            float rate = SemiFunc.BatteryGetChargeRate(3) * chargeMultiplier / _chargeTargets.Count;
            foreach (var battery in _chargeTargets)
                battery.ChargeBattery(charger, rate);
            // The number of batteries charged this call.
            return _chargeTargets.Count;
        }
        catch (Exception ex) { ModLog.WarnThrottled("ChargeBatteriesInRange", "[Game] ChargeBatteriesInRange failed: " + ex.Message); return 0; }
    }

    public AudioSource? FindLoopAudioSource(EnemyTemplateBehaviour enemy)
    {
        var body = Body(enemy);
        if (body == null) return null;
        // Searched only under the body, not under EnemyParent.
        var t = TransformSearch.FindDeep(body.transform, LoopAudioSourceName);
        return t != null ? t.GetComponent<AudioSource>() : null;
    }

    // Spins the visual around its smoothed up axis; a spinning top wobbles less the faster it
    // spins, a stunned one follows the body's tilt.
    public void SpinVisual(EnemyTemplateBehaviour enemy, float degreesThisFrame)
    {
        if (enemy == null) return;
        try
        {
            var visual = ResolveVisualTransform(enemy);
            if (visual == null) return;
            // The yaw is wrapped so it does not grow without end over long sessions.
            _spinYaw = Mathf.Repeat(_spinYaw + degreesThisFrame, 360f);
            var parent = visual.parent;
            if (parent == null)
            {
                // Without a parent there is no tilt reference, so the visual just turns around
                // world up.
                visual.Rotate(Vector3.up, degreesThisFrame, Space.World);
                return;
            }
            float dt = Time.deltaTime;
            bool stunned = IsStunned(enemy);
            Vector3 targetUp;
            if (stunned)
            {
                // Stunned, the visual follows the body's real tilt.
                targetUp = parent.up;
            }
            else
            {
                // Frame degrees turned into degrees per second; a zero frame time gives zero
                // speed.
                float spinSpeed = dt > 0f ? degreesThisFrame / dt : 0f;
                // Example: 1080 degrees per second gives stability (1080 - 720) / (1440 - 720) =
                // 0.5, so the wobble is halfway from 4 to 0.5 degrees, 2.25.
                float stability = Mathf.InverseLerp(WobbleBaseSpin, WobbleStableSpin, spinSpeed);
                float wobbleDegrees = Mathf.Lerp(WobbleMaxDegrees, WobbleMinDegrees, stability);
                // The phase circles at 1.2 Hz and is wrapped to one turn.
                _wobblePhase = Mathf.Repeat(_wobblePhase + dt * WobbleHz * Mathf.PI * 2f, Mathf.PI * 2f);
                // Adding a horizontal vector of length tan(angle) to world up and normalising
                // tilts it by exactly that angle.
                float lean = Mathf.Tan(wobbleDegrees * Mathf.Deg2Rad);
                targetUp = (Vector3.up + new Vector3(Mathf.Sin(_wobblePhase) * lean, 0f, Mathf.Cos(_wobblePhase) * lean)).normalized;
            }
            if (!_visualUpInitialized)
            {
                // The first frame snaps to the target, so the visual does not swing in from world
                // up.
                _visualUp = targetUp;
                _visualUpInitialized = true;
            }
            float followRate = stunned ? TiltFollowRateStunned : TiltFollowRateRecover;
            // The exponential blend keeps the smoothing speed the same at any frame rate.
            float blend = 1f - Mathf.Exp(-followRate * dt);
            _visualUp = Vector3.Slerp(_visualUp, targetUp, blend).normalized;
            // The parent's rotation is tilted so its up matches the smoothed up, then the spin is
            // applied around that axis.
            var upright = Quaternion.FromToRotation(parent.up, _visualUp) * parent.rotation;
            visual.rotation = Quaternion.AngleAxis(_spinYaw, _visualUp) * upright;
            // The children are posed after the visual, so they use this frame's rotation and
            // _visualUp.
            AnimateShides(visual, dt > 0f ? degreesThisFrame / dt : 0f, dt);
        }
        catch (Exception ex) { ModLog.WarnThrottled("SpinVisual", "[Game] SpinVisual failed: " + ex.Message); }
    }

    // The paper streamers flare outward with spin speed and flutter a little.
    private void AnimateShides(Transform visual, float spinSpeedDegPerSec, float dt)
    {
        if (!_shidesResolved)
        {
            _shidesResolved = true;
            // Children are searched once, inactive ones included; the prefix match ignores case
            // and the visual itself is excluded.
            foreach (var t in visual.GetComponentsInChildren<Transform>(true))
            {
                if (t != visual && t.name.StartsWith(ShideNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    _shides.Add(t);
                    _shideBaseLocalRotations.Add(t.localRotation);
                    _shideLocalHang.Add(ResolveShideHangDirection(t));
                }
            }
            ModLog.Debug(() => $"[Game] shide count = {_shides.Count}");
        }
        if (_shides.Count == 0) return;
        float spin = Mathf.Abs(spinSpeedDegPerSec);
        // The flare grows with the square of the speed fraction: 900 degrees per second gives 0.5,
        // squared 0.25, so 15 + 35 * 0.25 = 23.75 degrees.
        float flareAmount = Mathf.InverseLerp(ShideFlareMinSpin, ShideFlareMaxSpin, spin);
        float targetFlare = Mathf.Lerp(ShideRestDegrees, ShideFlareMaxDegrees, flareAmount * flareAmount);
        _shideFlare = Mathf.Lerp(_shideFlare, targetFlare, 1f - Mathf.Exp(-ShideFlareFollowRate * dt));
        // Flutter grows linearly from 0 at rest to 8 degrees at 1440 degrees per second.
        float flutter = ShideFlutterMaxDegrees * Mathf.InverseLerp(0f, ShideFlareMaxSpin, spin);
        float time = Time.time;
        var up = _visualUp;
        for (int i = 0; i < _shides.Count; i++)
        {
            var shide = _shides[i];
            if (shide == null) continue;
            // The base world rotation is rebuilt from the stored local one each frame, so earlier
            // poses do not pile up.
            var baseRotation = shide.parent != null
                ? shide.parent.rotation * _shideBaseLocalRotations[i]
                : _shideBaseLocalRotations[i];
            // Outward direction from the visual's centre, flattened onto the plane of the current
            // up axis.
            var radial = Vector3.ProjectOnPlane(shide.position - visual.position, up);
            if (radial.sqrMagnitude < 1e-6f)
            {
                // A child on the spin axis has no outward direction and keeps its base rotation.
                shide.rotation = baseRotation;
                continue;
            }
            radial.Normalize();
            var axis = Vector3.Cross(radial, up);
            float wave = Mathf.Sin(time * ShideFlutterHz * Mathf.PI * 2f + i * ShidePhaseStep) * flutter;
            // Turning straight down around radial cross up swings the hang direction outward along
            // radial by the flare plus flutter angle.
            var hang = Quaternion.AngleAxis(_shideFlare + wave, axis) * Vector3.down;
            // The mesh's own hang direction in world space; the rotation turns it onto the target
            // direction.
            var currentHang = baseRotation * _shideLocalHang[i];
            shide.rotation = Quaternion.FromToRotation(currentHang, hang) * baseRotation;
        }
    }

    private static Vector3 ResolveShideHangDirection(Transform shide)
    {
        var filter = shide.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
        {
            var center = filter.sharedMesh.bounds.center;
            // Uses the direction from the pivot to the mesh bounds centre; a centred mesh or no
            // mesh falls back to straight down.
            if (center.sqrMagnitude > 1e-8f) return center.normalized;
        }
        return Vector3.down;
    }

    public Transform? GetSpinVisualTransform(EnemyTemplateBehaviour enemy)
    {
        return enemy != null ? ResolveVisualTransform(enemy) : null;
    }

    private Transform? ResolveVisualTransform(EnemyTemplateBehaviour enemy)
    {
        // Found once; a visual created later is not looked for again.
        if (_cachedVisual != null) return _cachedVisual;
        var searchRoot = EnemyRoot(enemy);
        var visual = TransformSearch.FindDeep(searchRoot, VisualObjectName);
        if (visual != null)
        {
            _cachedVisual = visual;
            // The rotation check only runs for the named visual.
            WarnIfNotUpright(visual);
            ModLog.Debug(() => $"[Game] SpinVisual target = '{visual.name}' (named visual, searchRoot='{searchRoot.name}')");
            return _cachedVisual;
        }
        // Fallback order: the first skinned mesh, then the first mesh renderer, then the search
        // root itself.
        var skinned = searchRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (skinned != null)
        {
            visual = skinned.transform;
        }
        else
        {
            var meshRenderer = searchRoot.GetComponentInChildren<MeshRenderer>(true);
            if (meshRenderer != null) visual = meshRenderer.transform;
        }
        _cachedVisual = visual != null ? visual : searchRoot;
        ModLog.Debug(() => $"[Game] SpinVisual target = '{_cachedVisual.name}' (searchRoot='{searchRoot.name}')");
        return _cachedVisual;
    }

    private static void WarnIfNotUpright(Transform visual)
    {
        // More than 1 degree from identity counts as rotated, because SpinVisual replaces the
        // world rotation and would lose it.
        float angle = Quaternion.Angle(visual.localRotation, Quaternion.identity);
        if (angle > 1f)
            ModLog.Warn($"[Game] '{visual.name}' has a non-zero imported rotation ({visual.localEulerAngles}); the model may look tilted.");
    }

    private void Resolve(EnemyTemplateBehaviour enemy)
    {
        if (enemy == null) return;
        // Each field is looked up only while it is null, so later calls can fill in parts that
        // were missing earlier.
        if (_enemy == null) _enemy = FindInOwnEnemy<Enemy>(enemy);
        if (_body == null)
        {
            // The Enemy component's own references are preferred; a search of the enemy tree is
            // the fallback.
            _body = _enemy != null && _enemy.HasRigidbody && _enemy.Rigidbody != null
                ? _enemy.Rigidbody
                : FindInOwnEnemy<EnemyRigidbody>(enemy);
        }
        if (_vision == null)
        {
            _vision = _enemy != null && _enemy.HasVision && _enemy.Vision != null
                ? _enemy.Vision
                : FindInOwnEnemy<EnemyVision>(enemy);
        }
        if (_investigate == null)
        {
            _investigate = _enemy != null && _enemy.HasStateInvestigate && _enemy.StateInvestigate != null
                ? _enemy.StateInvestigate
                : FindInOwnEnemy<EnemyStateInvestigate>(enemy);
        }
    }

    private Enemy? GameEnemy(EnemyTemplateBehaviour enemy)
    {
        // Resolve runs again on each call while the game enemy is still missing.
        if (_enemy == null) Resolve(enemy);
        return _enemy;
    }

    private EnemyRigidbody? Body(EnemyTemplateBehaviour enemy)
    {
        if (_body == null) Resolve(enemy);
        return _body;
    }

    private static Transform EnemyRoot(Component origin)
    {
        // Without an EnemyParent the component's own transform is the root.
        var parent = origin.GetComponentInParent<EnemyParent>();
        return parent != null ? parent.transform : origin.transform;
    }

    private static T? FindInOwnEnemy<T>(Component origin) where T : Component
    {
        if (origin == null) return null;
        // Parents are searched first, then the whole enemy root including inactive children.
        var found = origin.GetComponentInParent<T>();
        return found != null ? found : EnemyRoot(origin).GetComponentInChildren<T>(true);
    }

    /// <summary>
    /// Wraps a PlayerAvatar as both a chase target and a knockback target; callers unwrap it by
    /// type check.
    /// </summary>
    private sealed class PlayerTarget : ITarget, IKnockbackTarget
    {
        public PlayerTarget(PlayerAvatar avatar)
        {
            Avatar = avatar;
        }

        public PlayerAvatar Avatar { get; }

        public Vec3 Position
        {
            get
            {
                // Position is the player's vision point when there is one, otherwise the avatar's
                // transform, and zero without an avatar.
                if (Avatar != null && Avatar.PlayerVisionTarget != null && Avatar.PlayerVisionTarget.VisionTransform != null)
                    return Avatar.PlayerVisionTarget.VisionTransform.position.ToVec3();
                return Avatar != null ? Avatar.transform.position.ToVec3() : Vec3.Zero;
            }
        }
    }
}
