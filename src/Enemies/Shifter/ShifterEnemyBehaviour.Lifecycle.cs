/*
 * Runs the Shifter enemy's lifecycle and its drone engage logic. Unity's Awake, OnEnable and
 * OnDisable set up the component, reset its runtime state and keep the ActiveShifters registry
 * current. OnActiveUpdate runs visuals, sound and event hooks on every peer, then stops on
 * non-hosts. On the host it handles warp, blink and escape, stun, despawn requests and the
 * transform countdown, then hands off to UpdateMode. In the engage stages the drone holds an
 * overwatch point, descends, or flies overhead, and each stage falls back to a floor path search
 * that walks to a reachable point near where the target was last seen. The settings properties
 * read ShifterConfig and fall back to ShifterDefaults.
 */
using System;
using System.Collections.Generic;
using RallaNix.Config;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Game;
using RallaNix.Template;
using RallaNix.Template.Logic;
using UnityEngine;
using static RallaNix.Enemies.Shifter.ShifterCombatTuning;

namespace RallaNix.Enemies.Shifter
{
    public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
    {
        /// <summary>Engage stages: hold an overwatch spot, descend toward the target, or fly over it.</summary>
        private bool UpdateEngageStage(Vector3 bodyPos, Vector3 eye, Vector3 aim,
                                       bool seen, float dt, out bool stop)
        {
            // True means the current stage issued its flight command and keeps control this frame.
            // False means the stage or attack changed, or the overhead stage is not yet within
            // drop radius. Only the Descend stage sets stop, and it does so only when the descent
            // ends.
            stop = false;
            // Positive when the body is above the target's eye. LeaveOverwatch and the descent end
            // test both use this sign.
            float above = bodyPos.y - eye.y;
            switch (_stage)
            {
                case EngageStage.Overwatch:
                {
                    // The search for a new overwatch point runs only once per
                    // OverwatchRetargetInterval, not every frame.
                    _overwatchTimer -= dt;
                    if (_overwatchTimer <= 0f)
                    {
                        _overwatchTimer = OverwatchRetargetInterval;
                        // A successful search refreshes the point and _overwatchFoundTime, so the
                        // grace check below measures the time since the last successful search.
                        if (TryFindOverwatch(bodyPos, eye, aim, out var point))
                        {
                            if (!_overwatchOk)
                                ModLog.Debug(() => $"[Shifter] overwatch point {point} (dist {new Vector2(point.x - eye.x, point.z - eye.z).magnitude:F1}m)");
                            _overwatchOk = true;
                            _overwatchPoint = point;
                            _overwatchFoundTime = _stageTime;
                        }
                        else if (!_overwatchOk)
                        {
                            // Until a first point has been found, the drone stays in overwatch
                            // only while the target is seen and some long attack can reach it.
                            if (!seen || !TryGetLongReach(bodyPos, aim, out _, out _, out _, out _))
                            {
                                LeaveOverwatch(above, "no overwatch point");
                                return false;
                            }
                        }
                    }

                    // Once a point is known, it must be found again within OverwatchLostGrace.
                    // Otherwise overwatch ends, even though the old point is still being flown to.
                    if (_overwatchOk && _stageTime - _overwatchFoundTime > OverwatchLostGrace)
                    {
                        LeaveOverwatch(above, "lost the overwatch point");
                        return false;
                    }

                    if (_unreachTime > OverwatchTimeout)
                    {
                        LeaveOverwatch(above, $"could not fire for {5f:F0}s");
                        return false;
                    }

                    // With no point yet, the drone holds position instead of flying.
                    if (_overwatchOk) CmdFly(_overwatchPoint, DroneCombatSpeed, true);
                    else CmdFlyHold();   // no overwatch point yet: hold still rather than drift under the target
                    return true;
                }
                case EngageStage.Descend:
                {
                    // The stage point sinks by speed × ratio × dt each frame. For example, speed
                    // 4, ratio 0.5 and dt 0.02 lower it by 0.04.
                    _stagePoint.y -= DroneCombatSpeed * DescendSpeedRatio * dt;
                    Vector3 p = LimitFlyHeight(_stagePoint);
                    // If LimitFlyHeight pushed the lowered point back up by more than
                    // 0.05, the floor has stopped the descent. A running
                    // stuck-fire timer also ends it.
                    bool floorStop = p.y > _stagePoint.y + 0.05f || _stuckFireTimer > 0f;
                    // The descent ends when the body drops below the target's eye or the floor
                    // stops it. stop = true tells the caller the descent is over.
                    if (above < 0f || floorStop)
                    {
                        stop = true;
                        // A long attack is preferred when the target is seen and one can reach it;
                        // otherwise the path approach takes over. In both cases the reason names
                        // the condition that ended the descent.
                        if (seen && TryGetLongReach(bodyPos, aim, out bool under, out bool canShoot,
                                                    out bool canWhip, out float whipDist))
                        {
                            StartLongAttack(under, canShoot, canWhip, whipDist,
                                            above < 0f ? "descended below the target" : "descended to the floor");
                        }
                        else
                        {
                            SetStage(EngageStage.PathApproach,
                                     above < 0f ? "descended below the target" : "descended to the floor");
                        }
                        return false;
                    }

                    if (_stageTime > DescendTimeout)
                    {
                        SetStage(EngageStage.PathApproach, $"descend timed out ({8f:F0}s)");
                        return false;
                    }

                    // The drone flies to the clamped point p while _stagePoint keeps sinking. Once
                    // the clamp lifts p by more than 0.05, floorStop fires on the next frame.
                    CmdFly(p, DroneCombatSpeed * DescendSpeedRatio, true);
                    return true;
                }
                default:
                {
                    // The fallback stage flies GrenadeHeightAboveEye above the target's eye. Only
                    // the horizontal distance is checked against GrenadeDropRadius, not the
                    // height.
                    CmdFly(eye + Vector3.up * GrenadeHeightAboveEye, DroneGrenadeSpeed, false);
                    float horizDist = new Vector2(bodyPos.x - eye.x, bodyPos.z - eye.z).magnitude;
                    if (horizDist <= GrenadeDropRadius)
                    {
                        return true;
                    }
                    // After OverheadTimeout the drone switches to the path approach. The method
                    // returns false whether or not that switch happens.
                    if (_stageTime > OverheadTimeout)
                    {
                        SetStage(EngageStage.PathApproach, "could not get over the target");
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Walks on the floor toward a fixed reachable goal near the last seen position, facing and
        /// aiming every frame. The search ends either by returning to engage or by dropping the
        /// target.
        /// </summary>
        private void UpdateFloorSearch(Vector3 bodyPos, float dt)
        {
            Vector3 goal = PathApproachGoal();
            // Sight means a target exists and was seen within LostAimSeconds.
            bool hasSight = _target != null && SeenWithin(LostAimSeconds);

            // The stop is issued first, so every early return below leaves the body stopped. Only
            // the last line issues a walk.
            CmdStop();
            CmdFace((_lastSeenPosition - Position).Horizontal(), TurnSpeed);
            KeepAiming(hasSight && _target != null ? TargetAim() : AimPointOf(null, _lastSeenPosition.ToUnity()), dt);
            // _pathSeenSince is -1 while there is no sight. It records Time.time on the first
            // frame of unbroken sight, which the PathFoundSeconds check then measures from.
            if (!hasSight)
            {
                _pathSeenSince = -1f;
            }
            else if (_pathSeenSince < 0f)
            {
                _pathSeenSince = Time.time;
            }

            float horizDist = new Vector2(bodyPos.x - goal.x, bodyPos.z - goal.z).magnitude;
            // Counts as arrived within 1 m horizontally; height is ignored.
            bool arrived = horizDist < 1f;
            // With sight, any one of three things returns to engage: arriving, sight held for
            // PathFoundSeconds, or being close on the same floor after PathCloseMinSeconds.
            if (hasSight)
            {
                if (arrived) { EndFloorSearch(_lookout ? "seen after the look-up" : "arrived"); return; }
                if (Time.time - _pathSeenSince >= PathFoundSeconds)
                {
                    EndFloorSearch($"seen for {1.5f:F1}s");
                    return;
                }
                if (_stageTime >= PathCloseMinSeconds && IsCloseOnSameFloor(bodyPos))
                {
                    EndFloorSearch($"close to the target ({2f:F0}m)");
                    return;
                }
            }
            // Arriving without sight starts a look-up at the last seen position. The search fails
            // only when UpdateSearchLookUp reports it is done.
            if (arrived)
            {
                if (UpdateSearchLookUp(_lastSeenPosition.ToUnity(), dt)) FloorSearchFailed("arrived, not seen");
                return;
            }
            if (_walkBlocked)
            {
                // _searchLooked is set only outside lookout and when the target is not within
                // drone detection distance of the body.
                bool fromDrone = _target != null &&
                    (_target.Position.ToUnity() - bodyPos).magnitude <= DroneDetectionDistance;
                if (!_lookout && !fromDrone) _searchLooked = true;
                // Looks at the live target if there is one, else at the last seen position.
                Vector3 lookAt = _target != null ? _target.Position.ToUnity() : _lastSeenPosition.ToUnity();
                if (UpdateSearchLookUp(lookAt, dt)) FloorSearchFailed("stuck on the path");
                return;
            }
            if (_stageTime > PathApproachTimeout) { FloorSearchFailed("timed out (15s)"); return; }
            CmdWalk(goal.ToVec3(), DroneCombatSpeed);
        }

        private void EndFloorSearch(string reason)
        {
            ModLog.Debug(() => $"[Shifter] stage {_stage} -> engage again ({reason}, {_stageTime:F1}s)");
            BeginEngage();
        }

        /// <summary>
        /// The target is cleared before CombatSearchFailed runs, so that call sees no target.
        /// </summary>
        private void FloorSearchFailed(string reason)
        {
            ModLog.Debug(() => $"[Shifter] floor path search failed ({reason}, {_stageTime:F1}s)");
            _target = null;
            CombatSearchFailed();
        }

        /// <summary>
        /// Close means horizontally within PathCloseDistance and vertically within
        /// PathCloseSameFloorHeight. It is always false without a target.
        /// </summary>
        private bool IsCloseOnSameFloor(Vector3 bodyPos)
        {
            if (_target == null) return false;
            Vector3 t = _target.Position.ToUnity();
            float dist = new Vector2(bodyPos.x - t.x, bodyPos.z - t.z).magnitude;
            return dist <= PathCloseDistance && Mathf.Abs(bodyPos.y - t.y) <= PathCloseSameFloorHeight;
        }

        /// <summary>
        /// A positive setting overrides the detector's distance; zero or a negative value falls
        /// back to _droneDetection.Distance.
        /// </summary>
        private float DroneDetectionDistance =>
            DroneDetectionRadiusSetting > 0f ? DroneDetectionRadiusSetting : _droneDetection.Distance;

        /// <summary>Keeps the path approach target stable so the navigation builder does not restart every frame.</summary>
        private Vector3 PathApproachGoal()
        {
            Vector3 source = _lastSeenPosition.ToUnity();
            // The goal is recomputed only when the last seen position moves more than 0.5 m, since
            // 0.25 is a squared distance. A move of 0.4 m (0.16) keeps the old goal; a move of 0.6
            // m (0.36) recomputes it.
            if (!_pathGoalValid || (source - _pathGoalSource).sqrMagnitude > 0.25f)
            {
                _pathGoalValid = true;
                _pathGoalSource = source;
                _pathGoal = Game.ClampToReachable(this, _lastSeenPosition).ToUnity();
            }
            return _pathGoal;
        }

        /// <summary>Leaves the overwatch: descends when well above the target, else takes the path.</summary>
        private void LeaveOverwatch(float above, string reason)
        {
            // The comparison uses >=, so being exactly DescendMinAboveEye above the target still
            // descends.
            SetStage(above >= DescendMinAboveEye ? EngageStage.Descend : EngageStage.PathApproach, reason);
        }

        private bool TryGetLongReach(Vector3 bodyPos, Vector3 aim, out bool under, out bool canShoot,
                                     out bool canWhip, out float whipDistance)
        {
            // under comes from TargetUnderBody whether or not a drone exists.
            under = TargetUnderBody(out _);
            canShoot = false;
            canWhip = false;
            // MaxValue stays when there is no drone or no arms, so every whip band check fails.
            whipDistance = float.MaxValue;

            var drone = Drone;
            if (drone != null)
            {
                drone.TryGetMuzzle(out Vector3 muzzle, out _);
                float dist = (aim - muzzle).magnitude;
                // A shot needs the aim point within AttackRange of the muzzle and a clear line
                // between them.
                canShoot = dist <= AttackRange && HasClearShot(muzzle, aim);

                if (drone.HasArms)
                {
                    Vector3 origin = WhipOrigin();
                    Vector3 whipAim = WhipAimPoint();
                    whipDistance = (whipAim - origin).magnitude;
                    // The whip measures from WhipOrigin to WhipAimPoint and needs that distance
                    // within WhipBandMax plus a clear line.
                    canWhip = whipDistance <= WhipBandMax && HasClearShot(origin, whipAim);
                }
            }

            // Any one of the three reach options is enough.
            return under || canShoot || canWhip;
        }

        /// <summary>Weighted pick among the attacks that can reach the target.</summary>
        private void StartLongAttack(bool under, bool canShoot, bool canWhip, float whipDistance, string why)
        {
            // A target under the body always gets Wind, whatever else could reach it.
            if (under)
            {
                StartAttack(AttackKind.Wind, why);
                return;
            }

            // The whip share is zero below WhipBandMin and full WhipShare up to WhipBandFull, then
            // falls linearly to zero at WhipBandMax. For example, with Full 4, Max 8, share 0.6
            // and a distance of 6, the result is 0.6 × (1 − 2/4) = 0.3.
            float pWhip = 0f;
            if (canWhip && whipDistance >= WhipBandMin)
            {
                pWhip = whipDistance <= WhipBandFull
                    ? WhipShare
                    : WhipShare * Mathf.Clamp01(1f - (whipDistance - WhipBandFull) / (WhipBandMax - WhipBandFull));
            }
            // Each side's weight is scaled by Repeat for its attack kind, then normalised into
            // pickWhip, which is 0 when both weights are 0.
            float wWhip = pWhip * Repeat(AttackKind.Whip);
            float wShot = (1f - pWhip) * Repeat(AttackKind.Blaster);
            float pickWhip = wWhip + wShot > 0f ? wWhip / (wWhip + wShot) : 0f;
            // Without a shot, whip is certain if it can whip. With both available, pickWhip
            // decides, so a whip under WhipBandMin gives pickWhip 0, and Random.value < 0 is never
            // true, so the Blaster is chosen. With neither available, the result is Blaster.
            bool whip = canWhip && (!canShoot || UnityEngine.Random.value < pickWhip);
            StartAttack(whip ? AttackKind.Whip : AttackKind.Blaster, why);
        }

        private void StartAttack(AttackKind kind, string why)
        {
            // The distance is used only for the log, and is 0 without a target.
            float distance = _target != null ? (_target.Position - Position).Magnitude : 0f;
            ModLog.Debug(() => $"[Shifter] attack {kind} after {why} ({_flow}/{_stage}, {distance:F1}m)");
            // Grenade maps to DroneBomb. Blaster and any other kind map to DroneAttack.
            switch (kind)
            {
                case AttackKind.Wind: SetMode(Mode.DroneWind, why); break;
                case AttackKind.Whip: SetMode(Mode.DroneWhip, why); break;
                case AttackKind.Grenade: SetMode(Mode.DroneBomb, why); break;
                default: SetMode(Mode.DroneAttack, why); break;
            }
        }

        private bool TryFindOverwatch(Vector3 from, Vector3 eye, Vector3 aim, out Vector3 point)
        {
            // The horizontal vector points from the target's eye toward the drone, so candidate
            // points keep the drone's current bearing.
            Vector3 toFrom = new Vector3(from.x - eye.x, 0f, from.z - eye.z);
            float len = toFrom.magnitude;
            // When the drone is within 0.1 m of the target horizontally, a fixed forward
            // direction replaces the division by a near-zero length.
            Vector3 dir = len > 0.1f ? toFrom / len : Vector3.forward;

            // The first try uses OverwatchKeepDistance. The second uses the current horizontal
            // distance clamped to the min/max range; for example, a distance of 20 with a range of
            // 6 to 12 tries 12.
            if (TryOverwatchPointAt(from, eye, aim, dir, OverwatchKeepDistance, out point))
                return true;
            float flankDist = Mathf.Clamp(len, OverwatchMinDistance, OverwatchMaxDistance);
            return TryOverwatchPointAt(from, eye, aim, dir, flankDist, out point);
        }

        private bool TryOverwatchPointAt(Vector3 from, Vector3 eye, Vector3 aim, Vector3 dir,
                                         float distance, out Vector3 point)
        {
            // The candidate is raised OverwatchHeightAboveEye above the eye, then height-limited.
            // It is rejected if the limit pushes it below OverwatchMinAboveEye, if the flight line
            // from the drone is blocked, or if it has no clear shot at the aim point.
            point = LimitFlyHeight(new Vector3(
                eye.x + dir.x * distance, eye.y + OverwatchHeightAboveEye, eye.z + dir.z * distance));
            if (point.y < eye.y + OverwatchMinAboveEye) return false;   // under the target
            if (IsFlightBlocked(from, point)) return false;               // no clear flight line
            return HasClearShot(point, aim);
        }

        private AudioClip BombTickClip()
        {
            // Fills bombTickSound with the game's clips only while it has none, then returns its
            // first clip or null.
            if (!SoundUtil.HasClips(bombTickSound))
            {
                var game = FindGameBombTick();
                if (game != null) bombTickSound.Sounds = game;
            }
            return SoundUtil.HasClips(bombTickSound) ? bombTickSound.Sounds[0] : null;
        }

        /// <summary>Finds the game's grenade tick clips: borrowed prefab first, else any loaded grenade.</summary>
        private static AudioClip[] FindGameBombTick()
        {
            // The static cache is reused while its first clip still exists as a Unity object.
            // Otherwise it is cleared, and a new lookup runs at most once per BombTickRetrySeconds
            // of real time.
            if (_gameBombTick != null && _gameBombTick.Length > 0 && _gameBombTick[0] != null)
                return _gameBombTick;
            _gameBombTick = null;
            if (Time.realtimeSinceStartup < _bombTickRetryAt)
                return null;
            // The next retry time is set before the lookup, so a throwing or failing lookup also
            // waits out the interval.
            _bombTickRetryAt = Time.realtimeSinceStartup + BombTickRetrySeconds;
            try
            {
                var fromPrefab = BorrowedAssets.GrenadeTickClips();
                if (fromPrefab != null)
                {
                    _gameBombTick = fromPrefab;
                    ModLog.Debug(() => "[Shifter] bomb tick: using game sound '" + fromPrefab[0].name + "' (from prefab)");
                    return _gameBombTick;
                }
                // FindObjectsOfTypeAll also returns inactive objects. The first grenade with tick
                // clips wins.
                var grenades = Resources.FindObjectsOfTypeAll<ItemGrenade>();
                for (int i = 0; i < grenades.Length; i++)
                {
                    var grenade = grenades[i];
                    if (grenade != null && SoundUtil.HasClips(grenade.soundTick))
                    {
                        _gameBombTick = grenade.soundTick.Sounds;
                        ModLog.Debug(() => "[Shifter] bomb tick: using game sound '" + grenade.soundTick.Sounds[0].name + "'");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                ModLog.Warn("[Shifter] bomb tick sound lookup failed: " + e.Message);
            }
            // The missing-sound warning is keyed, so it is logged only once however many lookups
            // fail.
            if (_gameBombTick == null)
                ModLog.WarnOnce("shifter.bombTick", "[Shifter] grenade tick sound not found (tried Resources 'items/Item Grenade Explosive' and loaded grenades)");
            return _gameBombTick;
        }

        /// <summary>
        /// True for DroneEngage and the five drone attack modes.
        /// </summary>
        private static bool IsDroneFight(Mode m) =>
            m == Mode.DroneEngage || m == Mode.DroneAttack || m == Mode.DroneBomb ||
            m == Mode.DroneCable || m == Mode.DroneWhip || m == Mode.DroneWind;

        protected override string LogTag => DisplayNameEn;

        /// <summary>
        /// Stun is blocked for as long as any of the lock flags is set.
        /// </summary>
        public bool BlocksStun => IsLocked;

        private bool IsLocked => _settling || _transformVisual || _warping || _blinking || _escaping;

        /// <summary>
        /// Damage is blocked during warp, blink and escape, and during the transform visual only
        /// when the TransformInvincible setting is on.
        /// </summary>
        public bool BlocksDamage =>
            _warping || _blinking || _escaping || (_transformVisual && TransformInvincibleSetting);

        /// <summary>
        /// The component is looked up on first access and cached. The lookup repeats while the
        /// cache compares equal to null.
        /// </summary>
        private Enemy GameEnemy =>
            _gameEnemy != null ? _gameEnemy : (_gameEnemy = GetComponent<Enemy>());

        /// <summary>
        /// new hides the base ParentEnemy member with this cached lookup.
        /// </summary>
        private new EnemyParent ParentEnemy =>
            _parentEnemy != null ? _parentEnemy : (_parentEnemy = GetComponentInParent<EnemyParent>());

        private ShifterDroneVisual Drone => semibotVisual != null ? semibotVisual.Drone : null;

        /// <summary>
        /// This is null when Parameters is not a ShifterConfig, and then every setting below uses
        /// its ShifterDefaults value.
        /// </summary>
        private ShifterConfig ShifterSettings => Parameters as ShifterConfig;

        private float TransformSeconds => ShifterSettings?.TransformSeconds ?? ShifterDefaults.TransformSeconds;

        private ShifterSpawnForm SpawnFormSetting =>
            ShifterSettings?.SpawnForm ?? ShifterDefaults.SpawnForm;

        private float DroneDetectionRadiusSetting => ShifterSettings?.DroneDetectionRadius ?? ShifterDefaults.DroneDetectionRadius;

        /// <summary>
        /// The default chat lines form one string separated by '|'.
        /// </summary>
        private string ChatPhrasesSetting =>
            ShifterSettings?.ChatPhrases ?? "hello?|is anyone there?|wait for me|this way|i found something|let's go|hmm|over here|help me|sos sos|please help|i need help|i'm stuck|i can't move|come here quick|don't leave me|can anyone hear me?|please come back";

        private int BombDamageSetting => ShifterSettings?.BombDamage ?? ShifterDefaults.BombDamage;

        private int CableSwingDamageSetting => ShifterSettings?.CableSwingDamage ?? ShifterDefaults.CableSwingDamage;

        private int WhipThrowDamageSetting => ShifterSettings?.WhipThrowDamage ?? ShifterDefaults.WhipThrowDamage;

        private int WindDamageSetting => ShifterSettings?.WindDamage ?? ShifterDefaults.WindDamage;

        private int EnergyShotDamageSetting => ShifterSettings?.EnergyShotDamage ?? ShifterDefaults.EnergyShotDamage;

        private int BodyExplosionDamageSetting => ShifterSettings?.BodyExplosionDamage ?? ShifterDefaults.BodyExplosionDamage;

        private bool TransformInvincibleSetting => ShifterSettings?.TransformInvincible ?? ShifterDefaults.TransformInvincible;

        private Vector3 BodyPosition
        {
            get
            {
                Transform body = Game.GetBodyTransform(this);
                // Falls back to the enemy's logical Position when there is no body transform.
                return body != null ? body.position : Position.ToUnity();
            }
        }

        /// <summary>
        /// With _lastSeenTime reset to -999 this is false until the target is first seen, unless
        /// seconds is very large.
        /// </summary>
        private bool SeenWithin(float seconds) => Time.time - _lastSeenTime <= seconds;

        /// <summary>
        /// Drone spawns happen with AlwaysDrone, or with DroneAfterTransform once a transform has
        /// taken place.
        /// </summary>
        private bool SpawnAsDrone =>
            SpawnFormSetting == ShifterSpawnForm.AlwaysDrone ||
            (SpawnFormSetting == ShifterSpawnForm.DroneAfterTransform && _hasTransformed);

        private void Awake()
        {
            try
            {
                // A failed Initialize is logged and not rethrown, so the component stays alive
                // with whatever state it reached.
                Initialize(RallaNixPlugin.ShifterConfig, new RepoGameBridge());
            }
            catch (Exception e)
            {
                ModLog.Error($"[Shifter] Awake/Initialize failed: {e}");
            }
        }

        protected override void OnInitialized()
        {
            Game.ConfigureHealth(this, Parameters.MaxHealth, Parameters.ImpactLightDamage,
                                 Parameters.ImpactMediumDamage, Parameters.ImpactHeavyDamage);
            ApplyFormDetection(_form);
            EnableVanillaStuckDespawn();
            bool floaterDisabled = DisableFloaterAi();
            // Spawn and death are hooked only once, and only when DisableFloaterAi returned false.
            if (!_spawnDeathHooked && !floaterDisabled)
            {
                Game.HookSpawn(this, OnGameSpawn);
                _spawnDeathHooked = Game.HookDeath(this, OnGameDeath);
                ModLog.Debug(() => $"[Shifter] spawn/death handled by Shifter (hooked={_spawnDeathHooked})");
            }
            BorrowedAssets.PreloadForShifter();
            ShifterVoice.Preload();
            ApplyLocalizedName(DisplayNameEn, DisplayNameJa, true);
            ModLog.Debug(() => $"[Shifter] initialized: hp={Parameters.MaxHealth} vision semibot={Parameters.DetectionRadius} "
                               + $"drone={DroneDetectionRadiusSetting} "
                               + $"transform={TransformSeconds}s");
        }

        private void OnEnable()
        {
            // Each enable starts in semibot form. Form setup is skipped while Game or Parameters
            // is still null.
            _form = Form.Semibot;
            if (Game != null && Parameters != null)
            {
                ApplyFormDetection(Form.Semibot);
                ApplyFormShape(Form.Semibot);
                ApplyActionMultiplier(Form.Semibot);
                Game.SetBodyFollowPoint(this, null);
            }
            ResetRuntimeState();
            // Registered without duplicates; OnDisable removes the entry.
            if (!ActiveShifters.Contains(this)) ActiveShifters.Add(this);
            if (semibotVisual != null)
            {
                semibotVisual.SetSemibotForm(true);
                semibotVisual.ResetVisual();
            }
            Drone?.ResetWhip();
            if (_whipHold != null) _whipHold.Clear();
            _presence = 0f;
            _presenceTarget = 0f;
            semibotVisual?.SetPresence(0f);
            _spawnFxTimer = SpawnFxDelay;
            // The first voice preparation waits a random time between VoicePrepareMinSeconds and
            // VoicePrepareMaxSeconds.
            _voicePrepareTimer = UnityEngine.Random.Range(VoicePrepareMinSeconds, VoicePrepareMaxSeconds);
            _voicePrepareFailures = 0;
            // OnActiveUpdate counts this grace timer down.
            _spawnGraceTimer = SpawnPathGraceSeconds;
            _enableTime = Time.time;
            _collapsedSeconds = 0f;
            if (ModLog.Verbose)
                ModLog.Debug(() => $"[Shifter] spawned (enable) (form={_form}, color={_colorIndex}, presence={_presence:F2}, pos={transform.position})");
        }

        private void ResetRuntimeState()
        {
            _mapOpen = false;
            _colorPicked = false;
            _mode = Mode.Idle;
            _modeEntered = false;
            _modeTimer = 0f;
            _target = null;
            // The -999 timestamps make "seen recently" and "grabbed recently" checks fail until a
            // real event occurs.
            _lastSeenTime = -999f;
            _stalkSeconds = 0f;
            _transformCountdown = false;
            _fallTimer = 0f;
            _lastGrabbedTime = -999f;
            _standBlend = 1f;
            _standWait = 0f;
            _stalkRunning = false;
            _hurtPending = false;
            _wasStunned = false;
            _transformVisual = false;
            _transformStarted = false;
            _settling = false;
            _warping = false;
            _warpDespawned = false;
            _warpRetried = false;
            _blinking = false;
            _escaping = false;
            _escapeMoved = false;
            _pathTimer = 0f;
            _attackPhase = AttackPhase.Cooldown;
            _phaseTimer = 0f;
            _flyActive = false;
            _flyWant = null;
            _propStartupDone = false;
            // -1 marks the prop startup sound as inactive; OnActiveUpdate counts it down only
            // while it is at least 0.
            _propSoundTimer = -1f;
            _cannonAiming = false;
            _chargeTime = -1f;
            _stalkHolding = false;
            _idleNudging = false;
            _roamWithMap = false;
            _lastSeenPosition = default(Vec3);
            _bombDropped = false;
            _cablePhase = 0;
            _cableHits = 0;
            _cableSwinging = false;
            _cableRetryTimer = 0f;
            _walkBlocked = false;
            _lowFlight = false;
            _rapidHit = false;
            _aimSendTimer = 0f;
            _moveKind = MoveKind.None;
            _faceSet = false;
            _flyFollowsNav = false;
            // The -1 and MinValue values here mark a hover height, chat timer and hold height as
            // not set.
            _holdMinY = float.MinValue;
            _holdValid = false;
            _pathState = PathState.Unchecked;
            _unstickTimer = 0f;
            _noDirectTimer = 0f;
            _stuckFireTimer = 0f;
            _tryingStuckTimer = 0f;
            _flyTrying = false;
            _leavingAfterAttacks = false;
            _ignoreSightTimer = 0f;
            _lookout = false;
            _lookoutChecked = false;
            _lookoutDescend = false;
            ResetLookoutRun();
            _hoverHeight = -1f;
            _chatTimer = -1f;
            _pendingChat = null;
            _warpRespawnDelay = 0f;
            ResetCombatState();
            ResetHurtFlash();
            ResetStuckState();
        }

        private void OnDisable()
        {
            ActiveShifters.Remove(this);
            _voice.CancelWarmup();
            _voice.Stop();
        }

        protected override void OnActiveUpdate()
        {
            // Everything up to the host check runs on every peer; the host alone drives behaviour
            // after it.
            float dt = Time.deltaTime;
            BindVisual();
            if (_spawnGraceTimer > 0f) _spawnGraceTimer -= dt;

            // A presence failure is logged, throttled to once per 30 s, and never
            // stops the frame.
            try
            {
                UpdatePresence(dt);
            }
            catch (Exception e)
            {
                ModLog.WarnThrottled("shifter.presenceUpdate", "[Shifter] presence update failed: " + e.Message,
                                     30f);
            }

            // Game event hooks are retried every frame until they succeed. Detection for the
            // current form is applied again right after the hook attempt.
            if (!_hooked)
            {
                _hooked = Game.HookGameEvents(this, OnPlayerSeen, (IKnockbackTarget _) => { },
                                              OnNoiseHeard, OnGrabbedByPlayer);
                ApplyFormDetection(_form);
            }
            if (!_hurtHooked) _hurtHooked = Game.HookHurt(this, OnHurt);
            if (!_impactHooked) _impactHooked = Game.HookImpacts(this, OnImpact);

            // When the countdown crosses zero, the prop startup sound plays once at the drone, or
            // at the body when there is no drone. The negative value then stops further countdown.
            if (_propSoundTimer >= 0f)
            {
                _propSoundTimer -= dt;
                if (_propSoundTimer < 0f)
                {
                    _propStartupDone = true;
                    var drone = Drone;
                    PlaySound(propStartupSound, drone != null ? drone.transform.position : Position.ToUnity(), 1f);
                }
            }

            UpdateDroneLoopSound();
            UpdateHurtFlash(dt);
            if (_shapeCaptured) UpdateBodyShape();
            UpdateKillLookAt();
            TickLocalizedName(dt, DisplayNameEn, DisplayNameJa);
            // A locked Shifter is held in place again each frame for HoldSeconds.
            if (IsLocked) Game.HoldInPlace(this, HoldSeconds);
            UpdateCannonVisual(dt);
            UpdateVoicePrepare(dt);
            UpdatePendingChat();
            if (_blinking) UpdateBlink(dt);

            if (!Game.IsHost()) return;

            // On the host's first frame the colour is picked and sent, and the configured spawn
            // form is applied.
            if (!_colorPicked)
            {
                _colorPicked = true;
                PickAndSendColor();
                if (SpawnAsDrone) SetForm(Form.Drone, $"spawn form {SpawnFormSetting}");
                if (ModLog.Verbose)
                    ModLog.Debug(() => $"[Shifter] spawn setup (form={_form}, color={_colorIndex}, presence={_presence:F2}, pos={Position}, t since enable={Time.time - _enableTime:F2}s)");
            }

            // Flight and movement stop during warp, blink and escape. Warp takes precedence, and
            // blink was already updated above, so it needs nothing further here.
            if (_warping || _blinking || _escaping)
            {
                ReleaseFlight();
                Game.StopMoving(this);
                if (_warping)
                {
                    UpdateWarp(dt);
                    return;
                }
                if (_escaping) UpdateEscape(dt);
                return;
            }

            TrackFall(dt);
            TrackTargetSight(dt);
            TickCombatTimers(dt);

            // Being stunned mid-transform turns into an escape. Otherwise, the first stunned frame
            // closes the map and stops combat, and the stuck watchdog runs on each stunned frame.
            if (Game.IsStunned(this))
            {
                if (_mode == Mode.Transform)
                {
                    EscapeTransform("stunned while transforming");
                    return;
                }
                if (!_wasStunned)
                {
                    _wasStunned = true;
                    _recoverTimer = 0f;
                    SetMapOpen(false);
                    StopCombatState();
                    ModLog.Debug(() => $"[Shifter] stunned (mode was {_mode})");
                }
                UpdateStuckWatchdog(false, true, dt);
                return;
            }

            // On the first free frame after a stun, a pending hurt in semibot form starts the
            // transform; otherwise the mode goes to Idle.
            if (_wasStunned)
            {
                _wasStunned = false;
                SetMode(_hurtPending && _form == Form.Semibot ? Mode.Transform : Mode.Idle, "recovered from stun");
            }

            if (Game.IsDespawnRequested(this))
            {
                bool transforming = _mode == Mode.Transform;
                // A respawn delay is passed only when the despawn came during a transform.
                WarpOut($"despawn requested by game (mode was {_mode}, cause={Game.DescribeDespawnCause(this)})",
                        transforming ? WarpRespawnSeconds : 0f);
                return;
            }

            // The countdown runs only in semibot form outside Transform. For example, with
            // TransformSeconds at 10, the transform starts on the first frame after 10 s of
            // accumulated time.
            if (_form == Form.Semibot && _transformCountdown && _mode != Mode.Transform)
            {
                _stalkSeconds += dt;
                if (_stalkSeconds >= TransformSeconds)
                {
                    SetMode(Mode.Transform, $"{_stalkSeconds:F0}s since first seen");
                    return;
                }
            }

            UpdateChatter(dt);
            // While FollowsPath is set and ReturnToPath returns false, the mode update is skipped.
            // FinishFrame still runs and receives that flag.
            bool returningToPath = FollowsPath && !ReturnToPath();
            if (!returningToPath) UpdateMode(dt);
            FinishFrame(dt, returningToPath);
        }

        private void UpdateMode(float dt)
        {
            // Any mode value without a case here gets no update this frame.
            switch (_mode)
            {
                case Mode.Idle: UpdateIdle(dt); break;
                case Mode.Roam: UpdateRoam(dt); break;
                case Mode.Investigate: UpdateInvestigate(dt); break;
                case Mode.Leave: UpdateLeave(dt); break;
                case Mode.Notice: UpdateNotice(dt); break;
                case Mode.Stalk: UpdateStalk(dt); break;
                case Mode.Transform: UpdateTransform(dt); break;
                case Mode.DroneEngage: UpdateDroneEngage(dt); break;
                case Mode.DroneAttack: UpdateDroneAttack(dt); break;
                case Mode.DroneBomb: UpdateDroneBomb(dt); break;
                case Mode.DroneCable: UpdateDroneCable(dt); break;
                case Mode.DroneWhip: UpdateDroneWhip(dt); break;
                case Mode.DroneWind: UpdateDroneWind(dt); break;
            }
        }
    }
}
