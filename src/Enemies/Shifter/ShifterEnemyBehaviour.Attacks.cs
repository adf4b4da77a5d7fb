/*
 * Runs the drone-form attacks: a whip cable that hooks a player or a loose object, holds it and
 * then flings or throws it; a downward wind blast; bomb drops; and a cannon that charges and fires
 * single, burst or rapid bolts. Each attack is stepped once per tick by a phase field and a
 * countdown timer, and every exit path goes through a release or finish routine that resets the
 * phase and timers. The whip and wind senders apply their effect locally, then broadcast the same
 * command by RPC, so host and clients show the same cable, wind and hatch state.
 * EndAttackInProgress closes the visuals of an attack that was cut off, so nothing stays active on
 * any client.
 */
using System;
using Photon.Pun;
using UnityEngine;
using Vec3 = RallaNix.Template.Logic.Vec3;
using RallaNix.Game;
using RallaNix.Template;
using static RallaNix.Enemies.Shifter.ShifterCombatTuning;

namespace RallaNix.Enemies.Shifter
{
    public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
    {
        /// <summary>
        /// Extends the cable along _whipLashDir as _modeTimer falls from 0.5 to 0. Each tick it
        /// sphere-casts only the newly added piece, from _whipLashDone to the new length, so no
        /// stretch of cable is tested twice. The first hit decides the outcome: a player starts a
        /// player hold, a grabbable object starts an object hold, and anything else ends the lash.
        /// Reaching full length without a hit counts as a miss.
        /// </summary>
        private void TickWhipLash()
        {
            // Linear growth over the last half second. With _whipLashLength 6 and _modeTimer 0.25,
            // 1 - 0.5 = 0.5 gives 3 m. Any timer of 0.5 or more gives 0, and any timer at or below
            // 0 gives the full length.
            float targetLength = _whipLashLength * Mathf.Clamp01(1f - _modeTimer / 0.5f);
            // The 0.001 margin skips near-zero casts when the length has barely changed since the
            // last tick.
            if (targetLength > _whipLashDone + 0.001f)
            {
                // Cast the newly extended cable segment.
                Vector3 from = _whipLashFrom + _whipLashDir * _whipLashDone;
                float len = targetLength - _whipLashDone;
                // The extended length is recorded before the cast, so a blocked or missed tick
                // never re-tests this segment.
                _whipLashDone = targetLength;

                if (ShifterPhysics.SphereCast(from, WhipHitRadius, _whipLashDir, len,
                    ShifterWhipGame.HitLayers, EnemyRoot, false, false, out RaycastHit hit))
                {
                    // A player is checked before an object, so a collider that yields both is
                    // treated as a player.
                    ShifterWhipGame.Classify(hit.collider, out PlayerAvatar player, out PhysGrabObject holdable);
                    if (player != null)
                    {
                        StartWhipHoldPlayer(player);
                        return;
                    }
                    if (holdable != null)
                    {
                        StartWhipHoldObject(holdable);
                        return;
                    }
                    // The cable struck geometry or a heavy prop.
                    ModLog.Debug(() =>
                        $"[Shifter] whip blocked by {hit.collider.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)})");
                    EndWhipToRecover();
                    return;
                }
            }
            // Only reached when no hit ended the lash on this tick.
            if (_modeTimer <= 0f)
            {
                // Full length without the hook connecting: missed.
                ModLog.Debug("[Shifter] whip missed");
                EndWhipToRecover();
            }
        }

        /// <summary>
        /// Switches the whip to holding a player for a random time between WhipHoldMinSeconds and
        /// WhipHoldMaxSeconds. It resets the tumble and reach timers and records the lift base. The
        /// command goes out with the player's view id, or -1 without a photon view, and the local
        /// apply gets the avatar directly. The hold then pulls the tumble rigidbody toward
        /// WhipHoldPoint with force 12, and the hit is counted for the whip.
        /// </summary>
        private void StartWhipHoldPlayer(PlayerAvatar player)
        {
            _whipPlayer = player;
            _whipPhase = WhipPhase.HoldPlayer;
            _modeTimer = UnityEngine.Random.Range(WhipHoldMinSeconds, WhipHoldMaxSeconds);
            _whipReachTimer = WhipReachTimeout;
            _whipTumbleOverrideTimer = 0f;
            _whipTumbleSetTimer = 0f;
            _whipLiftBase = BodyPosition;
            _whipLift = 0f;
            SendWhip(WhipCommand.Player, Vector3.zero,
                player.photonView != null ? player.photonView.ViewID : -1, player, null);
            BeginHold(player, null, player.tumble.rb, 12f, WhipHoldPoint());
            RecordHit(AttackKind.Whip);
            ModLog.Debug(() =>
                $"[Shifter] whip caught player {player.playerName} ({_modeTimer:F1}s)");
        }

        /// <summary>
        /// Each tick, drops the player if they are no longer holdable or have been dragged more
        /// than WhipMaxHoldDistance from the hold point. Otherwise it keeps them tumbling and moves
        /// the hold target along with the drone. When the hold time runs out, it flings them
        /// outward.
        /// </summary>
        private void TickWhipHoldPlayer(float dt)
        {
            PlayerAvatar player = _whipPlayer;
            if (!ShifterWhipGame.PlayerHoldable(player) ||
                (player.tumble.rb.position - WhipHoldPoint()).magnitude > WhipMaxHoldDistance)
            {
                ModLog.Debug("[Shifter] whip lost the player");
                EndWhipToRecover();
                return;
            }
            // Keep the player tumbling.
            ShifterWhipGame.KeepTumbling(player, ref _whipTumbleOverrideTimer,
                ref _whipTumbleSetTimer, dt);
            if (_whipHold != null)
            {
                _whipHold.Target = WhipHoldPoint();
            }

            // Give up when the player stays out of tumbling for too long.
            _whipReachTimer = player.tumble.isTumbling ? WhipReachTimeout : _whipReachTimer - dt;
            if (_whipReachTimer <= 0f)
            {
                ModLog.Debug("[Shifter] whip could not wrap the player");
                EndWhipToRecover();
                return;
            }

            if (_modeTimer > 0f)
            {
                return;
            }
            // Fling them away: radially out, with an upward kick.
            Vector3 away = player.tumble.rb.position - Position.ToUnity();
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : transform.forward;
            // Random yaw within ±WhipFlingConeAngle, then a 0.35 upward share. For away = (1,0,0),
            // (1,0.35,0) normalised is about (0.944,0.330,0), roughly 19° above horizontal.
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-WhipFlingConeAngle, WhipFlingConeAngle), 0f) * away;
            Vector3 dir = (away + Vector3.up * 0.35f).normalized;
            int dmg = WhipThrowDamageSetting;
            ShifterWhipGame.FlingPlayer(player, dir * WhipPlayerFlingForce, dmg);
            ModLog.Debug(() =>
                $"[Shifter] whip flung player (impact damage {dmg})");
            // Passing the player's position marks this as a throw, so the release plays the
            // snap-back click there.
            EndWhipToRecover(player.tumble.rb.position);
        }

        /// <summary>
        /// Switches the whip to an object hover lasting WhipObjectHoldSeconds. The object is first
        /// taken from any player grabbing it. The hold target is offset by rb.position -
        /// centerPoint, so the object's center point, not its pivot, lands on the hold point. For
        /// example, with the pivot 0.2 m below the center, the rigidbody is aimed 0.2 m below
        /// WhipHoldPoint.
        /// </summary>
        private void StartWhipHoldObject(PhysGrabObject obj)
        {
            _whipObject = obj;
            _whipPhase = WhipPhase.HoldObject;
            _modeTimer = WhipObjectHoldSeconds; // brief hover before the throw
            ShifterWhipGame.ReleaseFromPlayers(obj);
            SendWhip(WhipCommand.Object, Vector3.zero,
                obj.photonView != null ? obj.photonView.ViewID : -1, null, obj);
            BeginHold(null, obj, obj.rb, 14f,
                WhipHoldPoint() + obj.rb.position - obj.centerPoint);
            ModLog.Debug(() => $"[Shifter] whip caught object {obj.name}");
        }

        /// <summary>
        /// Does nothing without a hold component. Clear wipes any previous player, object and body
        /// before the new ones are set, and only the non-null one of player or object is assigned.
        /// Collisions with the enemy root are ignored so the held body is not pushed against the
        /// drone itself.
        /// </summary>
        private void BeginHold(PlayerAvatar player, PhysGrabObject obj, Rigidbody body,
            float holdForce, Vector3 target)
        {
            if (_whipHold == null)
            {
                return;
            }
            _whipHold.Clear();
            if (player != null)
            {
                _whipHold.Player = player;
            }
            if (obj != null)
            {
                _whipHold.Object = obj;
            }
            _whipHold.Body = body;
            _whipHold.IgnoreCollisionsWith(EnemyRoot);
            _whipHold.HoldForce = holdForce;
            _whipHold.Target = target;
        }

        /// <summary>
        /// Ends the hold when the object is gone, has no rigidbody, is inactive, or its center is
        /// more than WhipMaxHoldDistance from the hold point. Otherwise it keeps the center on the
        /// hold point until the hover timer runs out.
        /// </summary>
        private void TickWhipHoldObject()
        {
            PhysGrabObject obj = _whipObject;
            if (obj == null || obj.rb == null || !obj.gameObject.activeInHierarchy
                || (obj.centerPoint - WhipHoldPoint()).magnitude > WhipMaxHoldDistance)
            {
                ModLog.Debug("[Shifter] whip lost the object");
                EndWhipToRecover();
                return;
            }
            if (_whipHold != null)
            {
                _whipHold.Target = WhipHoldPoint() + obj.rb.position - obj.centerPoint;
            }
            if (_modeTimer > 0f)
            {
                return;
            }
            // Throw at the target with a little spread.
            Vector3 dir = _target != null
                ? _target.Position.ToUnity() - obj.centerPoint
                : transform.forward;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-15f, 15f), 0f) * dir;
            // Recorded before the throw so the release click plays where the object left the hold.
            Vector3 fromCenter = obj.centerPoint;
            ShifterWhipGame.ThrowObject(obj, dir + Vector3.up * WhipThrowUp, WhipThrowForce, WhipThrowForceMax);
            ModLog.Debug(() => $"[Shifter] whip threw object {obj.name}");
            EndWhipToRecover(fromCenter);
        }

        /// <summary>
        /// Release must run before the phase changes: ReleaseWhip only restores object mass and
        /// indestructibility while the phase is still HoldObject.
        /// </summary>
        private void EndWhipToRecover(Vector3? thrownAt = null)
        {
            ReleaseWhip(thrownAt);
            _whipPhase = WhipPhase.Recover;
            _modeTimer = WhipRecoverSeconds;
        }

        // Stops the cable and releases whatever it holds.
        private void EndWhip()
        {
            ReleaseWhip();
        }

        /// <summary>
        /// Clears the physical hold, restores a held object's mass and indestructible state, and
        /// forgets both targets. A release command is sent only when the drone cable is showing or
        /// a throw point is given. The view id slot carries 1 for a throw and -1 otherwise, and
        /// ApplyWhip plays the throw click only for 1.
        /// </summary>
        private void ReleaseWhip(Vector3? thrownAt = null)
        {
            if (_whipHold != null)
            {
                _whipHold.Clear();
            }
            if (_whipObject != null && _whipPhase == WhipPhase.HoldObject)
            {
                _whipObject.ResetMass();
                _whipObject.ResetIndestructible();
            }
            _whipPlayer = null;
            _whipObject = null;
            ShifterDroneVisual drone = Drone;
            if (drone != null && (drone.WhipActive || thrownAt != null))
            {
                // After a throw the cable snaps back immediately.
                SendWhip(WhipCommand.Release, thrownAt ?? Vector3.zero,
                    thrownAt != null ? 1 : -1);
            }
        }

        // Applies a cable action locally and on every client.
        private void SendWhip(WhipCommand command, Vector3 point, int viewId,
            PlayerAvatar player = null, PhysGrabObject obj = null)
        {
            // The local call gets the avatar or object directly. The RPC carries only the command,
            // the point and the view id, so receivers must look the target up by id.
            ApplyWhip(command, point, viewId, player, obj);
            Game.SendRpc(this, "DalvirenShifterWhipRPC", false,
                (int)command, point, viewId);
        }

        // Looks up the cable's target by view id when it was not passed in.
        private static void ResolveWhipTarget(WhipCommand command, int viewId,
            ref PlayerAvatar player, ref PhysGrabObject obj)
        {
            // No lookup is done when there is no id (negative) or when the caller already supplied
            // a target.
            if (viewId < 0 || player != null || obj != null)
            {
                return;
            }
            // Players are matched by view id against GameDirector's player list. Objects are found
            // through PhotonView.Find, taking a PhysGrabObject on the view's object first and then
            // one in its children.
            if (command == WhipCommand.Player && GameDirector.instance != null)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p != null && p.photonView != null && p.photonView.ViewID == viewId)
                    {
                        player = p;
                        break;
                    }
                }
            }
            else if (command == WhipCommand.Object)
            {
                PhotonView view = PhotonView.Find(viewId);
                if (view != null)
                {
                    obj = view.GetComponent<PhysGrabObject>()
                        ?? view.GetComponentInChildren<PhysGrabObject>();
                }
            }
        }

        /// <summary>
        /// Without a drone visual, nothing happens: no sound and no cable change. Tell and Lash
        /// play their sounds, and Release plays the throw click only when viewId is 1. A Player or
        /// Object command whose target can't be resolved logs a warning at most once per 30 s, and
        /// SetWhip still receives the null target.
        /// </summary>
        private void ApplyWhip(WhipCommand command, Vector3 point, int viewId,
            PlayerAvatar player = null, PhysGrabObject obj = null)
        {
            ShifterDroneVisual drone = Drone;
            if (drone == null)
            {
                return;
            }
            // Cable sounds, played on every client.
            if (command == WhipCommand.Tell)
            {
                PlaySound(whipTellSound, Position.ToUnity());
            }
            else if (command == WhipCommand.Lash)
            {
                SoundUtil.FillFromGame(whipLashSound, whipLashGameClip,
                    "[Shifter] whip lash", WhipLashSoundOwner);
                PlaySound(whipLashSound, WhipOrigin());
            }
            else if (command == WhipCommand.Release && viewId == 1)
            {
                // After a throw the cable snaps back with a click.
                PlaySound(whipThrowSound, point);
            }
            ResolveWhipTarget(command, viewId, ref player, ref obj);
            if ((command == WhipCommand.Player && player == null)
                || (command == WhipCommand.Object && obj == null))
            {
                ModLog.WarnThrottled("WhipTarget",
                    $"[Shifter] whip target not found ({command}, view {viewId})",
                    30f);
            }
            drone.SetWhip(command, point, player, obj);
        }

        // True when the target stands within the wind blast's reach below the body.
        private bool TargetUnderBody(out float flat)
        {
            flat = float.MaxValue;
            Transform body = Game.GetBodyTransform(this);
            if (body == null || _target == null)
            {
                return false;
            }
            Vector3 tp = _target.Position.ToUnity();
            Vector3 bp = body.position;
            flat = new Vector2(tp.x - bp.x, tp.z - bp.z).magnitude;
            float height = bp.y - tp.y;
            return flat <= WindRadius
                   && height > -0.5f
                   && height <= WindDownRange;
        }

        /// <summary>
        /// The first tick sets up the attack: it aligns the agent to the body, enters phase 0 for
        /// WindTellSeconds, stores the start position and broadcasts the tell. In phase 0 the drone
        /// rises toward WindRiseHeight above that start. When the timer expires it broadcasts the
        /// blast from the body's current position and starts phase 1, which sinks back to the start
        /// and finishes the attack after WindRecoverSeconds.
        /// </summary>
        private void UpdateDroneWind(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                _windPhase = 0;
                _modeTimer = WindTellSeconds;
                _windBase = BodyPosition;
                SendWind(1, Vector3.zero, 0);
                ModLog.Debug("[Shifter] wind tell");
            }
            CmdStop();
            if (_target != null)
            {
                CmdFace((_target.Position - Position).Horizontal(), TurnSpeed);
            }
            // Counts down on the setup tick too, so the tell lasts WindTellSeconds from its first
            // frame.
            _modeTimer -= dt;
            if (_windPhase == 0)
            {
                CmdFly(LimitFlyHeight(_windBase + Vector3.up * WindRiseHeight), WindRiseSpeed, true);
                if (_modeTimer > 0f)
                {
                    return;
                }
                Vector3 origin = BodyPosition;
                int windDmg = WindDamageSetting;
                SendWind(2, origin, windDmg);
                ModLog.Debug(() => $"[Shifter] wind blast (damage {windDmg})");
                _windPhase = 1;
                _modeTimer = WindRecoverSeconds;
            }
            else
            {
                CmdFly(LimitFlyHeight(_windBase), WindReleaseSpeed, true);
                if (_modeTimer <= 0f)
                {
                    FinishAttack(AttackKind.Wind);
                }
            }
        }

        // Stops every client's wind visuals.
        private void EndWind()
        {
            SendWind(0, Vector3.zero, 0);
        }

        /// <summary>
        /// Phase 0 stops the wind, 1 is the charging tell and 2 is the blast. Because the blast is
        /// applied on every receiver, each client tests its own player.
        /// </summary>
        private void SendWind(int phase, Vector3 origin, int damage)
        {
            ApplyWind(phase, origin, damage);
            Game.SendRpc(this, "DalvirenShifterWindRPC", false, phase, origin, damage);
        }

        private void ApplyWind(int phase, Vector3 origin, int damage)
        {
            ShifterDroneVisual drone = Drone;
            // The charge visual is on only during phase 1, so both the stop and the blast switch
            // it off.
            drone?.SetWindCharge(phase == 1);
            if (phase == 1)
            {
                PlaySound(windTellSound, Position.ToUnity());
            }
            else if (phase == 2)
            {
                PlaySound(windBlastSound, origin);
                // The gust spans down to the floor when a solid surface lies within 7 m below;
                // otherwise it uses a height of 5.
                float halfHeight = TryHitSolid(origin, Vector3.down, 7f, out float floorDistance)
                    ? floorDistance
                    : 5f;
                ShifterEffects.SpawnWindGust(origin, halfHeight, WindRadius);
                HitLocalPlayerWithWind(origin, damage);
            }
        }

        // Each client checks its own local player against the blast.
        private void HitLocalPlayerWithWind(Vector3 origin, int damage)
        {
            PlayerAvatar player = PlayerAvatar.instance;
            if (player == null || player.isDisabled || player.deadSet || player.tumble == null
                || player.playerHealth == null)
            {
                return;
            }
            Vector3 playerPos = player.PlayerVisionTarget != null
                && player.PlayerVisionTarget.VisionTransform != null
                    ? AimPointOf(player, player.PlayerVisionTarget.VisionTransform.position)
                    : player.transform.position + Vector3.up;
            Vector3 offset = playerPos - origin;
            float height = -offset.y;
            Vector3 flat = new Vector3(offset.x, 0, offset.z);
            float distance = offset.magnitude;
            if (height < -0.5f || height > WindDownRange
                || flat.magnitude > WindRadius || distance < 0.01f)
            {
                return;
            }
            // A lid or wall in between shields the player.
            if (ShifterPhysics.Raycast(origin, offset / distance, distance - 0.3f,
                    ShifterPhysics.SolidLayers, EnemyRoot, true, out _))
            {
                return;
            }
            // Attribute the damage to this enemy.
            EnemyParent parent = ParentEnemy;
            // The damage source is the enemy index of the game's Enemy under the parent, or -1
            // when none is found.
            Enemy gameEnemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : null;
            int enemyIndex = gameEnemy != null ? SemiFunc.EnemyGetIndex(gameEnemy) : -1;
            if (damage > 0)
            {
                player.playerHealth.Hurt(damage, true, enemyIndex, false);
            }
            // A player killed by the blast is not tumbled or pushed.
            if (player.playerHealth.health <= 0)
            {
                return;
            }
            // A push is only aimed outward when the player is more than 0.2 m off-center (0.04
            // squared). Otherwise a random horizontal direction is chosen, so a player straight
            // below still gets knocked aside.
            Vector3 dir = flat.sqrMagnitude > 0.04f
                ? flat.normalized
                : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            player.tumble.TumbleRequest(true, false);
            player.tumble.TumbleOverrideTime(WindTumbleSeconds);
            player.tumble.TumbleForce((dir + Vector3.up * WindPushUp).normalized * WindPushForce);
            ModLog.Debug(() =>
                $"[Shifter] wind hit local player ({distance:F1}m, damage {damage})");
            ReportLocalHit(AttackKind.Wind);
        }

        /// <summary>
        /// The bomb's callback reports a hit on the local player for the grenade attack.
        /// </summary>
        private void SpawnBomb(Vector3 position, Vector3 velocity, int damage)
        {
            ShifterBomb.Launch(position, velocity, GrenadeFuseSeconds, damage,
                GrenadeExplosionSize, GrenadeForce, EnemyRoot, GameEnemy, BombTickClip(),
                () => ReportLocalHit(AttackKind.Grenade));
            PlaySound(bombDropSound, position);
        }

        // Opens or closes the belly gate.
        private void SendHatch(bool open)
        {
            Drone?.SetHatchOpen(open);
            Game.SendRpc(this, "DalvirenShifterHatchRPC", false, open);
        }

        /// <summary>
        /// On the first tick it picks a shot pattern, enters charging and pins the body in place.
        /// Each tick it holds position, keeps the aim synced and counts _phaseTimer down. When the
        /// charge ends, firing starts on the same tick, and each shot resets the timer to its
        /// pattern's interval until the shots run out.
        /// </summary>
        private void UpdateDroneAttack(float dt)
        {
            ShifterDroneVisual drone = Drone;
            if (drone == null)
            {
                return;
            }
            // Track the target's aim point while it was seen recently;
            // otherwise the last aim is kept.
            if (_target != null && SeenWithin(LostAimSeconds) || !_modeEntered)
            {
                _blasterAim = TargetAim();
            }
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                float roll = UnityEngine.Random.value;
                // One roll splits into three bands. If SingleShotChance were 0.3 and
                // BurstShotChance 0.4, a roll of 0.5 would be a burst and 0.8 would be rapid.
                _shotPattern = roll < SingleShotChance
                    ? ShotPattern.Single
                    : roll < SingleShotChance + BurstShotChance ? ShotPattern.Burst : ShotPattern.Rapid;
                _attackPhase = AttackPhase.Charging;
                _phaseTimer = _shotPattern == ShotPattern.Rapid ? RapidChargeSeconds : ChargeSeconds;
                PinHere();
                SendCannon(2, _blasterAim, _phaseTimer);
                ModLog.Debug(() =>
                    $"[Shifter] cannon charge ({_shotPattern}, {_phaseTimer:F2}s)");
            }
            CmdStop();
            CmdFlyPinned();

            // Turn toward the aim point while charging.
            if (_attackPhase == AttackPhase.Charging)
            {
                Vector3 sp = Position.ToUnity();
                CmdFace(new Vec3(_blasterAim.x - sp.x, 0f, _blasterAim.z - sp.z),
                    TurnSpeed);
            }
            // While firing, shots stay within the front arc.
            Vector3 aim = _attackPhase == AttackPhase.Firing ? ClampToFront(_blasterAim) : _blasterAim;
            KeepAiming(aim, dt);
            drone.TryGetMuzzle(out Vector3 muzzle, out Vector3 forward);

            _phaseTimer -= dt;
            if (_attackPhase == AttackPhase.Charging)
            {
                if (_phaseTimer > 0f)
                {
                    return;
                }
                // BeginFiring sets the timer to 0, so the check below passes and the first shot
                // leaves on the charge's last tick.
                BeginFiring();
            }
            if (_phaseTimer > 0f)
            {
                return;
            }
            // A rapid pattern also stops as soon as any of its bolts reports a player hit. The
            // bolt callback sets _rapidHit, possibly between ticks.
            if (_shotsLeft <= 0 || (_shotPattern == ShotPattern.Rapid && _rapidHit))
            {
                FinishAttack(AttackKind.Blaster);
            }
            else
            {
                FireShot(muzzle, aim);
                _shotsLeft--;
                // For a single shot, SingleShotAfterSeconds is the pause after its one shot before
                // the attack finishes.
                _phaseTimer = _shotPattern == ShotPattern.Burst ? BurstInterval
                    : _shotPattern == ShotPattern.Rapid ? RapidInterval : SingleShotAfterSeconds;
            }
        }

        /// <summary>
        /// Single fires 1 shot, Burst 3 and Rapid RapidShots.
        /// </summary>
        private void BeginFiring()
        {
            _attackPhase = AttackPhase.Firing;
            _shotsLeft = _shotPattern == ShotPattern.Single ? 1
                : _shotPattern == ShotPattern.Burst ? 3 : RapidShots;
            _rapidHit = false;
            _phaseTimer = 0f;
        }

        // Keeps a point within 90° of the body's facing; points beyond are
        // moved to the edge of that arc at the same distance and height.
        private Vector3 ClampToFront(Vector3 point)
        {
            Vector3 pos = Position.ToUnity();
            Vector3 flat = new Vector3(point.x - pos.x, 0f, point.z - pos.z);
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            // A point straight above or below, or a facing with no horizontal part, has no usable
            // angle and is returned as is.
            if (flat.sqrMagnitude < 0.0001f || fwd.sqrMagnitude < 0.0001f)
            {
                return point;
            }
            // The sign of the angle picks the side. A point 120° to the right at 10 m becomes a
            // point CannonYawLimit to the right, still 10 m away horizontally and at the original
            // height.
            float signed = Vector3.SignedAngle(fwd, flat, Vector3.up);
            if (Mathf.Abs(signed) <= CannonYawLimit)
            {
                return point;
            }
            Vector3 bound = Quaternion.AngleAxis(Mathf.Sign(signed) * CannonYawLimit, Vector3.up)
                            * fwd.normalized * flat.magnitude;
            return new Vector3(pos.x + bound.x, point.y, pos.z + bound.z);
        }

        // Holds the body at its current spot.
        private void PinHere()
        {
            // Does nothing to the hold point when the body transform is missing; the unstick timer
            // is still reset.
            _unstickTimer = 0f;
            Transform body = Game.GetBodyTransform(this);
            if (body != null)
            {
                _holdValid = true;
                _holdPoint = body.position;
                _holdCapY = float.MaxValue;
            }
        }

        /// <summary>
        /// Grenade recovery covers the rest of the fuse after the hatch closes, plus the
        /// after-blast wait. For example, a fuse of 3, a hatch hold of 1 and an after-blast of 0.5
        /// give 2.5 s. Other kinds than wind and grenade get no extra recovery.
        /// </summary>
        private void FinishAttack(AttackKind kind)
        {
            Fight.NoteKind((int)kind);
            _attackPhase = AttackPhase.Cooldown;
            _recoverKind = kind;
            _recoverTimer = kind == AttackKind.Wind ? WindAfterSeconds
                : kind == AttackKind.Grenade ? GrenadeFuseSeconds - HatchHoldSeconds + GrenadeAfterBlastSeconds : 0f;
            CountAttackAndContinue($"{kind} done");
        }

        // Keeps the host's cannon charge aimed at the target.
        private void KeepAiming(Vector3 aim, float dt)
        {
            // Sends at most once per AimSendInterval, but on every call while _cannonAiming is
            // false.
            _aimSendTimer -= dt;
            if (!_cannonAiming || _aimSendTimer <= 0f)
            {
                _aimSendTimer = AimSendInterval;
                SendCannon(1, aim, 0f);
            }
        }

        private void FireShot(Vector3 muzzle, Vector3 aim)
        {
            Vector3 dir = aim - muzzle;
            // A zero-length direction skips the shot, but the caller still counts it against
            // _shotsLeft.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // Rapid bolts carry no knockback. rapid is copied to a local so the callback uses this
            // shot's pattern even if _shotPattern changes before the bolt lands.
            bool knockback = _shotPattern != ShotPattern.Rapid;
            bool rapid = _shotPattern == ShotPattern.Rapid;
            int dmg = EnergyShotDamageSetting;
            SpawnBolt(muzzle, dir.normalized, knockback, dmg, delegate(bool hitPlayer)
            {
                if (!hitPlayer)
                {
                    return;
                }
                RecordHit(AttackKind.Blaster);
                if (rapid)
                {
                    _rapidHit = true;
                }
            });
            // The local bolt is spawned with the hit callback; the RPC repeats the muzzle,
            // normalised direction, knockback and damage for other clients.
            Game.SendRpc(this, "DalvirenShifterFireRPC", false,
                muzzle, dir.normalized, knockback, dmg);
        }

        private void SpawnBolt(Vector3 origin, Vector3 dir, bool knockback, int damage,
            Action<bool> onHit)
        {
            ShifterEnergyBolt.Launch(origin, dir, BoltSpeed, damage, ShotExplosionSize,
                knockback, EnemyRoot, GameEnemy, onHit);
            _chargeTime = -1f;
            Drone?.PlayCannonFire();
            PlaySound(fireSound, origin);
        }

        // Plays a sound at a world position.
        private static void PlaySound(Sound sound, Vector3 position, float volume = 1f)
        {
            SoundUtil.PlaySafe(sound, position, volume, "[Shifter]");
        }

        private void OnImpact(int level)
        {
            // Impacts below level 2 are silent, and slam sounds are spaced at least
            // SlamSoundInterval apart. Level 3 and up plays at full volume, level 2 at 0.7.
            if (level < 2 || Time.time - _lastSlamSoundTime < SlamSoundInterval)
            {
                return;
            }
            _lastSlamSoundTime = Time.time;
            PlaySound(slamSound, Position.ToUnity(), level >= 3 ? 1f : 0.7f);
        }

        // The looping motor hum: pitch rises with the wind charge.
        private void UpdateDroneLoopSound()
        {
            // The audio source is resolved once: an existing source first, then the game's loop
            // source, and finally a new 3D source on the body with linear falloff from 2 to 20 m.
            if (!SoundUtil.HasClips(droneLoopSound))
            {
                return;
            }
            try
            {
                if (!_loopSourceResolved)
                {
                    // Marked resolved before searching, so a failed search is not repeated on
                    // later ticks, even if the body appears later.
                    _loopSourceResolved = true;
                    if (droneLoopSound.Source == null)
                    {
                        droneLoopSound.Source = Game.FindLoopAudioSource(this);
                    }
                    // Fallback: a fresh source on the body when the enemy has
                    // no usable one.
                    Transform body = Game.GetBodyTransform(this);
                    if (droneLoopSound.Source == null && body != null)
                    {
                        GameObject loop_go = new GameObject("Shifter Loop Audio");
                        loop_go.transform.SetParent(body, false);
                        AudioSource loop_source = loop_go.AddComponent<AudioSource>();
                        loop_source.playOnAwake = false;
                        loop_source.loop = true;
                        loop_source.spatialBlend = 1f;
                        loop_source.rolloffMode = AudioRolloffMode.Linear;
                        loop_source.minDistance = 2f;
                        loop_source.maxDistance = 20f;
                        droneLoopSound.Source = loop_source;
                    }
                    ModLog.Debug(() =>
                        $"[Shifter] drone loop sound source = {(droneLoopSound.Source != null ? droneLoopSound.Source.name : "none")}");
                }

                if (droneLoopSound.Source == null)
                {
                    return;
                }
                bool transformed = _transformVisual && _propStartupDone;
                // The hum plays in drone form or once the transform visual has finished starting
                // up. It is muted while warping, and while escaping until the escape has moved.
                bool active = (_form == Form.Drone || transformed)
                              && !_warping && (!_escaping || _escapeMoved);
                bool stunned = Game.IsStunned(this);
                float charge = Drone != null ? Drone.WindCharge : 0f;
                // Stunned gives pitch 0.6 at half volume. Otherwise pitch moves from 1 toward
                // WindLoopPitch with the wind charge; with WindLoopPitch 1.4 and a charge of 0.5,
                // it is 1.2.
                float pitch = stunned ? 0.6f : Mathf.Lerp(1f, WindLoopPitch, charge);
                droneLoopSound.PlayLoop(active, LoopFadeSpeed, LoopFadeSpeed, pitch,
                    stunned ? 0.5f : 1f);
            }
            catch (Exception ex)
            {
                ModLog.WarnOnce("DroneLoopSound", "[Shifter] drone loop sound failed: " + ex.Message);
            }
        }

        private void StopCombatState()
        {
            // The cannon stops first, then the networked visuals of the current mode are closed.
            StopAttack();
            EndAttackInProgress(_mode);
        }

        // Ends the networked visuals of an attack that was cut off mid-way
        // so nothing stays stuck on the host or on remote clients.
        private void EndAttackInProgress(Mode mode)
        {
            // Modes without a case leave no networked visual to close.
            switch (mode)
            {
                case Mode.DroneBomb:
                    SendHatch(false);
                    break;
                case Mode.DroneCable:
                    EndCable();
                    break;
                case Mode.DroneWhip:
                    EndWhip();
                    break;
                case Mode.DroneWind:
                    EndWind();
                    break;
            }
        }

        private void StopAttack()
        {
            // Cannon state is broadcast as stopped only from the host, and only when aiming or a
            // charge or firing phase was active.
            bool cannonActive = _cannonAiming || _attackPhase != AttackPhase.Cooldown;
            _attackPhase = AttackPhase.Cooldown;
            if (cannonActive && Game != null && Game.IsHost())
            {
                // Tell every client the cannon charge stopped.
                SendCannon(0, Vector3.zero, 0f);
            }
        }

        // Moves the game's kill look-at point to the drone, or to the
        // semibot head while the drone is not active.
        private void UpdateKillLookAt()
        {
            // The look-at transform and semibot head are looked up once. If either is missing
            // then, it stays missing.
            if (!_killLookAtResolved)
            {
                _killLookAtResolved = true;
                EnemyParent parent = ParentEnemy;
                Enemy gameEnemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : null;
                _killLookAt = gameEnemy != null ? gameEnemy.KillLookAtTransform : null;
                _semibotHead = semibotVisual != null
                    ? TransformSearch.FindDeep(semibotVisual.transform, "code_head_top")
                    : null;
                ModLog.Debug(() =>
                    $"[Shifter] kill look-at: {(_killLookAt != null ? _killLookAt.name : "none")}, semibot head: {(_semibotHead != null ? _semibotHead.name : "none")}");
            }
            if (_killLookAt == null)
            {
                return;
            }
            ShifterDroneVisual drone = Drone;
            // An active drone takes priority. With neither an active drone nor an active head, the
            // look-at point stays where it last was.
            if (drone != null && drone.isActiveAndEnabled)
            {
                _killLookAt.position = drone.transform.position;
            }
            else if (_semibotHead != null && _semibotHead.gameObject.activeInHierarchy)
            {
                _killLookAt.position = _semibotHead.position;
            }
        }

        // Aim point on the current target, or the own position without one.
        private Vector3 TargetAim()
        {
            if (_target == null)
            {
                return Position.ToUnity();
            }
            // Aims at the avatar behind the target when one exists, using the target's position as
            // the eye point.
            return AimPointOf(Game.GetPlayerAvatar(_target), _target.Position.ToUnity());
        }

        // A fixed fraction of the eye height above the avatar's origin;
        // without an avatar, half a metre below the eye.
        private static Vector3 AimPointOf(PlayerAvatar avatar, Vector3 eye)
        {
            if (avatar == null)
            {
                return eye + Vector3.up * AimOffset;
            }
            float feetY = avatar.transform.position.y;
            // Never lower than AimMinHeight above the feet. With feet at y 0, an eye at 1.6 and a
            // ratio of 0.6, the aim sits at 0.96 unless AimMinHeight is larger.
            float above = Mathf.Max(AimMinHeight, (eye.y - feetY) * AimHeightRatio);
            return new Vector3(eye.x, feetY + above, eye.z);
        }

        // A segment between the two points is unobstructed by level geometry.
        private bool HasClearShot(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Segments shorter than 0.01 m count as clear, and the ray stops 0.3 m before the end,
            // so geometry in that last stretch does not block the shot.
            if (distance < 0.01f || !ShifterPhysics.Raycast(from, delta / distance, distance - 0.3f,
                    ShifterPhysics.SolidLayers, EnemyRoot, false, out _))
            {
                return true;
            }
            return false;
        }
    }
}
