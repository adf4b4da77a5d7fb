/*
 * Runs the Shifter's movement: transforming between forms, escaping an interrupted transform,
 * warping out to despawn, blinking back to its path, lookout climbs and drone flight. Each
 * behaviour is a small timer-driven state machine advanced by its Update* method once per frame.
 * Host-only entry points change local state first, then send an RPC with the same arguments so
 * other clients replay the visuals. Movement intents from CmdStop, CmdWalk, CmdFace and CmdFly*
 * are only stored in fields. ApplyMovement and UpdateDroneFlight consume and clear them, so
 * callers must issue them again every frame. Drone flight picks a straight, climbing or
 * navmesh-corner aim, then steers toward it a short lead at a time, backing off when it stops
 * making progress.
 */
using PhotonView = Photon.Pun.PhotonView;
using UnityEngine;
using RallaNix.Template;
using RallaNix.Template.Logic;
using static RallaNix.Enemies.Shifter.ShifterCombatTuning;

namespace RallaNix.Enemies.Shifter
{
    public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
    {
        /// <summary>
        /// Cached root of this enemy's hierarchy, resolved on first use from ParentEnemy, or from
        /// transform.root when there is none. Unity's null check also re-resolves it after the
        /// cached transform is destroyed. DescribeTouching uses it to skip the enemy's own
        /// colliders.
        /// </summary>
        private Transform EnemyRoot
        {
            get
            {
                if (_enemyRoot == null)
                {
                    var parent = ParentEnemy;
                    _enemyRoot = parent != null ? parent.transform : transform.root;
                }
                return _enemyRoot;
            }
        }

        /// <summary>
        /// Applies the cannon state locally before broadcasting it, so the sender never waits on
        /// its own RPC and every peer runs ApplyCannon with identical arguments.
        /// </summary>
        private void SendCannon(int state, Vector3 aim, float chargeSeconds)
        {
            ApplyCannon(state, aim, chargeSeconds);
            Game.SendRpc(this, nameof(DalvirenShifterCannonRPC), false, state, aim, chargeSeconds);
        }

        /// <summary>
        /// State 0 stops aiming and charging. State 3 aims without charging. State 2 aims and
        /// restarts the charge. Any other non-zero state only updates the aim and leaves a running
        /// charge alone.
        /// </summary>
        private void ApplyCannon(int state, Vector3 aim, float chargeSeconds)
        {
            if (state == 0)
            {
                _cannonAiming = false;
                _chargeTime = -1f;
                return;
            }
            _cannonAiming = true;
            _cannonAim = aim;
            if (state == 3)
            {
                _chargeTime = -1f;
                return;
            }
            if (state == 2)
            {
                // The floor keeps the division in UpdateCannonVisual finite: a chargeSeconds of 0
                // becomes 0.05, so the charge reaches full almost at once instead of dividing by
                // zero.
                _chargeDuration = Mathf.Max(0.05f, chargeSeconds);
                _chargeTime = 0f;
                // The charge sound plays at the drone muzzle when the drone visual can provide
                // one, otherwise at the enemy's position.
                var muzzle = Position.ToUnity();
                if (semibotVisual != null && semibotVisual.Drone != null)
                {
                    semibotVisual.Drone.TryGetMuzzle(out muzzle, out _);
                }
                PlaySound(chargeSound, muzzle);
            }
        }

        /// <summary>
        /// Drives the drone's cannon aim and charge display from the fields ApplyCannon set. A
        /// _chargeTime of -1 means not charging. Otherwise it grows by dt and the charge is its
        /// fraction of _chargeDuration, clamped to 1. With a 2 s duration, the charge reads 0.5
        /// after 1 s and stays at 1 from 2 s on. Outside drone form the cannon is hidden and the
        /// charge timer does not advance.
        /// </summary>
        private void UpdateCannonVisual(float dt)
        {
            var drone = Drone;
            if (drone == null)
            {
                return;
            }
            if (_form != Form.Drone)
            {
                drone.SetCannonAim(null);
                drone.SetCannonCharge(0f);
                return;
            }
            drone.SetCannonAim(_cannonAiming ? _cannonAim : (Vector3?)null);
            var charge = 0f;
            if (_chargeTime >= 0f)
            {
                _chargeTime += dt;
                charge = Mathf.Clamp01(_chargeTime / _chargeDuration);
            }
            drone.SetCannonCharge(charge);
        }

        /// <summary>
        /// Advances the transform into drone form in three phases. First comes a one-time entry per
        /// mode. Next the enemy stands still until the visual reports settled or SettleMaxSeconds
        /// runs out. Then the transform sequence starts, is broadcast, and counts down to the form
        /// switch. A separate timeout counts down alongside as a safety net and escapes the
        /// transform if it fires first.
        /// </summary>
        private void UpdateTransform(float dt)
        {
            // The sequence length comes from the visual when it reports a positive value,
            // otherwise from the tuning default.
            var sequence = semibotVisual != null && semibotVisual.TransformSequenceSeconds > 0f
                ? semibotVisual.TransformSequenceSeconds
                : DefaultTransformSequenceSeconds;
            if (!_modeEntered)
            {
                _modeEntered = true;
                _transformStarted = false;
                _settling = true;
                _modeTimer = SettleMaxSeconds;
                SetMapOpen(false);
            }
            if (!_transformStarted)
            {
                // Stopping is re-issued every frame because movement commands only last one
                // ApplyMovement call.
                CmdStop();
                _modeTimer -= dt;
                var settled = semibotVisual == null || semibotVisual.IsSettled;
                // The transform starts as soon as either condition ends the wait, so a visual that
                // never settles delays it by at most SettleMaxSeconds.
                if (!settled && _modeTimer > 0f)
                {
                    return;
                }
                _transformStarted = true;
                _settling = false;
                _modeTimer = sequence;
                // Within this method both timers fall by the same dt each frame, so with a
                // positive extra the sequence timer normally reaches zero first.
                _transformTimeout = sequence + TransformTimeoutExtra;
                var explosionDamage = BodyExplosionDamageSetting;
                BeginTransformVisual(explosionDamage);
                Game.SendRpc(this,
                    nameof(DalvirenShifterTransformRPC),
                    false,
                    explosionDamage);
                // The log names the trigger as "hurt" when a pending hurt started the transform,
                // else "timer".
                ModLog.Debug(() => string.Format("[Shifter] transform begin ({0}, {1:F1}s, settled={2})", _hurtPending ? "hurt" : "timer", sequence, settled));
            }
            _transformTimeout -= dt;
            if (_transformTimeout <= 0f)
            {
                EscapeTransform("transform timed out");
                return;
            }
            _modeTimer -= dt;
            if (_modeTimer > 0f)
            {
                return;
            }
            // The hurt flag is cleared only once the transform completes. An escape or warp clears
            // it on its own paths.
            _hurtPending = false;
            SetForm(Form.Drone, "transform");
            // The drone engages at once only if the target was seen within LostSightSeconds.
            // Otherwise it starts idle.
            var seesTarget = _target != null && SeenWithin(LostSightSeconds);
            SetMode(seesTarget ? Mode.DroneEngage : Mode.Idle, "transform done");
        }

        /// <summary>
        /// Starts the local transform presentation. The prop sound timer is disabled (-1) until the
        /// drone's prop-startup callback arms it with a non-negative delay, so the sound follows
        /// the drone animation instead of the transform start.
        /// </summary>
        private void BeginTransformVisual(int explosionDamage)
        {
            _transformVisual = true;
            PlaySound(transformStartSound, Position.ToUnity());
            _propStartupDone = false;
            _propSoundTimer = -1f;
            var drone = Drone;
            if (drone != null)
            {
                drone.onPropStartup = () => _propSoundTimer = Mathf.Max(0f, propStartupSoundDelay);
            }
            semibotVisual?.BeginTransform(explosionDamage);
        }

        /// <summary>
        /// A warp-out using the standard respawn delay from tuning.
        /// </summary>
        private void WarpReset(string reason)
        {
            WarpOut(reason, WarpRespawnSeconds);
        }

        /// <summary>
        /// Host-only. It is ignored while an escape or warp is already running, so repeated
        /// timeouts cannot stack escapes. It drops the target and combat state, starts the hide
        /// phase locally, and tells clients to hide. The position argument is zero in this phase.
        /// </summary>
        private void EscapeTransform(string reason)
        {
            if (_escaping || _warping || !Game.IsHost())
            {
                return;
            }
            ModLog.Debug(() => "[Shifter] escape transform begin (" + reason + ")");
            _target = null;
            StopCombatState();
            _hurtPending = false;
            SetMapOpen(false);
            StartEscape();
            Game.SendRpc(this,
                nameof(DalvirenShifterEscapeRPC),
                false,
                EscapePhaseHide,
                Vector3.zero);
        }

        /// <summary>
        /// Shared by host and RPC paths. Clearing onPropStartup stops the interrupted transform's
        /// drone callback from arming a prop sound after the escape has begun.
        /// </summary>
        private void StartEscape()
        {
            _escaping = true;
            _escapeMoved = false;
            _escapeTimer = EscapeHideSeconds;
            _propSoundTimer = -1f;
            _propStartupDone = false;
            var drone = Drone;
            if (drone != null)
            {
                drone.onPropStartup = null;
            }
            semibotVisual?.InterruptTransform();
            BeginWarpFx(false, Position.ToUnity());
        }

        /// <summary>
        /// Runs the escape in two timed stages. After the hide time, the enemy relocates to a point
        /// between RelocateMinDistance and RelocateMaxDistance and appears there. After a further
        /// 0.4 s, matching the presence fade, the escape ends. If no relocation point exists, it
        /// gives up and warps out to respawn.
        /// </summary>
        private void UpdateEscape(float dt)
        {
            _escapeTimer -= dt;
            if (_escapeTimer > 0f)
            {
                return;
            }
            if (_escapeMoved)
            {
                _escaping = false;
                return;
            }
            if (!Game.TryRelocate(this, RelocateMinDistance, RelocateMaxDistance, out var dest))
            {
                ModLog.Debug(() => "[Shifter] escape transform: no relocation point; despawning instead");
                _escaping = false;
                WarpReset("no relocation point after interrupted transform");
                return;
            }
            // The relocation resets transform and stuck bookkeeping and lands the enemy in drone
            // form and Idle, so it does not retry the transform it just escaped.
            _escapeMoved = true;
            _escapeTimer = 0.4f;
            _transformStarted = false;
            _settling = false;
            ResetStuckState();
            Game.ResetStuckCounters(this);
            SetForm(Form.Drone, "escaped transform");
            SetMode(Mode.Idle, "escaped transform");
            ModLog.Debug(() => string.Format("[Shifter] escape transform -> {0}", dest));
            BeginWarpFx(true, dest);
            Game.SendRpc(this,
                nameof(DalvirenShifterEscapeRPC),
                false,
                EscapePhaseAppear,
                dest);
        }

        /// <summary>
        /// Host-only. It is ignored while a warp is already running. The respawn delay is stored
        /// here and applied only if it is positive once the despawn is requested in UpdateWarp.
        /// </summary>
        private void WarpOut(string reason, float respawnDelay)
        {
            if (_warping || !Game.IsHost())
            {
                return;
            }
            ModLog.Debug(() => "[Shifter] warp out (" + reason + ")");
            _target = null;
            StopCombatState();
            _warpRespawnDelay = respawnDelay;
            StartWarp();
            Game.SendRpc(this, nameof(DalvirenShifterWarpRPC), false);
        }

        /// <summary>
        /// Clears blink, escape and settle flags so the warp alone owns the body while it fades
        /// out.
        /// </summary>
        private void StartWarp()
        {
            _warping = true;
            _blinking = false;
            _escaping = false;
            _settling = false;
            _warpTimer = WarpSeconds;
            _warpDespawned = false;
            _warpRetried = false;
            SetMapOpen(false);
            BeginWarpFx(false, Position.ToUnity());
        }

        /// <summary>
        /// Three stages follow the fade of WarpSeconds. The first requests a despawn. The second
        /// requests it once more after WarpDespawnWaitSeconds. The third gives up after another
        /// wait and cancels the warp on every peer. So the enemy returns visible no sooner than
        /// WarpSeconds plus twice WarpDespawnWaitSeconds after starting.
        /// </summary>
        private void UpdateWarp(float dt)
        {
            _warpTimer -= dt;
            if (_warpTimer > 0f)
            {
                return;
            }
            if (!_warpDespawned)
            {
                _warpDespawned = true;
                _warpWaitTimer = WarpDespawnWaitSeconds;
                Game.RequestDespawn(this);
                if (_warpRespawnDelay > 0f)
                {
                    Game.SetRespawnDelay(this, _warpRespawnDelay);
                }
                return;
            }
            _warpWaitTimer -= dt;
            if (_warpWaitTimer > 0f)
            {
                return;
            }
            if (!_warpRetried)
            {
                _warpRetried = true;
                _warpWaitTimer = WarpDespawnWaitSeconds;
                ModLog.Warn("[Shifter] still not despawned after the warp; requesting despawn again");
                Game.RequestDespawn(this);
                return;
            }
            ModLog.Warn("[Shifter] could not despawn after the warp; returning to idle");
            CancelWarp();
            Game.SendRpc(this, nameof(DalvirenShifterWarpCancelRPC), false);
        }

        /// <summary>
        /// Undoes a warp that could not despawn. The enemy fades back in where it stands, and any
        /// running transform visual is interrupted. On the host the despawn request is withdrawn
        /// and the mode returns to Idle. A transform cut off this way is finished as drone form.
        /// </summary>
        private void CancelWarp()
        {
            _warping = false;
            _warpDespawned = false;
            _warpRetried = false;
            _warpRespawnDelay = 0f;
            // Captured before clearing, because both the visual interrupt and the host-side form
            // change depend on it.
            var inTransformVisual = _transformVisual;
            _transformVisual = false;
            if (inTransformVisual)
            {
                semibotVisual?.InterruptTransform();
            }
            BeginWarpFx(true, Position.ToUnity());
            if (Game.IsHost())
            {
                Game.CancelDespawnRequest(this);
                if (inTransformVisual)
                {
                    _hurtPending = false;
                    SetForm(Form.Drone, "transform interrupted, warp could not despawn");
                }
                SetMode(Mode.Idle, "warp could not despawn");
            }
        }

        /// <summary>
        /// Host-only. It returns true only when a blink actually started. It refuses while warping
        /// or already blinking, and when the default follow point lies closer than
        /// BlinkMinDistance, since a blink that short would only replay the effect.
        /// </summary>
        private bool BlinkToPath(string reason)
        {
            if (_warping || _blinking || !Game.IsHost())
            {
                return false;
            }
            ReleaseFlight();
            var dest = Game.GetDefaultFollowPoint(this);
            if ((dest - Position.ToUnity()).magnitude < BlinkMinDistance)
            {
                return false;
            }
            ModLog.Debug(() => string.Format("[Shifter] blink to path ({0}) {1} -> {2} (t since enable={3:F2}s)", reason, Position, dest, Time.time - _enableTime));
            StartBlink(dest);
            Game.SendRpc(this,
                nameof(DalvirenShifterBlinkRPC),
                false,
                dest);
            return true;
        }

        /// <summary>
        /// Starts the 0.4 s fade-out half of a blink. UpdateBlink performs the move and the 0.4 s
        /// fade-in.
        /// </summary>
        private void StartBlink(Vector3 dest)
        {
            _blinking = true;
            _blinkTimer = 0.4f;
            _blinkMoved = false;
            _blinkDest = dest;
            BeginWarpFx(false, Position.ToUnity());
        }

        /// <summary>
        /// At the midpoint of a blink, the host moves the body onto its agent and clears stuck
        /// counters. Every peer plays the appear effect at the destination it was given. The whole
        /// blink takes 0.8 s.
        /// </summary>
        private void UpdateBlink(float dt)
        {
            _blinkTimer -= dt;
            if (_blinkTimer > 0f)
            {
                return;
            }
            if (!_blinkMoved)
            {
                _blinkMoved = true;
                _blinkTimer = 0.4f;
                if (Game.IsHost())
                {
                    Game.TeleportBodyToAgent(this);
                    Game.ResetStuckCounters(this);
                }
                BeginWarpFx(true, _blinkDest);
                return;
            }
            _blinking = false;
        }

        /// <summary>
        /// Sets the presence target that UpdatePresence eases toward, and plays the flash and the
        /// warp sound at the given point.
        /// </summary>
        private void BeginWarpFx(bool appear, Vector3 at)
        {
            _presenceTarget = appear ? 1f : 0f;
            ShifterEffects.SpawnWarpFlash(at);
            PlaySound(appear ? warpInSound : warpOutSound, at);
        }

        /// <summary>
        /// Eases presence toward its target at 1/0.4 per second, so a full fade takes 0.4 s, the
        /// same length as the blink and escape halves. A pending spawn timer fires the appear
        /// effect once when it drops below zero. A watchdog also forces full presence if the visual
        /// stays collapsed while it should be fully present.
        /// </summary>
        private void UpdatePresence(float dt)
        {
            if (_spawnFxTimer >= 0f)
            {
                _spawnFxTimer -= dt;
                if (_spawnFxTimer < 0f)
                {
                    BeginWarpFx(true, Position.ToUnity());
                }
            }
            if (_presence != _presenceTarget)
            {
                _presence = Mathf.MoveTowards(_presence, _presenceTarget, dt / 0.4f);
                semibotVisual?.SetPresence(_presence);
            }
            // The collapsed time resets whenever the condition breaks, so only
            // CollapsedForceSeconds of uninterrupted collapse triggers the force.
            if (_presenceTarget >= 1f && semibotVisual != null && semibotVisual.IsCollapsed)
            {
                _collapsedSeconds += dt;
                if (_collapsedSeconds >= CollapsedForceSeconds)
                {
                    _collapsedSeconds = 0f;
                    _presence = 1f;
                    semibotVisual.ForceFullPresence();
                    ModLog.Debug(() => string.Format("[Shifter] presence forced to 1 (visual stayed collapsed, t since enable={0:F1}s, form={1})", Time.time - _enableTime, _form));
                }
            }
            else
            {
                _collapsedSeconds = 0f;
            }
        }

        /// <summary>
        /// Sums a horizontal push away from every other active Shifter inside SeparationRadius,
        /// growing linearly as they close. If the radius were 2 and another Shifter stood 0.5 away,
        /// the push would be 1.5 × SeparationStrength along the direction from it to this one.
        /// </summary>
        private Vec3 SeparationOffset()
        {
            var here = Position;
            var outward = Vec3.Zero;
            foreach (var other in ActiveShifters)
            {
                if (other == null || other == this || other.Game == null)
                {
                    continue;
                }
                var delta = (here - other.Position).Horizontal();
                var distance = delta.Magnitude;
                if (distance >= SeparationRadius)
                {
                    continue;
                }
                // Near-coincident Shifters have no usable direction. Comparing instance IDs sends
                // the two of them opposite ways along X instead of both the same way.
                var away = distance > 0.01f
                    ? delta * (1f / distance)
                    : GetInstanceID() > other.GetInstanceID()
                        ? new Vec3(1f, 0f, 0f)
                        : new Vec3(-1f, 0f, 0f);
                outward += away * ((SeparationRadius - distance) * SeparationStrength);
            }
            return outward;
        }

        /// <summary>
        /// These Cmd methods only record intent for the current frame. ApplyMovement reads it once
        /// and resets it, so a frame with no command leaves the agent untouched.
        /// </summary>
        private void CmdStop()
        {
            _moveKind = MoveKind.Stop;
        }

        private void CmdWalk(Vec3 destination, float speed)
        {
            _moveKind = MoveKind.Walk;
            _moveDest = destination;
            _moveSpeed = speed;
        }

        private void CmdFace(Vec3 direction, float degreesPerSecond)
        {
            _faceSet = true;
            _faceDir = direction;
            _faceSpeed = degreesPerSecond;
        }

        /// <summary>
        /// Applies this frame's commands and returns whether the enemy is walking. While the drone
        /// flies, ground commands are not sent to the agent. Instead the agent is kept under the
        /// body with 1.5 times the larger of the requested and combat speeds. On the ground, a walk
        /// re-paths only when KeepAgentNearBody returns false, and the body is made to follow
        /// slightly faster than the agent.
        /// </summary>
        private bool ApplyMovement()
        {
            var walking = false;
            if (DroneFlying)
            {
                walking = _moveKind == MoveKind.Walk;
                Game.KeepAgentUnderBody(this, Mathf.Max(_moveSpeed, DroneCombatSpeed) * 1.5f, AgentWarpDistance);
            }
            else
                switch (_moveKind)
                {
                    case MoveKind.Stop:
                        Game.StopMoving(this);
                        break;
                    case MoveKind.Walk:
                        walking = true;
                        if (!Game.KeepAgentNearBody(this, AgentLeashDistance))
                        {
                            Game.WalkTo(this, _moveDest, _moveSpeed);
                        }
                        Game.OverrideBodyFollow(this, _moveSpeed + BodyFollowExtraSpeed, BodyTurnSpeed);
                        break;
                }
            if (_faceSet)
            {
                Game.FaceDirection(this, _faceDir, _faceSpeed);
            }
            // Clearing at the end makes every command last exactly one call.
            _moveKind = MoveKind.None;
            _faceSet = false;
            return walking;
        }

        /// <summary>
        /// Flight applies only in drone combat. It is suppressed during the path approach,
        /// transform visuals, warps, blinks and stuns.
        /// </summary>
        private bool DroneFlying => InDroneCombat && !OnPathApproach && !_transformVisual
                                                  && !_warping && !_blinking
                                                  && Game != null && !Game.IsStunned(this);

        /// <summary>
        /// Returns true when the drone may act normally and false while it is still heading back to
        /// its path. It also stops the agent in that case. The blink check runs only on the first
        /// off-path frame. After that the body keeps returning until it comes within
        /// PathReturnDistance.
        /// </summary>
        private bool ReturnToPath()
        {
            if (_form != Form.Drone || _pathState == PathState.OnPath)
            {
                return true;
            }
            var body = Game.GetBodyTransform(this);
            if (body == null)
            {
                return true;
            }
            var goal = Game.GetDefaultFollowPoint(this);
            var gap = goal - body.position;
            if (gap.magnitude < PathReturnDistance)
            {
                _pathState = PathState.OnPath;
                _lookoutDescend = false;
                return true;
            }
            // The spawn grace comes after the on-path check, so a body on its path is still marked on it.
            if (_spawnGraceTimer > 0f)
            {
                return true;
            }
            // After a lookout, the body descends at the slower lookout speed instead of its
            // default follow speed.
            if (_lookoutDescend)
            {
                Game.OverrideBodyFollow(this, LookoutMoveSpeed, BodyTurnSpeed);
            }
            // The blink is tried once per return, when the state leaves Unchecked.
            if (_pathState == PathState.Unchecked)
            {
                _pathState = PathState.Returning;
                // Flying back is acceptable only when the gap is within PathReturnFlyMaxDistance
                // and the straight flight is clear. Otherwise the drone blinks.
                var comfortable = gap.magnitude <= PathReturnFlyMaxDistance && !IsFlightBlocked(body.position, goal);
                if (!comfortable)
                {
                    BlinkToPath(string.Format("back to path (off {0}) before {1}", gap, _mode));
                }
            }
            CmdStop();
            return false;
        }

        /// <summary>
        /// True while a chosen lookout has not yet finished its climb and spin.
        /// </summary>
        private bool LookoutBusy => _lookout && !_lookoutFinished;

        private void ResetLookoutRun()
        {
            _lookoutFinished = false;
            _lookoutSpinning = false;
            _lookoutTime = 0f;
            _lookoutSpun = 0f;
        }

        /// <summary>
        /// Each call pins the body to the lookout point and returns true once the lookout is done.
        /// First the body travels until within LookoutArriveDistance. Then it spins, counting only
        /// increases in yaw. Turning from 350° to 10° adds DeltaAngle = 20°, while turning back
        /// adds nothing. The lookout ends after LookoutSpinDegrees, at the timeout, or if the body
        /// is gone.
        /// </summary>
        private bool RunLookout(Vector3 point, float timeout, float dt)
        {
            CmdStop();
            Game.SetBodyFollowPoint(this, point);
            Game.OverrideBodyFollow(this, LookoutMoveSpeed, BodyTurnSpeed);
            if (_lookoutFinished)
            {
                return true;
            }
            var body = Game.GetBodyTransform(this);
            _lookoutTime += dt;
            if (body == null || _lookoutTime >= timeout)
            {
                _lookoutFinished = true;
                ModLog.Debug(() => string.Format("[Shifter] lookout ended (timeout, spun {0:F0} deg)", _lookoutSpun));
                return true;
            }
            if (!_lookoutSpinning)
            {
                if ((body.position - point).magnitude > LookoutArriveDistance)
                {
                    return false;
                }
                _lookoutSpinning = true;
                _lookoutSpun = 0f;
                var start = Game.GetFacing(this);
                // Atan2(x, z) gives yaw in degrees with 0 along +Z, the same convention the facing
                // vector is rebuilt from below.
                _lookoutYaw = Mathf.Atan2(start.X, start.Z) * Mathf.Rad2Deg;
            }
            var now = Game.GetFacing(this);
            var yaw = Mathf.Atan2(now.X, now.Z) * Mathf.Rad2Deg;
            _lookoutSpun += Mathf.Max(0f, Mathf.DeltaAngle(_lookoutYaw, yaw));
            _lookoutYaw = yaw;
            if (_lookoutSpun >= LookoutSpinDegrees)
            {
                _lookoutFinished = true;
                ModLog.Debug(() => string.Format("[Shifter] lookout done ({0:F1}s)", _lookoutTime));
                return true;
            }
            // Facing a direction LookoutAimLead degrees ahead of the current yaw keeps the body
            // turning the same way.
            var ahead = (yaw + LookoutAimLead) * Mathf.Deg2Rad;
            CmdFace(new Vec3(Mathf.Sin(ahead), 0f, Mathf.Cos(ahead)), LookoutSpinSpeed);
            return false;
        }

        /// <summary>
        /// Chooses a lookout once per check and then runs it. Leaving drone form or being stunned
        /// ends it and allows a fresh pick later.
        /// </summary>
        private void UpdateLookout(float dt)
        {
            if (_form != Form.Drone || Game.IsStunned(this))
            {
                EndLookout();
                return;
            }
            if (!_lookoutChecked)
            {
                _lookoutChecked = true;
                _lookout = TryPickLookout(out _lookoutPoint);
                ResetLookoutRun();
                if (_lookout)
                {
                    ModLog.Debug(() => string.Format("[Shifter] lookout -> {0}", _lookoutPoint));
                }
            }
            if (_lookout)
            {
                RunLookout(_lookoutPoint, LookoutTimeout, dt);
            }
        }

        /// <summary>
        /// Reset happens even when no lookout was picked, so the next UpdateLookout picks again.
        /// Only an active lookout starts the slow descent and releases the follow-point override.
        /// </summary>
        private void EndLookout()
        {
            _lookoutChecked = false;
            ResetLookoutRun();
            if (!_lookout)
            {
                return;
            }
            _lookout = false;
            _lookoutDescend = true;
            Game.SetBodyFollowPoint(this, null);
        }

        /// <summary>
        /// Accepts a lookout only when no LookoutDirections ray hits a solid within
        /// LookoutWallClearance. The rise is then LookoutCeilingFraction of the headroom under the
        /// height limit, capped at LookoutMaxRise. For example, with 2 m of headroom and a fraction
        /// of 0.5, the rise is 1 m. That rise must reach LookoutMinRise, and the climb must be
        /// unobstructed.
        /// </summary>
        private bool TryPickLookout(out Vector3 point)
        {
            point = default;
            var body = Game.GetBodyTransform(this);
            if (body == null)
            {
                return false;
            }
            var bodyPos = body.position;
            var origin = bodyPos + BodyCenterOffset;
            foreach (var side in LookoutDirections)
            {
                if (TryHitSolid(origin, side, LookoutWallClearance, out _))
                {
                    return false;
                }
            }
            var normal = Game.GetDefaultFollowPoint(this);
            var ceiling = LimitFlyHeight(new Vector3(bodyPos.x, normal.y + LookoutMaxRise, bodyPos.z)).y;
            var rise = Mathf.Min((ceiling - normal.y) * LookoutCeilingFraction, LookoutMaxRise);
            point = LimitFlyHeight(new Vector3(bodyPos.x, normal.y + rise, bodyPos.z));
            return point.y - normal.y >= LookoutMinRise && !IsFlightBlocked(bodyPos, point);
        }

        /// <summary>
        /// Notice counts as combat along with the drone fight modes.
        /// </summary>
        private bool InDroneCombat =>
            _form == Form.Drone
            && (_mode == Mode.Notice || IsDroneFight(_mode));

        private bool Searching => _mode == Mode.Idle
                                  || _mode == Mode.Roam
                                  || _mode == Mode.Investigate
                                  || _mode == Mode.Leave;

        /// <summary>
        /// Only after the mode's entry step has run does the path-approach stage count.
        /// </summary>
        private bool OnPathApproach =>
            _mode == Mode.DroneEngage && _modeEntered && _stage == EngageStage.PathApproach;
        private bool FollowsPath => Searching || OnPathApproach;

        /// <summary>
        /// A one-frame flight request consumed by UpdateDroneFlight. With direct set, the straight
        /// line is tried even while stuck handling has disabled it.
        /// </summary>
        private void CmdFly(Vector3 point, float speed, bool direct = false)
        {
            _flyWant = point;
            _flySpeed = speed;
            _flyPreferDirect = direct;
        }

        /// <summary>
        /// Holds position with a floor DroneCombatHeightAboveEye above the target. Without a target
        /// there is no floor.
        /// </summary>
        private void CmdFlyHold()
        {
            _flyWant = null;
            _holdMinY = _target != null ? _target.Position.ToUnity().y + DroneCombatHeightAboveEye : float.MinValue;
        }

        /// <summary>
        /// Holds position with no height floor.
        /// </summary>
        private void CmdFlyPinned()
        {
            _flyWant = null;
            _holdMinY = float.MinValue;
        }

        /// <summary>
        /// The floor is applied before the cap, so the cap wins when they conflict. With a hold y
        /// of 2, a floor of 3 and a cap of 2.5, the goal y is 2.5.
        /// </summary>
        private Vector3 HoldGoal()
        {
            return LimitFlyHeight(new Vector3(_holdPoint.x,
                Mathf.Min(Mathf.Max(_holdPoint.y, _holdMinY), _holdCapY), _holdPoint.z));
        }

        /// <summary>
        /// Steers the flying body each frame toward a requested point, or toward a hold point
        /// anchored where the body was when requests stopped. The route aim is recomputed when the
        /// route timer expires, when the goal moves more than 1 m, or when a navmesh aim is
        /// reached. The body's follow point is then set at most FlyLead along the aim, unless stuck
        /// handling overrides it.
        /// </summary>
        private void UpdateDroneFlight(float dt)
        {
            var body = Game.GetBodyTransform(this);
            if (!DroneFlying || body == null)
            {
                ReleaseFlight();
                return;
            }
            if (_hoverHeight < 0f)
            {
                // A negative hover height means unset. It is measured once as the follow point's
                // height above this object, clamped to 0.5–3 m, and used to lift navmesh corners.
                _hoverHeight = Mathf.Clamp(Game.GetDefaultFollowPoint(this).y - transform.position.y,
                    0.5f, 3f);
            }
            var bodyPos = body.position;
            if (!_flyActive)
            {
                _flyActive = true;
                _flyPoint = bodyPos;
                _flyRouteTimer = 0f;
                _holdValid = false;
            }
            Vector3 goal;
            float speed;
            if (_flyWant != null)
            {
                goal = LimitFlyHeight(_flyWant.Value);
                speed = _flySpeed;
                _holdValid = false;
            }
            else
            {
                if (!_holdValid)
                {
                    _holdValid = true;
                    _holdPoint = bodyPos;
                    _holdCapY = float.MaxValue;
                }
                goal = HoldGoal();
                speed = DroneCombatSpeed;
            }
            // Requests are consumed here, so a caller that stops calling CmdFly falls back to
            // holding on the next frame.
            var assigned = _flyWant != null;
            _flyWant = null;
            _flyRouteTimer -= dt;
            if (_flyRouteTimer <= 0f || (goal - _flyGoalUsed).sqrMagnitude > 1f
                || (_flyFollowsNav && (_flyAim - bodyPos).magnitude < FlyArriveDistance))
            {
                _flyRouteTimer = FlyRouteInterval;
                _flyGoalUsed = goal;
                _flyAim = PickFlyAim(bodyPos, goal, out _flyFollowsNav);
            }
            else
            {
                // A direct aim tracks the live goal between re-routes, while a navmesh aim stays
                // fixed until the next re-route.
                _flyAim = (!_flyFollowsNav) ? goal : _flyAim;
            }
            var toAim = _flyAim - bodyPos;
            var dist = toAim.magnitude;
            // If FlyLead were 1.5 and the aim lay 6 m away, the follow point would be 1.5 m along
            // that direction. Within FlyLead the aim itself is used and the body no longer counts
            // as trying.
            _flyPoint = dist <= FlyLead ? _flyAim : bodyPos + toAim / dist * FlyLead;
            _flyTrying = dist > FlyLead;
            if (UpdateFlyStuck(bodyPos, _flyTrying, !assigned, dt))
            {
                _flyPoint = LimitFlyHeight(bodyPos + _unstickDir * 0.8f);
            }
            Game.SetBodyFollowPoint(this, _flyPoint);
            Game.OverrideBodyFollow(this, speed, BodyTurnSpeed);
            // Direct preference lasts one frame, like other commands.
            _flyPreferDirect = false;
        }

        /// <summary>
        /// Diagnostic listing up to three non-own colliders overlapping a sphere slightly larger
        /// than the body, each with its layer and whether it is static, kinematic or a rigidbody.
        /// </summary>
        private string DescribeTouching(Vector3 bodyPos)
        {
            var touching = new System.Collections.Generic.List<string>();
            var hits = Physics.OverlapSphere(
                bodyPos + BodyCenterOffset, BodySweepRadius + 0.1f,
                ~0, QueryTriggerInteraction.Ignore);
            foreach (var collider in hits)
            {
                if (collider == null || collider.transform.IsChildOf(EnemyRoot))
                {
                    continue;
                }
                var kind = collider.attachedRigidbody != null
                    ? (collider.attachedRigidbody.isKinematic ? "kinematic" : "rigidbody")
                    : "static";
                touching.Add(collider.name + "[" + LayerMask.LayerToName(collider.gameObject.layer) + "," + kind + "]");
                if (touching.Count >= 3)
                {
                    break;
                }
            }
            return touching.Count > 0 ? string.Join(" ", touching) : "none";
        }

        /// <summary>
        /// Returns true while an unstick push is active, and UpdateDroneFlight then overrides the
        /// follow point. On detecting a stall while holding, it re-anchors the hold at the current
        /// spot with a cap HoldBlockedDrop lower, and does not push. Otherwise it backs away from
        /// the aim horizontally, and vertically away from the aim's side. It also disables direct
        /// routes for NoDirectSeconds unless direct flight was preferred.
        /// </summary>
        private bool UpdateFlyStuck(Vector3 bodyPos, bool trying, bool holding, float dt)
        {
            _noDirectTimer = Mathf.Max(0f, _noDirectTimer - dt);
            _stuckFireTimer = Mathf.Max(0f, _stuckFireTimer - dt);
            if (_unstickTimer > 0f)
            {
                _unstickTimer -= dt;
                return true;
            }
            if (!TickTryingStuck(bodyPos, trying, dt, FlyStuckSeconds))
            {
                return false;
            }
            // The description is built only in verbose logging because it runs a physics overlap
            // query.
            var where = ModLog.Verbose
                ? string.Format("mode={0} followsNav={1} aim={2} body={3} touching={4}",
                    _mode, _flyFollowsNav, _flyAim, bodyPos, DescribeTouching(bodyPos))
                : "";
            _stuckFireTimer = StuckFireWindow;
            if (holding)
            {
                _holdPoint = bodyPos;
                _holdCapY = bodyPos.y - HoldBlockedDrop;
                _flyRouteTimer = 0f;
                ModLog.Debug(() => "[Shifter] hold blocked, " + where + " -> stay at this height");
                return false;
            }
            var aimAbove = _flyAim.y > bodyPos.y + 0.3f;
            ModLog.Debug(() => "[Shifter] drone stuck, " + where + " -> back off " + (aimAbove ? "down" : "up"));
            _flyRouteTimer = 0f;
            if (!_flyPreferDirect)
            {
                _noDirectTimer = NoDirectSeconds;
            }
            var fromAim = bodyPos - _flyAim;
            fromAim.y = 0f;
            var backOff = aimAbove ? Vector3.down : Vector3.up;
            // Equal weights give a 45° diagonal. When the aim is straight above or below, backward
            // from the facing replaces the horizontal part.
            _unstickDir = ((fromAim.sqrMagnitude > 0.0001f ? fromAim.normalized : -transform.forward) * 0.7f
                           + backOff * 0.7f).normalized;
            _unstickTimer = UnstickSeconds;
            return true;
        }

        /// <summary>
        /// Fires after `seconds` of continuously trying without leaving a StuckMoveDistance radius
        /// around the anchor. Moving out of that radius, or not trying, re-anchors and restarts the
        /// count. After firing, the count restarts, so a lasting stall fires once per period.
        /// </summary>
        private bool TickTryingStuck(Vector3 bodyPos, bool trying, float dt, float seconds)
        {
            if (!trying || (bodyPos - _tryingStuckFrom).magnitude > StuckMoveDistance)
            {
                _tryingStuckFrom = bodyPos;
                _tryingStuckTimer = 0f;
                return false;
            }
            _tryingStuckTimer += dt;
            if (_tryingStuckTimer < seconds)
            {
                return false;
            }
            _tryingStuckTimer = 0f;
            return true;
        }

        /// <summary>
        /// Tries the cheapest route first. Direct flight comes first when allowed and clear. A
        /// straight climb comes next, usable when both its vertical leg and the leg to the goal are
        /// clear. Last are navmesh corners. A climb also sets followsNav, so it is held until
        /// reached instead of tracking the goal.
        /// </summary>
        private Vector3 PickFlyAim(Vector3 bodyPos, Vector3 goal, out bool followsNav)
        {
            followsNav = false;
            if (_noDirectTimer <= 0f || _flyPreferDirect)
            {
                if (!IsFlightBlocked(bodyPos, goal))
                {
                    return goal;
                }
            }
            followsNav = true;
            var allowDirect = _noDirectTimer <= 0f || _flyPreferDirect;
            foreach (var extra in ClimbExtraHeights)
            {
                if (!allowDirect)
                {
                    break;
                }
                // Lifts under 0.5 m are skipped, and once the height limit blocks a 0.5 m gain,
                // higher climbs cannot help either.
                var lift = Mathf.Max(0f, goal.y - bodyPos.y) + extra;
                if (lift < 0.5f)
                {
                    continue;
                }
                var up = LimitFlyHeight(bodyPos + Vector3.up * lift);
                if (up.y - bodyPos.y < 0.5f)
                {
                    break;
                }
                if (!IsFlightBlocked(bodyPos, up) && !IsFlightBlocked(up, goal))
                {
                    return up;
                }
            }
            if (!Game.TryGetPathCorners(this, goal, _pathCorners))
            {
                return goal;
            }
            // Corners are searched from the farthest back to index 1, using the first one that is
            // clear and more than 0.2 m away, lifted by the hover height.
            for (var i = _pathCorners.Count - 1; i >= 1; i--)
            {
                var candidate = LimitFlyHeight(_pathCorners[i] + Vector3.up * _hoverHeight);
                if ((candidate - bodyPos).sqrMagnitude <= 0.04f || IsFlightBlocked(bodyPos, candidate))
                {
                    continue;
                }
                return candidate;
            }
            // When none is clear, the first corner beyond the start is used, lifted but not
            // height-limited.
            return _pathCorners[1] + Vector3.up * _hoverHeight;
        }

        /// <summary>
        /// Offset from the body transform to the capsule's center, or zero when either is missing.
        /// Sweeps and overlaps start from it.
        /// </summary>
        private Vector3 BodyCenterOffset
        {
            get
            {
                var body = Game.GetBodyTransform(this);
                return _capsule != null && body != null
                    ? _capsule.bounds.center - body.position
                    : Vector3.zero;
            }
        }

        /// <summary>
        /// The largest capsule extent plus a 0.05 margin. DescribeTouching widens it by a further
        /// 0.1.
        /// </summary>
        private float BodySweepRadius => (_capsule != null
                                             ? Mathf.Max(_capsule.bounds.extents.x, _capsule.bounds.extents.y,
                                                 _capsule.bounds.extents.z)
                                             : 0f) + 0.05f;
    }
}
