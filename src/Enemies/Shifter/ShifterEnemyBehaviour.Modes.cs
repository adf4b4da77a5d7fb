using System;
using System.Linq;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Template;
using RallaNix.Template.Logic;
using UnityEngine;
using static RallaNix.Enemies.Shifter.ShifterCombatTuning;

namespace RallaNix.Enemies.Shifter;

public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
{
    // Every mode ends its frame here: move, fly, report being stuck, watchdog
    private void FinishFrame(float dt, bool returning)
    {
        bool driving = ApplyMovement();
        UpdateDroneFlight(dt);
        bool walking = _mode == Mode.Roam || _mode == Mode.Investigate
                                          || _mode == Mode.Leave || OnPathApproach;
        if (_form == Form.Drone && !DroneFlying && !_blinking)
        {
            Vector3 bodyPos = Position.ToUnity();
            // && binds before ||, so a return flight always counts as trying while other moves
            // count only when driving in a walking mode. WalkStuckSeconds is the stuck
            // limit.
            if (TickTryingStuck(bodyPos, driving && walking || returning, dt, WalkStuckSeconds))
            {
                if (OnPathApproach && !returning)
                {
                    // On a follow path blinking off it is wrong: stop and report
                    _walkBlocked = true;
                    ModLog.Debug(() => $"[Shifter] floor path search blocked at {bodyPos}");
                }
                else if (!BlinkToPath("stuck while " +
                                      (ModLog.Verbose ? $"{_mode}, touching={DescribeTouching(bodyPos)}" : _mode.ToString())))
                    _walkBlocked = true; // nowhere clear to blink to: report failure so callers stop early
            }
        }
        UpdateStuckWatchdog(driving && walking || _flyTrying, _mode == Mode.Transform || _blinking, dt);
    }

    // The player stepped into view. Seeing always refreshes the sight stamp (the transform delay restarts),
    // but only a running fight keeps or switches its target
    private void OnPlayerSeen(ITarget player)
    {
        if (Game == null || !Game.IsHost() || _warping || _mode == Mode.Transform) return;
        _lastSeenTime = Time.time;
        _lastSeenPosition = player.Position;
        _transformCountdown = true;
        bool hunting = _mode == Mode.Stalk || IsDroneFight(_mode);
        // Only DroneEngage takes back a lost target. A Stalk with no target is not resumed here.
        if (hunting && _target == null && _mode == Mode.DroneEngage) _target = player; // a lost drone target comes back
        else if (hunting && _target != null)
        {
            // Another player takes over only once it is clearly closer than the current target,
            // so the two of them are not re-picked every frame
            bool canSwitch = _mode == Mode.Stalk || _mode == Mode.DroneEngage;
            // Switching applies in Stalk and DroneEngage only. The newcomer must be more than 1m
            // closer: with the target at 10m, a player at 9.5m changes nothing and one at 8.9m
            // takes over.
            if (canSwitch && Game.GetTargetId(player) != Game.GetTargetId(_target)
                      && (player.Position - Position).Magnitude < (_target.Position - Position).Magnitude - 1f)
                _target = player;
        }
        else if (_mode != Mode.Notice && Searching && ((_mode != Mode.Leave || !_leavingAfterAttacks)
                                                       && _ignoreSightTimer <= 0f))
        {
            // A shifter that just left its own fight ignores sightings until it may engage again
            _target = player;
            NoteReengaged();
            SetMode(Mode.Notice, "saw player");
        }
    }

    // A noise was heard: idle, roaming or investigating shifters go to it, unless a lookout is running
    private void OnNoiseHeard(Vec3 position)
    {
        if (Game == null || !Game.IsHost() || _warping) return;
        if (_mode == Mode.Idle || _mode == Mode.Roam
                               || (_mode == Mode.Investigate && !_lookout))
        {
            _destination = Game.ClampToReachable(this, position);
            _noiseSpot = position.ToUnity();
            if (_mode == Mode.Investigate) _searchLooked = false; // refresh the look-around at the new spot
            else SetMode(Mode.Investigate, "heard noise");
        }
    }

    // A player grabbed the body: aware, like being spotted, unless already hunting
    private void OnGrabbedByPlayer(ITarget player)
    {
        // The grab stamp is set before the mode guards, so a hunting or transforming shifter still
        // records grabs for NotByPlayerReason.
        if (Game != null && Game.IsHost()) _lastGrabbedTime = Time.time;
        if (Game == null || !Game.IsHost() || _warping || _mode == Mode.Transform || _mode == Mode.Stalk ||
            IsDroneFight(_mode)) return;
        _target = player;
        _lastSeenTime = Time.time; // a grab is as good as a sighting for the transform delay
        _lastSeenPosition = player.Position;
        _transformCountdown = true;
        // A grab clears any pending ignore, so the shifter reacts even right after leaving a
        // fight.
        _ignoreSightTimer = 0f; // a grab is a deliberate catch, sight judgement no longer applies
        NoteReengaged();
        SetMode(Mode.Notice, "grabbed by player");
    }

    // A damage event: escape a running transform, or decide on the host whether the hurt starts one
    private void OnHurt()
    {
        StartHurtFlash();
        PlaySound(hurtSound, Position.ToUnity(), 1f);
        if (Game == null || !Game.IsHost()) return;
        if (_mode == Mode.Transform)
        {
            if (_transformVisual) EscapeTransform("hurt while transforming");
            return;
        }

        if (_form == Form.Drone)
        {
            // Drone hurt: sightings count again, and a leaving drone stops leaving
            _ignoreSightTimer = 0f;
            if (_mode == Mode.Leave) SetMode(Mode.Idle, "hurt while leaving");
            return;
        }

        string notByPlayer = NotByPlayerReason();
        // An empty reason means a player was behind the hurt.
        if (notByPlayer.Length > 0)
        {
            // Damage without a player attacking: the shifter stays a semibot
            ModLog.Debug(() => $"[Shifter] hurt but stays semibot: {notByPlayer} ({HurtContext()})");
            return;
        }

        ModLog.Debug(() => $"[Shifter] hurt -> transform ({HurtContext()})");
        // Both branches set the pending flag. Only the unstunned branch starts the transform now,
        // so the flag is what carries a stunned hurt forward.
        if (Game.IsStunned(this)) _hurtPending = true; // the transform starts as soon as the stun wears off
        else
        {
            _hurtPending = true;
            SetMode(Mode.Transform, "hurt");
        }
    }

    // Keeps the last sighting of the target fresh during a fight while it is in clear sight, so the fight
    // does not time out; otherwise only the last seen position follows the target for a moment
    private void TrackTargetSight(float dt)
    {
        _trackSightTimer -= dt;
        if (_trackSightTimer > 0f || _target == null) return;
        // Updates happen every 0.25s, and only while the target was seen within 4s. Once sight is
        // older than that, this does not revive it.
        if (!(IsDroneFight(_mode) || _mode == Mode.Stalk) || !SeenWithin(LostSightSeconds)) return;
        _trackSightTimer = TrackSightInterval;
        Vector3 from = _eye != null ? _eye.position : Position.ToUnity() + BodyCenterOffset;
        Vector3 to = TargetAim();
        // Sight counts only within 15m and with a clear shot.
        if ((to - from).magnitude <= TrackSightRange && HasClearShot(from, to))
        {
            // Sight came back: the fight keeps going with a full stamp
            _lastSeenTime = Time.time;
            _lastSeenPosition = _target.Position;
        }
        else if (SeenWithin(LostTrackSeconds)) _lastSeenPosition = _target.Position;
    }

    // Remembers for a moment that the body was falling fast, so fall damage is not blamed on a player
    private void TrackFall(float dt)
    {
        Transform body = Game.GetBodyTransform(this);
        Rigidbody rb = body != null ? body.GetComponent<Rigidbody>() : null;
        // Falling faster than 5 down arms a 0.5s window. The timer keeps falling below zero, and
        // only values above zero matter.
        if (rb != null && rb.linearVelocity.y < -FallSpeed) _fallTimer = FallMemorySeconds;
        else _fallTimer -= dt;
    }

    // Reason this hurt is damage without a player attacking, or "" when a player is behind it.
    // A fresh grab counts as player contact, and so does a player seen recently.
    private string NotByPlayerReason()
    {
        // The grab check runs before the fall check, so a shifter grabbed within 3s and then
        // dropped still counts as hurt by a player.
        if (Time.time - _lastGrabbedTime <= HurtGrabbedSeconds) return "";
        if (_fallTimer > 0f) return "fell";
        float nearest = NearestPlayerDistance(BodyPosition);
        bool seenRecently = _lastSeenTime > 0f && SeenWithin(HurtSeenSeconds);
        // A non-player reason needs both conditions: no active player within 15m and no sighting
        // within HurtSeenSeconds. A player at 20m seen a moment ago still counts as the attacker.
        return nearest > HurtPlayerRange && !seenRecently
            ? "no player within 15m"
            : "";
    }

    // Warms the voice up and prepares it while no player is near
    private void UpdateVoicePrepare(float dt)
    {
        if (_voice.IsWarming || _voice.WarmupWantsDistance)
        {
            bool near = _voice.WarmupWantsDistance && NearestPlayerDistance(BodyPosition) <= 15f;
            _voice.TickWarmup(near);
        }
        // A negative timer means the voice is prepared, and the preparation never runs again.
        if (_voicePrepareTimer < 0f || _form != Form.Semibot) return;
        _voicePrepareTimer -= dt;
        if (_voicePrepareTimer > 0f) return;
        if (NearestPlayerDistance(BodyPosition) <= 15f)
        {
            _voicePrepareTimer = VoicePrepareNearRetrySeconds;
            return;
        }

        // The slot is shared by all shifters. The timer stays expired, so a refused request asks
        // again next frame.
        if (!ShifterVoice.TryTakePrepareSlot()) return;
        Transform body = Game.GetBodyTransform(this);
        if (body == null)
        {
            _voicePrepareTimer = 1f;
            return;
        }

        // Failures retry after 5s. From the third failure on, retries wait
        // VoicePrepareLateRetrySeconds.
        if (_voice.Ensure(body)) _voicePrepareTimer = -1f;
        else if (++_voicePrepareFailures >= VoicePrepareMaxFailures) _voicePrepareTimer = VoicePrepareLateRetrySeconds;
        else _voicePrepareTimer = VoicePrepareRetrySeconds;
    }

    // Rare chat phrase in body form, spoken only near a player and sent to the other clients
    private void UpdateChatter(float dt)
    {
        if (_form != Form.Semibot || _mode == Mode.Transform || Game.IsStunned(this)) return;
        // A negative timer means no roll yet. The first line comes 5–15s in.
        if (_chatTimer < 0f) _chatTimer = UnityEngine.Random.Range(ChatFirstMinSeconds, ChatFirstMaxSeconds); // first roll happens soon after spawn
        _chatTimer -= dt;
        if (_chatTimer > 0f) return;
        string[] phrases = ChatPhraseList.Parse(ChatPhrasesSetting);
        // With no phrases, a line playing, or nobody within 15m, the check repeats every second. A
        // voice that is not ready rechecks every half second below.
        if (phrases.Length == 0 || _voice.IsSpeaking || NearestPlayerDistance(Position.ToUnity()) > ChatHearRange)
        {
            _chatTimer = 1f;
            return;
        }
        if (!CanStartChat())
        {
            _chatTimer = ChatRetrySeconds;
            return;
        }

        _chatTimer = UnityEngine.Random.Range(ChatMinSeconds, ChatMaxSeconds);
        string phrase = phrases[UnityEngine.Random.Range(0, phrases.Length)];
        ModLog.Debug(() => $"[Shifter] chat: \"{phrase}\"");
        ApplyChat(phrase);
        // The line is played here first, then the same text is sent to the other clients.
        Game.SendRpc(this, "DalvirenShifterChatRPC", false, phrase);
    }

    // Speak now if the voice is ready, otherwise hold the text as a pending line for a short while
    private void ApplyChat(string text)
    {
        if (_form != Form.Semibot) return;
        if (!TryStartChat(text))
        {
            // Only one line is held. A newer line replaces the older one, and each line is held
            // for 2s at most.
            _pendingChat = text;
            _pendingChatDeadline = Time.time + ChatPendingMaxSeconds;
        }
    }

    private bool CanStartChat()
    {
        return _voice.IsReady && Time.time >= _nextChatStartTime;
    }

    private bool TryStartChat(string text)
    {
        Transform body = Game.GetBodyTransform(this);
        if (body == null || !CanStartChat()) return false;
        // Lines are spaced at least 0.5s apart.
        _nextChatStartTime = Time.time + ChatStartGapSeconds; // pace lines so they do not chain back to back
        _voice.Speak(body, text);
        return true;
    }

    // Frame poll of a pending line: dropped after the body form ends or the deadline passes, played once ready
    private void UpdatePendingChat()
    {
        if (_pendingChat == null) return;
        if (_form != Form.Semibot || Time.time > _pendingChatDeadline)
        {
            _pendingChat = null;
            return;
        }

        if (TryStartChat(_pendingChat)) _pendingChat = null;
    }

    // Distance to the nearest active player avatar
    private static float NearestPlayerDistance(Vector3 at)
    {
        // This stays float.MaxValue with no director or no active player, so every "within 15m"
        // check reads as nobody near.
        float nearest = float.MaxValue;
        if (GameDirector.instance != null)
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                if (p != null && !p.isDisabled)
                    nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, at));
        return nearest;
    }

    // Where the hurt came from, for the log: the body's position and speed, the agent position,
    // the nearest player and other enemy, and when the player was last seen
    private string HurtContext()
    {
        Transform body = Game.GetBodyTransform(this);
        Vector3 bodyPos = BodyPosition;
        Rigidbody bodyRb = body != null ? body.GetComponent<Rigidbody>() : null;
        float nearestPlayer = NearestPlayerDistance(bodyPos);
        float nearestEnemy = float.MaxValue;
        string enemyName = "-";
        foreach (EnemyRigidbody other in FindObjectsOfType<EnemyRigidbody>())
        {
            // && binds before ||: null entries are skipped, and so are rigidbodies under this
            // enemy's own root when it has one.
            if (other == null || EnemyRoot != null && other.transform.IsChildOf(EnemyRoot)) continue;
            float d = Vector3.Distance(other.transform.position, bodyPos);
            if (d >= nearestEnemy) continue;
            nearestEnemy = d;
            EnemyParent parent = other.GetComponentInParent<EnemyParent>();
            enemyName = parent != null ? parent.enemyName : other.name;
        }

        string seen = _lastSeenTime > 0f ? $"{Time.time - _lastSeenTime:F1}s ago" : "never";
        return $"body {bodyPos} speed {(bodyRb != null ? bodyRb.linearVelocity.magnitude : 0f):F1}m/s, " +
               $"agent {transform.position}, nearest player {nearestPlayer:F1}m, " +
               $"nearest enemy {enemyName} {nearestEnemy:F1}m, last seen {seen}";
    }

    private void UpdateIdle(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
            _modeTimer = UnityEngine.Random.Range(IdleMinSeconds, IdleMaxSeconds);
            // In body form there is a 35% chance of 2 extra idle seconds with the map open.
            if (_form == Form.Semibot && UnityEngine.Random.value < IdleMapChance)
            {
                _modeTimer += 2f;
                SetMapOpen(true);
            }
        }

        // Step aside for anyone in the way, keep the idle spot otherwise; once nudging, small
        // pushes of 0.05 or less end it
        Vec3 sep = SeparationOffset();
        // The nudge starts above 0.2 and then lasts while the push exceeds 0.05,
        // so small jitter does not toggle it every frame.
        _idleNudging = _idleNudging ? sep.Magnitude > 0.05f : sep.Magnitude > 0.2f;
        if (_idleNudging)
        {
            EndLookout();
            CmdWalk(Position + sep * 1.5f, WalkSpeed);
        }
        else
        {
            CmdStop();
            UpdateLookout(dt);
        }

        // The idle clock holds while spawn idles are paused or a lookout is busy
        if (!Game.IsSpawnIdlePaused() && !LookoutBusy) _modeTimer -= dt;
        // Force leave is checked before the idle timer, so it wins on the frame both apply.
        if (Game.ShouldForceLeave(this)) { SetMode(Mode.Leave, "force leave"); return; }

        if (_modeTimer <= 0f)
            SetMode(Mode.Roam, "idle done");
    }

    private void UpdateRoam(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);

            if (!Game.TryPickRoamDestination(this, out _destination))
            {
                SetMode(Mode.Idle, "no roam point");
                return;
            }

            _modeTimer = RoamTimeout;
            _roamWithMap = _form == Form.Semibot && UnityEngine.Random.value < RoamMapChance;
            SetMapOpen(_roamWithMap);
        }

        float speed = _roamWithMap ? WalkSpeed * MapWalkMultiplier : WalkSpeed;
        if (WalkAndCheckArrived(_destination, speed, 1f, dt))
        {
            SetMode(Mode.Idle, "roam arrived/timeout");
            return;
        }

        if (Game.ShouldForceLeave(this)) SetMode(Mode.Leave, "force leave");
    }

    // Walks to where a noise came from, or to where the target was last seen
    private void UpdateInvestigate(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
            _destination = Game.ClampToReachable(this, _destination);
        }

        // No mode timer: a blocked path counts as arrival
        _modeTimer = float.MaxValue;
        bool blocked = _walkBlocked;
        if (blocked && ModLog.Verbose)
            ModLog.Debug(() => $"[Shifter] investigate blocked on path ({(_destination - Position).Horizontal().Magnitude:F1}m left) -> treat as arrived");
        if (_lookout || blocked || WalkAndCheckArrived(_destination, WalkSpeed, InvestigateArriveDistance, dt))
        {
            // A drone must finish looking up at the noise spot before going idle. A body goes idle
            // on arrival.
            if (_form != Form.Drone || UpdateSearchLookUp(_noiseSpot, dt))
            {
                SetMode(Mode.Idle, "investigate arrived");
                return;
            }
        }
        else if (Game.ShouldForceLeave(this)) SetMode(Mode.Leave, "force leave");
    }

    // Walks to a leave point, then the mode ends
    private void UpdateLeave(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
            if (!Game.TryPickLeaveDestination(this, out _destination))
            {
                // A shifter leaving its own fight with no leave point ignores sightings for 8s.
                if (_leavingAfterAttacks) _ignoreSightTimer = LeaveFallbackSeconds;
                SetMode(Mode.Idle, "no leave point");
                return;
            }

            _destination = Game.ClampToReachable(this, _destination);
            _modeTimer = LeaveTimeout;
        }

        if (WalkAndCheckArrived(_destination, RunSpeed, 1f, dt))
            SetMode(Mode.Idle, "leave arrived/timeout");
    }

    // Notice: stop and stare at the player. The body starts stalking when the stare runs out or the
    // player comes close, the drone starts its fight; losing sight ends the stare
    private void UpdateNotice(float dt)
    {
        bool drone = _form == Form.Drone;
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
            // A drone stares 0.6s before engaging.
            _modeTimer = drone ? DroneNoticeSeconds : UnityEngine.Random.Range(NoticeMinSeconds, NoticeMaxSeconds);
        }
        if (_target == null || !SeenWithin(LostSightSeconds))
        {
            // A drone that loses sight goes through combat sight loss. A body investigates where
            // the target was last seen.
            if (drone) { LoseSightInCombat("lost sight while noticing"); return; }
            _target = null;
            _destination = _lastSeenPosition;
            SetMode(Mode.Investigate, "lost sight while staring");
            return;
        }

        Vec3 to = (_target.Position - Position).Horizontal();
        CmdStop();
        CmdFace(to, drone ? TurnSpeed : NoticeTurnSpeed);
        if (drone)
        {
            KeepAiming(TargetAim(), dt);
            CmdFlyHold();
        }
        _modeTimer -= dt;
        if (drone)
        {
            if (_modeTimer <= 0f) SetMode(Mode.DroneEngage, "noticed");
        }
        else if (_modeTimer <= 0f || to.Magnitude < NoticeTooClose)
            SetMode(Mode.Stalk, _modeTimer <= 0f ? "stared long enough" : "player came close");
    }

    // Body stalk: follows the player while in sight, running when far away or when the player runs,
    // and holds just short of the player when close
    private void UpdateStalk(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
        }

        if (_target == null || !SeenWithin(LostSightSeconds))
        {
            _target = null;
            _destination = _lastSeenPosition;
            SetMode(Mode.Investigate, "lost sight");
            return;
        }

        Vec3 toTarget = (_target.Position - Position).Horizontal();
        float distance = toTarget.Magnitude;

        bool fleeing = Game.GetTargetHorizontalSpeed(_target) >= TargetRunningSpeed;
        // Running starts beyond 6m, or beyond 3.5m while the target moves at 3.5 or faster. It
        // stops only under 4m with the target not fleeing, so there is a band in between that
        // keeps the current gait.
        if (!_stalkRunning && (distance > StalkRunDistance || fleeing && distance > 3.5f))
            _stalkRunning = true;
        else if (_stalkRunning && distance < StalkWalkDistance && !fleeing)
            _stalkRunning = false;

        Vec3 separation = SeparationOffset();
        // This is 2.5m short of the target on the line toward it, plus separation. With a target
        // 10m away, the point is 7.5m from the shifter.
        Vec3 holdPoint = _target.Position - toTarget.Normalized() * StalkKeepDistance + separation;
        // Holding starts at 4m and ends only past StalkResumeDistance, so the stalk does not
        // flicker at the edge.
        _stalkHolding = _stalkHolding ? distance <= StalkResumeDistance : distance <= StalkStopDistance;
        if (!_stalkHolding)
        {
            WalkFacingPath(holdPoint, _stalkRunning ? RunSpeed : WalkSpeed, StalkTurnInPlaceAngle, dt);
        }
        else
        {
            _stalkRunning = false;
            CmdStop();
            CmdFace(toTarget, TurnSpeed);
        }
    }

    // Drone bomb: hold in place with the hatch open, drop a bomb straight down, then close the hatch
    private void UpdateDroneBomb(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);
            _modeTimer = 0f;
            _bombDropped = false;
            SendHatch(true);
            PinHere();
        }

        CmdStop();
        CmdFlyPinned();
        if (_target != null)
        {
            CmdFace((_target.Position - Position).Horizontal(), TurnSpeed);
            KeepAiming(TargetAim(), dt);
        }

        _modeTimer += dt;
        // The bomb drops once at 0.35s. The hatch closes at 1.15s, 0.8s after the drop.
        if (!_bombDropped && _modeTimer >= HatchOpenSeconds)
        {
            _bombDropped = true;
            ShifterDroneVisual drone = Drone;
            Vector3 pos = drone != null
                ? drone.BombDropPosition
                : Position.ToUnity();
            Vector3 dir = Vector3.down;
            int damage = BombDamageSetting;
            SpawnBomb(pos, dir, damage);
            // The RPC carries the same position, direction and damage, so every client spawns a
            // matching bomb.
            Game.SendRpc(this, "DalvirenShifterBombRPC", false, pos, dir, damage);
        }

        if (_modeTimer >= HatchOpenSeconds + HatchHoldSeconds)
        {
            SendHatch(false);
            FinishAttack(AttackKind.Grenade);
        }
    }

    // Starts the cable attack when the target hides under cover: a look-under point, a height within
    // range and a cover hit right above the target. false means no cover, another attack runs instead
    private bool TryStartCable()
    {
        if (_cableRetryTimer > 0f || _target == null ||
            !Game.TryGetLookUnderPoint(this, _target, out Vector3 under)) return false;
        Vector3 eye = _target.Position.ToUnity();
        float above = BodyPosition.y - eye.y;
        // The drone must be between 1.5m below and 3m above the target's eyes, or no cable attack
        // starts.
        if (above < -1.5f || above > CableMaxBodyHeight) return false;
        // Straight up from the target's eyes, a cover hit right above it
        if (!ShifterPhysics.Raycast(eye, Vector3.up,
                CableCoverHeight, CoverLayers, EnemyRoot, true, out RaycastHit cover)) return false;
        _cablePoint = under;
        SetMode(Mode.DroneCable, $"target hiding under {cover.collider.name} " +
                                 $"({cover.distance:F1}m above the eyes, drone {above:F1}m higher, last navmesh {under})");
        return true;
    }

    private static int CoverLayers =>
        _coverLayers ??= (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");

    // Cable attack: fly low over the hiding spot, swing both arms with timed strikes, then recover
    private void UpdateDroneCable(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            _cablePhase = 0;
            // The drone has 6s to get over the spot before the fight picks another attack.
            _modeTimer = CableApproachSeconds;
            _cableHits = 0;
            _lowFlight = true;
        }

        Vector3 bodyPos = BodyPosition;
        CmdStop();
        if (_target != null) CmdFace((_target.Position - Position).Horizontal(), TurnSpeed);
        CmdFly(_cablePoint, DroneCombatSpeed, false);
        _modeTimer -= dt;
        switch (_cablePhase)
        {
            case 0: // hovering until over the hiding spot, then attack
                // The distance is horizontal only. The height is left to the low flight.
                float dist = new Vector2(bodyPos.x - _cablePoint.x, bodyPos.z - _cablePoint.z).magnitude;
                if (dist <= CableArriveDistance)
                {
                    _cablePhase = 1;
                    _modeTimer = ShifterDroneVisual.CableSwingTotalSeconds;
                    SendCable(true);
                    ModLog.Debug("[Shifter] cable swing");
                }
                else if (_modeTimer <= 0f)
                {
                    ModLog.Debug("[Shifter] cable: could not reach hiding target -> choose again");
                    ContinueFight("could not reach hiding target");
                }

                break;
            case 1: // both arms swinging, the strike timings from ShifterDroneVisual
            {
                float swinging = ShifterDroneVisual.CableSwingTotalSeconds - _modeTimer;
                float[] strikes = ShifterDroneVisual.CableStrikeTimes;
                // At most one strike is checked per frame, each 0.15s after its listed time. A
                // strike listed at 0.4s is tested 0.55s into the swing.
                if (_cableHits < strikes.Length && swinging >= strikes[_cableHits] + 0.15f)
                {
                    _cableHits++;
                    CableHit(bodyPos);
                }

                if (_modeTimer <= 0f)
                {
                    _cablePhase = 2;
                    // 1.5s is left for the arms to go back before the attack ends.
                    _modeTimer = CableRecoverSeconds;
                    SendCable(false);
                }

                break;
            }
            default: // arms put back, then the attack ends
                if (_modeTimer <= 0f) FinishAttack(AttackKind.Cable);
                break;
        }
    }

    // One cable strike: damages the target when it is within reach of the body
    private void CableHit(Vector3 bodyPos)
    {
        // Targets that cannot be knocked back are never struck. _cableHits is raised before this
        // call, so the logged count starts at 1.
        if (_target is not IKnockbackTarget knockable) return;
        Vector3 e = _target.Position.ToUnity();
        float flat = new Vector2(e.x - bodyPos.x, e.z - bodyPos.z).magnitude;
        // A strike reaches 2m across and 1.5m up or down from the body.
        bool inReach = flat <= CableReach && Mathf.Abs(e.y - bodyPos.y) <= CableReachHeight;
        int damage = CableSwingDamageSetting;
        PlayerAvatar p = Game.GetPlayerAvatar(_target);
        int hp = p != null && p.playerHealth != null ? p.playerHealth.health : -1;
        ModLog.Debug(() => $"[Shifter] cable hit check {_cableHits}: {(inReach ? "hit" : "miss")} ({flat:F1}m, damage {damage}, target hp {hp})");
        if (!inReach) return;
        Game.DealContactDamage(this, knockable, damage);
        RecordHit(AttackKind.Cable);
    }

    // Ends low flight, starts the retry delay and stops a running swing
    private void EndCable()
    {
        _lowFlight = false;
        // TryStartCable refuses for 3s after this.
        _cableRetryTimer = CableRetrySeconds;
        if (_cableSwinging) SendCable(false);
    }

    // Switches the cable swing locally and on the other clients
    private void SendCable(bool on)
    {
        _cableSwinging = on;
        ApplyCable(on);
        Game.SendRpc(this, "DalvirenShifterCableRPC", false, on);
    }

    private void ApplyCable(bool on)
    {
        Drone?.SetCableSwing(on);
        if (on) PlaySound(cableSwingSound, Position.ToUnity(), 1f);
    }

    // Whip aim point: a low point on the target player's body, or straight ahead without a target
    private Vector3 WhipAimPoint()
    {
        if (_target == null) return WhipOrigin() + base.transform.forward; // straight ahead

        Vector3 center = _target.Position.ToUnity();
        PlayerAvatar p = Game.GetPlayerAvatar(_target);
        // Without an avatar there are no feet to measure, so 0.5m below the center is used.
        if (p == null) return center + Vector3.up * -0.5f;
        float feetY = p.transform.position.y;
        // The aim sits 35% of the way from the feet up to the center, at least 0.2m. Feet at 0
        // with the center at 1 give 0.35, and a center at 0.4 gives 0.14, which is raised to 0.2.
        return new Vector3(center.x, feetY + Mathf.Max(0.2f, (center.y - feetY) * WhipAimHeightRatio), center.z);
    }

    private Vector3 WhipOrigin()
    {
        Transform tip = Drone != null ? Drone.GetArmTip(0) : null;
        return tip != null ? tip.position : Position.ToUnity();
    }

    // Hold point in front of the body, on the flat forward direction
    private Vector3 WhipHoldPoint()
    {
        Vector3 body = BodyPosition;
        Vector3 forward = base.transform.forward;
        forward.y = 0f;
        // A forward pointing straight up or down flattens to zero, so world forward is used.
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        return body + BodyCenterOffset + forward * WhipHoldDistance - Vector3.up * WhipHoldDrop;
    }

    // Whip attack: a tell while the aim tracks the target, then the lash, then holding what it caught
    private void UpdateDroneWhip(float dt)
    {
        if (!_modeEntered)
        {
            _modeEntered = true;
            Game.AlignAgentToBody(this);

            _whipPhase = WhipPhase.Tell;
            _modeTimer = WhipTellSeconds;
            _whipPlayer = null;
            _whipObject = null;
            PlayerAvatar player = _target != null ? Game.GetPlayerAvatar(_target) : null;
            // A target holding an item is whipped at the item, not at the player.
            if (player != null && ShifterWhipGame.TryGetHeldItem(player, out PhysGrabObject held))
                _whipObject = held;
            _whipAimLocked = false;
            _whipAim = WhipAimPoint();
            PinHere(); // the tell is spent hovering in place
            SendWhip(WhipCommand.Tell, Vector3.zero, -1, null, null);
            ModLog.Debug(() => $"[Shifter] whip tell (target {(_whipObject != null ? "held item " + _whipObject.name : "player")})");
        }

        CmdStop();
        if (_whipPhase == WhipPhase.Tell && _target != null) CmdFace((_target.Position - Position).Horizontal(), TurnSpeed);
        if (_whipPhase == WhipPhase.HoldPlayer)
        {
            // The lift rises 0.35 per second and stops at 2.5, reached after about 7.1s.
            _whipLift = Mathf.Min(WhipLiftMax, _whipLift + WhipLiftSpeed * dt);
            CmdFly(LimitFlyHeight(_whipLiftBase + Vector3.up * _whipLift), 0.7f, true);
        }
        else CmdFlyPinned();

        _modeTimer -= dt;
        switch (_whipPhase)
        {
            case WhipPhase.Tell:
                if (!_whipAimLocked)
                {
                    if (SeenWithin(LostAimSeconds)) _whipAim = WhipAimPoint();
                    // The aim follows the target only while it was seen within 0.6s, and it
                    // freezes for the last 0.25s of the 1s tell.
                    if (_modeTimer <= WhipAimLockLead) _whipAimLocked = true;
                }

                if (_modeTimer <= 0f) StartWhipLash();
                break;
            case WhipPhase.Lash:
                TickWhipLash();
                break;
            case WhipPhase.HoldPlayer:
                TickWhipHoldPlayer(dt);
                break;
            case WhipPhase.HoldObject:
                TickWhipHoldObject();
                break;
            default: // recovery: the attack ends when the timer runs out
                if (_modeTimer <= 0f) FinishAttack(AttackKind.Whip);
                break;
        }
    }

    // Starts the lash from the arm tip toward the held item or the aim point, capped in length
    private void StartWhipLash()
    {
        _whipLashFrom = WhipOrigin();
        Vector3 aimTo = _whipObject != null ? _whipObject.centerPoint : _whipAim;
        Vector3 toAim = aimTo - _whipLashFrom;
        // The lash reaches 1.5m past the aim and is capped at 8m: a 4m aim gives 5.5m, a 7m aim
        // gives 8m.
        _whipLashLength = Mathf.Min(toAim.magnitude + WhipOvershoot, WhipMaxLength);
        // A zero-length aim has no direction, so the body's forward is used.
        _whipLashDir = toAim.sqrMagnitude > 0.0001f ? toAim.normalized : base.transform.forward;
        _whipLashDone = 0f;
        _whipPhase = WhipPhase.Lash;
        _modeTimer = 0.5f;
        SendWhip(WhipCommand.Lash, _whipLashFrom + _whipLashDir * _whipLashLength, -1, null, null);
    }
}
