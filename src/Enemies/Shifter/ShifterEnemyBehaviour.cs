/*
 * Runs a Shifter enemy through its own combat loop, separate from the game's state machine, and
 * keeps the state for each form, movement, attack and chat feature. The shown members handle the
 * fight bookkeeping. A lazily created fight record counts attacks, lost searches, engages and
 * hits. BeginEngage picks a short or long flow and enters its first stage, and EnterStage clears
 * that stage's timers. While the mode is DroneEngage, UpdateDroneEngage runs every frame. On its
 * first frame it chooses the entry path from _beginAtPathSearch and _recoverTimer. After that it
 * checks sight, recovers, tries the cable, and builds up ready time before it attacks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Template;
using RallaNix.Template.Logic;
using UnityEngine;
using UnityEngine.AI;
using static RallaNix.Enemies.Shifter.ShifterCombatTuning;

namespace RallaNix.Enemies.Shifter
{
  /// <summary>
  /// シフター本体の挙動。
  /// ゲームの状態機械とは別に「段 (Mode)」で動く。
  /// </summary>
  public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
  {
    // ---------- 戦闘の流れ ----------
    private ShifterFightRecord _fight;
    /// <summary>
    /// Short or Long. FirstStage is Overhead for every flow except Long, which starts at Overwatch.
    /// BeginEngage chooses the flow each time.
    /// </summary>
    private EngageFlow _flow;
    private EngageStage _stage;
    /// <summary>
    /// Only read when _flow is Short. BeginEngage sets it to Grenade or Wind.
    /// </summary>
    private AttackKind _shortAttack;
    /// <summary>
    /// EnterStage sets this to zero, and UpdateDroneEngage adds dt to it every frame, including
    /// during PathApproach.
    /// </summary>
    private float _stageTime;
    /// <summary>
    /// Ready time that must build up without a break. UpdateDroneEngage sets it back to zero on any
    /// frame that is not ready.
    /// </summary>
    private float _readyTime;
    /// <summary>
    /// Set in EnterStage: 0 for the Short flow, a random value in ReadyMinSeconds..ReadyMaxSeconds
    /// for Overwatch, and ReadyShortSeconds for any other stage.
    /// </summary>
    private float _readyNeed;
    /// <summary>
    /// Grows on frames where the target can't be reached or wasn't seen recently. It is set to zero
    /// when reach succeeds and on each stage change.
    /// </summary>
    private float _unreachTime;
    private bool _overwatchOk;
    private Vector3 _overwatchPoint;
    private float _overwatchTimer;
    private float _overwatchFoundTime;
    /// <summary>
    /// Body position saved when the stage was entered.
    /// </summary>
    private Vector3 _stagePoint;
    private bool _pathGoalValid;
    private Vector3 _pathGoalSource;
    private Vector3 _pathGoal;
    /// <summary>
    /// True once the upward search look is done or was skipped, so UpdateSearchLookUp does nothing
    /// more. EnterStage and ResetCombatState clear it.
    /// </summary>
    private bool _searchLooked;
    /// <summary>
    /// Set by LoseSightInCombat when DroneEngage is not running yet. The first frame of
    /// UpdateDroneEngage reads it and clears it, and then starts at PathApproach instead of
    /// BeginEngage.
    /// </summary>
    private bool _beginAtPathSearch;
    /// <summary>
    /// The search spot must be more than this far above transform.position.y before an upward look
    /// is tried. The look point is then placed SearchLookUpMargin above the spot.
    /// </summary>
    private const float SearchLookUpMinHeight = 2.5f;
    private const float SearchLookUpMargin = 0.5f;

    private const string DisplayNameEn = "Shifter";
    private const string DisplayNameJa = "シフター";
    private const float WalkSpeed = 2f;
    private const float RunSpeed = 3.8f;
    private const float SprintAnimThreshold = 2.9f;
    private const float MapWalkMultiplier = 0.5f;
    private const float TurnSpeed = 360f;
    private const float BodyFollowExtraSpeed = 1f;
    private const float BodyTurnSpeed = 8f;
    private const float AgentLeashDistance = 0.7f;
    private const float IdleMinSeconds = 2f;
    private const float IdleMaxSeconds = 5f;
    private const float RoamTimeout = 5f;
    private const float StuckSeconds = 2f;
    private const float IdleMapChance = 0.35f;
    private const float RoamMapChance = 0.2f;
    private const float StalkKeepDistance = 2.5f;
    private const float StalkStopDistance = 4f;
    private const float StalkResumeDistance = 5.5f;
    private const float StalkRunDistance = 6f;
    private const float StalkWalkDistance = 4f;
    private const float TargetRunningSpeed = 3.5f;
    private const float GrenadeExplosionSize = 1.2f;
    private const float GrenadeForce = 3f;
    private const float HoldBlockedDrop = 0.2f;
    private const float DefaultTransformSequenceSeconds = 3.4f;
    private const float TransformTimeoutExtra = 3f;
    private const float HoldSeconds = 0.3f;
    private const float WarpSeconds = 0.4f;
    private const float WarpRespawnSeconds = 3f;
    private const float SeparationRadius = 1.6f;
    private const float SeparationStrength = 1.5f;
    private const float NoticeMinSeconds = 1.8f;
    private const float NoticeMaxSeconds = 3.2f;
    private const float NoticeTurnSpeed = 110f;
    private const float NoticeTooClose = 2.2f;
    private const float TurnInPlaceAngle = 55f;
    private const float StalkTurnInPlaceAngle = 80f;
    private const float TurnInPlaceSpeed = 200f;
    private const float PathCheckInterval = 0.2f;
    private const float SettleMaxSeconds = 3f;
    private const float ShotExplosionSize = 0.3f;
    private const float AimOffset = -0.5f;
    private const float AimHeightRatio = 0.65f;
    private const float AimMinHeight = 0.2f;
    private const float AimSendInterval = 0.15f;
    private const float DroneNoticeSeconds = 0.6f;
    private const float FlyClearance = 0.7f;

    [Header("Visual")]
    [Tooltip("セミボットの見た目 (ShifterSemibotVisual)。空ならこの敵の中から探す")]
    public ShifterSemibotVisual semibotVisual;

    private const string WhipLashSoundOwner = "items/Item Melee Whip";

    [Header("当たり判定・目 (セミボット形態の間だけ変える)")]
    [Tooltip("チェックすると、セミボット形態の間は物理本体の Collider (カプセル) を下の値にする")]
    public bool semibotColliderOverride;
    [Tooltip("チェックすると、セミボット形態の間は目 (Vision Transform) を下の位置にする")]
    public bool semibotEyeOverride;
    [Tooltip("セミボット形態の目の位置 (Vision Transform の親から見た位置)")]
    public Vector3 semibotEyeLocalPosition;

    // ---------- 形態とモード ----------
    private Form _form;
    private bool _mapOpen;
    private bool _colorPicked;
    private bool _visualBound;
    private bool _hooked;
    private bool _hurtHooked;
    private bool _impactHooked;
    private bool _spawnDeathHooked;

    /// <summary>
    /// Four hierarchy paths, kept in a single static array that all instances share.
    /// </summary>
    private static readonly string[] DeathParticleNames = new[]
    {
      "Prefab_Enemy_Shifter_VFX/PFX_ShifterDroneDissolve",
      "Prefab_Enemy_Shifter_VFX/PFX_ShifterDroneDissolve 1",
      "Prefab_Enemy_Shifter_VFX/ShifterEnemy",
      "Prefab_Enemy_Shifter_VFX/ShifterPowerUP_Bullet",
    };

    private bool _loopSourceResolved;

    private bool _propStartupDone;

    private const float SlamSoundInterval = 0.25f;
    private const float LoopFadeSpeed = 4f;
    /// <summary>
    /// Static, so every Shifter in the process shares one clip array and one retry time. The retry
    /// time starts at -1.
    /// </summary>
    private static AudioClip[] _gameBombTick;
    private static float _bombTickRetryAt = -1f;
    private const float BombTickRetrySeconds = 5f;

    // ---------- 戦闘モード ----------
    private Mode _mode;
    private bool _modeEntered;
    private float _modeTimer;

    private Vec3 _destination;      // DroneRoaming: 目的地
    private bool _roamWithMap;      // DroneRoaming: true=地図を見て歩く, false=FindRandom で歩く
    private Vector3 _noiseSpot;     // DroneRoaming: 振動の場所

    private ITarget _target;
    private Vec3 _lastSeenPosition;       // ターゲットを見た地点 (見失いロジック)
    private float _stalkSeconds;          // 追っている秒数
    private bool _transformCountdown;     // 変形のカウントダウンを振ったか
    private bool _hasTransformed;         // 変形を済ませたか
    private bool _stalkRunning;           // 追跡中ヒステリシス用の現在の走り状態
    private bool _stalkHolding;           // 構えているか
    private bool _hurtPending;
    private bool _wasStunned;             // 気絶の立ち上がり検知

    // 姿同期: どちらの姿が正かを全員で共有する
    private bool _transformVisual;

    // ---------- ワープ ----------
    private bool _warping;
    private float _warpTimer;

    private bool _warpDespawned;
    private float _warpWaitTimer;
    private bool _warpRetried;
    private float _warpRespawnDelay;

    // ---------- 脱退 ----------
    private const float EscapeHideSeconds = 3f;

    private const float RelocateMinDistance = 18f;
    private const float RelocateMaxDistance = 35f;

    private const int EscapePhaseHide = 0;
    private const int EscapePhaseAppear = 1;

    // ワープの消す前待機
    private const float WarpDespawnWaitSeconds = 3f;

    private const float BlinkMinDistance = 0.8f;

    private const float SpawnFxDelay = 0.1f;

    private bool _escaping;
    private float _escapeTimer;
    private bool _escapeMoved;

    private bool _blinking;
    private float _blinkTimer;
    private bool _blinkMoved;
    private Vector3 _blinkDest;

    private const float SpawnPathGraceSeconds = 1f;

    private const float CollapsedForceSeconds = 2f;
    private float _collapsedSeconds;

    private float _enableTime;
    private float _spawnGraceTimer;

    /// <summary>
    /// Static list shared by every ShifterEnemyBehaviour instance, not kept per enemy.
    /// </summary>
    private static readonly List<ShifterEnemyBehaviour> ActiveShifters = new List<ShifterEnemyBehaviour>();

    // ---------- DroneRoaming ----------
    private bool _idleNudging;

    private float _transformTimeout;
    private bool _transformStarted;
    private bool _settling;
    private AttackPhase _attackPhase;
    private ShotPattern _shotPattern;
    private float _recoverTimer;
    private AttackKind _recoverKind;
    private float _phaseTimer;
    private int _shotsLeft;
    private bool _leavingAfterAttacks;
    private float _ignoreSightTimer;
    /// <summary>
    /// Passed to ShifterFightRecord as the number of attack kinds. RecordHit, Repeat and
    /// LastAttackWas all index it with (int)AttackKind.
    /// </summary>
    private const int AttackKindCount = 5;
    private bool _bombDropped;
    private bool _rapidHit;
    private float _aimSendTimer;
    private Transform _enemyRoot;
    private bool _cannonAiming;
    private Vector3 _cannonAim;
    private float _chargeDuration;
    private Vec3 _pathDir;
    private Vec3 _pathDest;
    private float _pathTimer;
    private Enemy _gameEnemy;
    private EnemyParent _parentEnemy;

    private const float FallSpeed = 5f;
    private const float FallMemorySeconds = 0.5f;
    private const float HurtPlayerRange = 15f;
    private const float HurtSeenSeconds = 10f;
    private const float HurtGrabbedSeconds = 3f;
    private float _fallTimer;
    private const float TrackSightInterval = 0.25f;
    private float _trackSightTimer;

    // ---------- チャット ----------
    private const float ChatMinSeconds = 20f;
    private const float ChatMaxSeconds = 45f;
    private const float ChatHearRange = 15f;
    private const float ChatFirstMinSeconds = 5f;
    private const float ChatFirstMaxSeconds = 15f;
    private const float VoicePrepareMinSeconds = 1f;
    private const float VoicePrepareMaxSeconds = 8f;
    private const float VoicePrepareRetrySeconds = 5f;
    private const float VoicePrepareNearRetrySeconds = 1f;
    private const int VoicePrepareMaxFailures = 3;
    private const float VoicePrepareLateRetrySeconds = 30f;
    private const float ChatStartGapSeconds = 0.5f;
    private const float ChatRetrySeconds = 0.5f;
    private const float ChatPendingMaxSeconds = 2f;
    /// <summary>
    /// Static, so one chat start time is shared by all Shifters.
    /// </summary>
    private static float _nextChatStartTime;
    private string _pendingChat;
    private float _pendingChatDeadline;
    private int _voicePrepareFailures;

    // ---------- ケーブル ----------
    private const float CableArriveDistance = 1.2f;
    private const float CableApproachSeconds = 6f;
    private const float CableRecoverSeconds = 1.5f;
    private const float CableReach = 2f;
    private const float CableReachHeight = 1.5f;
    private const float CableRetrySeconds = 3f;
    private const float CableFloorClearance = 0.15f;
    private const float CableMaxBodyHeight = 3f;
    private const float CableCoverHeight = 1.2f;
    private int _cablePhase;
    private Vector3 _cablePoint;
    private int _cableHits;
    private bool _cableSwinging;
    private float _cableRetryTimer;
    private bool _lowFlight;
    /// <summary>
    /// Static and nullable. It stays null until it is first given a value, and all instances share
    /// it.
    /// </summary>
    private static int? _coverLayers;

    // ---------- 鞭 ----------
    private const float WhipOvershoot = 1.5f;
    private const float WhipMaxLength = 8f;
    private const float WhipReachTimeout = 2.5f;
    private const float WhipHoldMinSeconds = 4f;
    private const float WhipHoldMaxSeconds = 6f;
    private const float WhipObjectHoldSeconds = 0.9f;
    private const float WhipHoldDistance = 1.3f;
    private const float WhipHoldDrop = 0.6f;
    private const float WhipLiftSpeed = 0.35f;
    private const float WhipLiftMax = 2.5f;
    private const float WhipMaxHoldDistance = 20f;
    private const float WhipPlayerFlingForce = 25f;
    private const float WhipThrowForce = 20f;
    private const float WhipThrowForceMax = 100f;
    private const float WhipThrowUp = 0.35f;
    private const float WhipFlingConeAngle = 45f;
    private const float WhipRecoverSeconds = 1.5f;
    private ShifterWhipHold _whipHold;
    private WhipPhase _whipPhase;
    private PlayerAvatar _whipPlayer;
    private PhysGrabObject _whipObject;
    private Vector3 _whipLashFrom;
    private Vector3 _whipLashDir;
    private float _whipLashLength;
    private float _whipLashDone;
    private float _whipTumbleOverrideTimer;
    private float _whipTumbleSetTimer;
    private float _whipReachTimer;
    private Vector3 _whipLiftBase;
    private float _whipLift;
    private Vector3 _whipAim;
    private bool _whipAimLocked;

    // ---------- 風 ----------
    private const float WindLoopPitch = 1.6f;
    private const float WindTellSeconds = 0.9f;
    private const float WindRiseHeight = 0.6f;
    private const float WindRiseSpeed = 1.2f;
    private const float WindReleaseSpeed = 8f;
    private const float WindRecoverSeconds = 1.2f;
    private const float WindPushForce = 17f;
    private const float WindPushUp = 0.35f;
    private const float WindTumbleSeconds = 1.2f;
    private int _windPhase;
    private Vector3 _windBase;
    private Vector3 _blasterAim;
    private Transform _killLookAt;
    private Transform _semibotHead;
    private bool _killLookAtResolved;

    // ---------- 移動 ----------
    private MoveKind _moveKind;
    private Vec3 _moveDest;
    private float _moveSpeed;
    private bool _faceSet;
    private Vec3 _faceDir;
    private float _faceSpeed;
    private const float FlyLead = 0.8f;
    private const float FlyRouteInterval = 0.15f;
    private const float FlyArriveDistance = 0.5f;
    private const float AgentWarpDistance = 3f;
    private bool _flyActive;
    private Vector3 _flyPoint;
    private Vector3? _flyWant;
    private float _flySpeed;
    private bool _holdValid;
    private Vector3 _holdPoint;
    private float _flyRouteTimer;
    private Vector3 _flyAim;
    private Vector3 _flyGoalUsed;
    private bool _flyFollowsNav;
    private const float PathReturnDistance = 0.8f;
    private const float PathReturnFlyMaxDistance = 3f;
    private PathState _pathState;

    // ---------- 見張り ----------
    private const float LookoutMaxRise = 3.5f;
    private const float LookoutCeilingFraction = 0.7f;
    private const float LookoutMinRise = 0.8f;
    private const float LookoutArriveDistance = 0.5f;
    private const float LookoutSpinDegrees = 360f;
    private const float LookoutSpinSpeed = 120f;
    private const float LookoutAimLead = 60f;
    private const float LookoutTimeout = 8f;
    private const float LookoutWallClearance = 2.5f;
    private const float LookoutMoveSpeed = 5f;
    /// <summary>
    /// The four horizontal axis directions, in world space.
    /// </summary>
    private static readonly Vector3[] LookoutDirections = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
    private bool _lookoutChecked;
    private bool _lookout;
    private bool _lookoutDescend;
    private Vector3 _lookoutPoint;
    private bool _lookoutFinished;
    private bool _lookoutSpinning;
    private float _lookoutTime;
    private float _lookoutSpun;
    private float _lookoutYaw;

    // ---------- 詰まり ----------
    private const float WalkStuckSeconds = 1.5f;
    private bool _walkBlocked;
    private float _unstickTimer;
    private Vector3 _unstickDir;
    private float _stuckFireTimer;
    private bool _flyTrying;
    private bool _flyPreferDirect;
    private float _noDirectTimer;
    private const float StuckMoveDistance = 0.4f;
    private float _tryingStuckTimer;
    private Vector3 _tryingStuckFrom;
    private static readonly float[] ClimbExtraHeights = { 0f, 1f, 2f };
    private const float PropClearance = 0.5f;

    // ---------- 検知と形 ----------
    private static readonly DetectionValues SemibotDetection = new DetectionValues
    {
      Distance = ShifterDefaults.DetectionRadius, Close = 3f, CloseCrouch = 1.5f, DotStanding = 0.3f, DotCrouch = 0.5f,
      DotCrawl = 0.7f, ToTrigger = 2, ToTriggerCrouch = 4, ToTriggerCrawl = 8, NoiseRange = 1f,
    };
    private EnemyVision _vision;
    private EnemyStateInvestigate _investigate;
    private bool _detectionCaptured;
    private DetectionValues _droneDetection;
    private Enemy _stingerEnemy;
    private bool _droneStinger;
    private bool _bodyGravity;
    private CapsuleCollider _capsule;
    private Transform _eye;
    private bool _shapeCaptured;
    private Vector3 _droneCapsuleCenter;
    private float _droneCapsuleRadius;
    private float _droneCapsuleHeight;
    private Vector3 _droneEyeLocalPosition;

    /// <summary>
    /// Because EnterStage calls Fight.NoteEngage before this is read, it is already true during the
    /// final engage. For example, with a limit of 3 it becomes true as soon as the third engage
    /// starts. Any later loss of sight, move to PathApproach, or ContinueFight then leaves the
    /// fight.
    /// </summary>
    private bool LastEngage
    {
      get { return Fight.Engages >= EngageCycleLimit; }
    }

    // ---------- セミボットの立ち上がり ----------
    private const float SemibotStandUpSeconds = 0.35f;
    private const float SemibotStandUpMaxTilt = 35f;
    private const float SemibotStandUpMaxWait = 1.5f;
    private float _standWait;
    private const float SemibotCeilingMargin = 0.05f;

    /// <summary>
    /// Shader property IDs are looked up once for the class and reused.
    /// </summary>
    private static readonly int OverlayColorId = Shader.PropertyToID("_OverlayColor");
    private static readonly int OverlayAmountId = Shader.PropertyToID("_OverlayAmount");
    private Renderer[] _flashRenderers;
    private MaterialPropertyBlock _flashBlock;

    /// <summary>
    /// Creates the fight record on first access from the tuning constants, so no method needs a
    /// setup call before it uses Fight. _fight stays null until something reads this property.
    /// </summary>
    private ShifterFightRecord Fight
    {
      get
      {
        if (_fight == null)
        {
          _fight = new ShifterFightRecord(AttacksPerFight, LostFightsBeforeLeave, LostFightResetSeconds, AttackKindCount);
        }
        return _fight;
      }
    }

    private EngageStage FirstStage
    {
      get
      {
        if (_flow != EngageFlow.Long)
        {
          return EngageStage.Overhead;
        }
        return EngageStage.Overwatch;
      }
    }

    /// <summary>
    /// Ends the current fight record and sets the recovery and search flags back to their defaults.
    /// Blaster is the default recover kind.
    /// </summary>
    private void ResetCombatState()
    {
      Fight.Reset();
      _recoverTimer = 0f;
      _recoverKind = AttackKind.Blaster;
      _searchLooked = false;
      _beginAtPathSearch = false;
    }

    private void TickCombatTimers(float dt)
    {
      // Counts down without a lower bound. It is only ever compared against zero.
      if (_ignoreSightTimer > 0f)
      {
        _ignoreSightTimer -= dt;
      }
      // Tick returns true on the frame the fight record ends because the target was not found
      // again for 10 s.
      if (Fight.Tick(dt))
      {
        ModLog.Debug(() => string.Format("[Shifter] fight over (not found again for {0:F0}s)", LostFightResetSeconds));
      }
    }

    /// <summary>
    /// Builds a one-line debug summary. The engage details (flow, stage, timers) are added only
    /// while the mode is DroneEngage.
    /// </summary>
    private string CombatStatusText()
    {
      return string.Format("fight={0}/{1} lost={2}/{3} ", Fight.Attacks, AttacksPerFight, Fight.LostFights, LostFightsBeforeLeave)
        + string.Format("engages={0}/{1} hits={2} ", Fight.Engages, EngageCycleLimit, Fight.TotalHits)
        + (_mode == Mode.DroneEngage
          ? string.Format("engage={0}/{1} t={2:F1}s ready={3:F1}/{4:F1}s unreach={5:F1}s", _flow, _stage, _stageTime, _readyTime, _readyNeed, _unreachTime)
          : "");
    }

    /// <summary>
    /// Logs "same fight" only when the record's reset countdown was running, then tells the record
    /// the target was found again.
    /// </summary>
    private void NoteReengaged()
    {
      if (Fight.ResetCountdownActive)
      {
        ModLog.Debug(() => "[Shifter] found again -> same fight (" + CombatStatusText() + ")");
      }
      Fight.Reengaged();
    }

    /// <summary>
    /// Has three outcomes. On the last engage the fight ends and the Shifter leaves. If DroneEngage
    /// is already set up, it switches straight to the PathApproach stage. Otherwise it marks the
    /// next DroneEngage entry to start at PathApproach.
    /// </summary>
    private void LoseSightInCombat(string reason)
    {
      if (LastEngage)
      {
        StartLeaveAfterFight(string.Format("{0} engages ({1})", EngageCycleLimit, reason));
        return;
      }
      _recoverTimer = 0f;
      ModLog.Debug(() => "[Shifter] lost sight (" + reason + ") -> floor path search (" + CombatStatusText() + ")");
      // _modeEntered is false until the first UpdateDroneEngage frame runs. Calling SetStage
      // before that frame would be overwritten by the setup block, which is why the flag is used
      // instead.
      if (_mode == Mode.DroneEngage && _modeEntered)
      {
        SetStage(EngageStage.PathApproach, reason);
        return;
      }
      _beginAtPathSearch = true;
      SetMode(Mode.DroneEngage, reason);
    }

    /// <summary>
    /// Returns true when the upward look is finished or there is nothing to look at. It returns
    /// false while RunLookout is still flying or spinning. The first call chooses the point, and
    /// later calls only advance RunLookout.
    /// </summary>
    private bool UpdateSearchLookUp(Vector3 spot, float dt)
    {
      if (_searchLooked)
      {
        return true;
      }
      if (!_lookout)
      {
        // If no point can be chosen, the search counts as done, so the caller goes on with its
        // floor search right away.
        if (!TryPickSearchLookUp(spot, out _lookoutPoint))
        {
          _searchLooked = true;
          return true;
        }
        _lookout = true;
        ResetLookoutRun();
        ModLog.Debug(() => string.Format("[Shifter] search look up -> {0}", _lookoutPoint));
      }
      if (RunLookout(_lookoutPoint, LookoutTimeout, dt))
      {
        _searchLooked = true;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Only works in Drone form with a body transform. Example: transform at y 0 and spot at y 4,
    /// so 4 &gt; 2.5 passes. The point becomes (body.x, 4.5, body.z), limited by LimitFlyHeight. It
    /// must still be at least 0.8 above the default follow point, with flight from the body not
    /// blocked.
    /// </summary>
    private bool TryPickSearchLookUp(Vector3 spot, out Vector3 point)
    {
      point = default(Vector3);
      Transform body = Game.GetBodyTransform(this);
      if (_form != Form.Drone || body == null)
      {
        return false;
      }
      float spotHeight = spot.y;
      if (spotHeight - transform.position.y <= SearchLookUpMinHeight)
      {
        return false;
      }
      Vector3 bodyPos = body.position;
      point = LimitFlyHeight(new Vector3(bodyPos.x, spotHeight + SearchLookUpMargin, bodyPos.z));
      return point.y - Game.GetDefaultFollowPoint(this).y >= LookoutMinRise && !IsFlightBlocked(bodyPos, point);
    }

    /// <summary>
    /// If the record says too many searches have failed, the fight ends and the Shifter leaves.
    /// Otherwise the Shifter goes back to Idle while the lost count stays in the record.
    /// </summary>
    private void CombatSearchFailed()
    {
      if (Fight.SearchFailed())
      {
        StartLeaveAfterFight(string.Format("lost the target {0} times", LostFightsBeforeLeave));
        return;
      }
      ModLog.Debug(() => string.Format("[Shifter] search failed -> react at once (lost {0}/{1}, ", Fight.LostFights, LostFightsBeforeLeave)
        + string.Format("fight ends in {0:F0}s)", LostFightResetSeconds));
      // Idle is used so the shifter can notice the target again right away. The fight record keeps
      // its counts until its own 10 s countdown ends it.
      SetMode(Mode.Idle, "search failed");
    }

    /// <summary>
    /// Clears the fight record and the recovery timer. It sets _leavingAfterAttacks before
    /// switching to Leave.
    /// </summary>
    private void StartLeaveAfterFight(string reason)
    {
      ModLog.Debug(() => "[Shifter] fight done (" + reason + ", " + CombatStatusText() + ") -> leave");
      Fight.Reset();
      _recoverTimer = 0f;
      _leavingAfterAttacks = true;
      SetMode(Mode.Leave, reason);
    }

    private void CountAttackAndContinue(string reason)
    {
      // The record decides whether to leave from the base chance, the per-attack increase and this
      // random roll. The log message then says whether the attack limit or the chance caused it.
      bool leave = Fight.CountAttack(LeaveChanceBase, LeaveChancePerAttack, UnityEngine.Random.value);
      ModLog.Debug(() => string.Format("[Shifter] attack {0}/{1} counted ({2})", Fight.Attacks, AttacksPerFight, reason));
      if (leave)
      {
        StartLeaveAfterFight(Fight.Attacks >= AttacksPerFight ? string.Format("{0} attacks", AttacksPerFight) : "leave chance");
        return;
      }
      ContinueFight(reason);
    }

    /// <summary>
    /// Starts a new DroneEngage unless this was the last engage cycle, in which case the Shifter
    /// leaves.
    /// </summary>
    private void ContinueFight(string reason)
    {
      if (LastEngage)
      {
        StartLeaveAfterFight(string.Format("{0} engages ({1})", EngageCycleLimit, reason));
        return;
      }
      SetMode(Mode.DroneEngage, reason);
    }

    private void RecordHit(AttackKind kind)
    {
      // Only the host counts hits. Clients report theirs through ReportLocalHit.
      if (Game == null || !Game.IsHost())
      {
        return;
      }
      Fight.RecordHit((int)kind);
      ModLog.Debug(() => string.Format("[Shifter] hit {0} (this fight: {1}, total {2})", kind, Fight.Hits((int)kind), Fight.TotalHits));
    }

    /// <summary>
    /// The host records the hit directly. A client sends an RPC with the attack kind as an int, and
    /// the host records it when that RPC arrives.
    /// </summary>
    private void ReportLocalHit(AttackKind kind)
    {
      if (Game == null)
      {
        return;
      }
      if (Game.IsHost())
      {
        RecordHit(kind);
        return;
      }
      Game.SendRpc(this, "DalvirenShifterHitRPC", false, new object[] { (int)kind });
    }

    private void BeginEngage()
    {
      // Example: with LongRangeChance 0.4 and a repeat factor of 0.5 after a Wind attack,
      // shortChance is 0.6 × 0.5 = 0.3. Only the most recent attack kind lowers the chance.
      float shortChance = 1f - LongRangeChance;
      if (LastAttackWas(AttackKind.Wind))
      {
        shortChance *= Repeat(AttackKind.Wind);
      }
      else if (LastAttackWas(AttackKind.Grenade))
      {
        shortChance *= Repeat(AttackKind.Grenade);
      }
      _flow = UnityEngine.Random.value < shortChance ? EngageFlow.Short : EngageFlow.Long;
      if (_flow == EngageFlow.Short)
      {
        // After a Grenade, grenadeWeight is 0, so the check below can never pass and Wind is
        // always chosen. Example: with ShortGrenadeShare 0.5 and a repeat factor of 1, both
        // weights are 0.5, giving even odds.
        float grenadeWeight = LastAttackWas(AttackKind.Grenade) ? 0f : ShortGrenadeShare;
        float windWeight = (1f - ShortGrenadeShare) * Repeat(AttackKind.Wind);
        _shortAttack = UnityEngine.Random.value * (grenadeWeight + windWeight) < grenadeWeight ? AttackKind.Grenade : AttackKind.Wind;
      }
      // Entering FirstStage is what counts a new engage, so each BeginEngage adds exactly one.
      EnterStage(FirstStage);
      ModLog.Debug(() => string.Format("[Shifter] engage {0}{1} n={2:F1}s ", _flow, _flow == EngageFlow.Short ? "/" + _shortAttack : "", _readyNeed)
        + string.Format("(attack {0}/{1}, lost {2}/{3}, ", Fight.Attacks, AttacksPerFight, Fight.LostFights, LostFightsBeforeLeave)
        + string.Format("engage {0}/{1})", Fight.Engages, EngageCycleLimit));
    }

    private bool LastAttackWas(AttackKind kind)
    {
      return Fight.LastKind == (int)kind;
    }

    private float Repeat(AttackKind kind)
    {
      return Fight.RepeatFactor((int)kind, RepeatPenalty2, RepeatPenalty3);
    }

    /// <summary>
    /// The recover kind and the timer must already be set before this is called. The log reads
    /// them.
    /// </summary>
    private void StartRecover()
    {
      EnterStage(EngageStage.Recover);
      ModLog.Debug(() => string.Format("[Shifter] recover after {0} ({1:F1}s)", _recoverKind, _recoverTimer));
    }

    /// <summary>
    /// The eye parameter receives the target position from UpdateDroneEngage. After a Grenade the
    /// Shifter flies away from the target horizontally. Otherwise it holds still. When the timer
    /// runs out, a new engage starts.
    /// </summary>
    private void UpdateRecover(Vector3 bodyPos, Vector3 eye, float dt)
    {
      _recoverTimer -= dt;
      if (_recoverKind == AttackKind.Grenade)
      {
        Vector3 away = new Vector3(bodyPos.x - eye.x, 0f, bodyPos.z - eye.z);
        // Example: body at x 0 and target at x 2 gives away = (-2,0,0), so dir is (-1,0,0). If the
        // body is within about 0.1 of the target horizontally, the Shifter backs off opposite its
        // facing instead.
        Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
        Vector3 retreat = new Vector3(eye.x + dir.x * GrenadeRetreatDistance, eye.y + DroneCombatHeightAboveEye, eye.z + dir.z * GrenadeRetreatDistance);
        CmdFly(retreat, DroneCombatSpeed, false);
      }
      else
      {
        CmdFlyHold();
      }
      if (_recoverTimer <= 0f)
      {
        _recoverTimer = 0f;
        BeginEngage();
      }
    }

    /// <summary>
    /// Logs the change, then ends the fight if PathApproach is requested during the last engage.
    /// The check runs before EnterStage, so that stage is never entered in that case.
    /// </summary>
    private void SetStage(EngageStage next, string reason)
    {
      ModLog.Debug(() => string.Format("[Shifter] stage {0} -> {1} ({2}, {3:F1}s)", _stage, next, reason, _stageTime));
      if (next == EngageStage.PathApproach && LastEngage)
      {
        StartLeaveAfterFight(string.Format("{0} engages ({1})", EngageCycleLimit, reason));
        return;
      }
      EnterStage(next);
    }

    /// <summary>
    /// Clears every timer, readiness flag and path goal for the stage. SetStage and BeginEngage
    /// both go through here.
    /// </summary>
    private void EnterStage(EngageStage next)
    {
      _stage = next;
      _stageTime = 0f;
      _readyTime = 0f;
      _unreachTime = 0f;
      _pathGoalValid = false;
      _pathSeenSince = -1f;
      _overwatchOk = false;
      _overwatchTimer = 0f;
      // Example: in the Short flow every stage needs 0 s, so the attack starts on the first ready
      // frame. In the Long flow only Overwatch uses a random wait.
      _readyNeed = _flow == EngageFlow.Short ? 0f : next == EngageStage.Overwatch ? UnityEngine.Random.Range(ReadyMinSeconds, ReadyMaxSeconds) : ReadyShortSeconds;
      _stagePoint = BodyPosition;
      if (next == FirstStage)
      {
        Fight.NoteEngage();
        if (LastEngage)
        {
          ModLog.Debug(() => string.Format("[Shifter] engage {0}/{1}: the fight ends after this one", Fight.Engages, EngageCycleLimit));
        }
      }
      _searchLooked = false;
      // Stops any upward look that is running, so a new stage never continues the previous stage's
      // lookout.
      if (_lookout)
      {
        _lookout = false;
        ResetLookoutRun();
      }
      // A new floor search starts with the path unchecked and the walking stuck detection cleared.
      if (next == EngageStage.PathApproach)
      {
        _pathState = PathState.Unchecked;
        _walkBlocked = false;
        _tryingStuckTimer = 0f;
      }
    }

    /// <summary>
    /// Called each frame in DroneEngage. The order matters: setup runs first, then the floor
    /// search, then the sight checks, facing and aiming, recovery, the cable, stage logic, and
    /// finally the ready and reach checks that start an attack.
    /// </summary>
    private void UpdateDroneEngage(float dt)
    {
      // Runs once per entry into DroneEngage. It lines the nav agent up with the body and then
      // starts in one of three ways: path search, recovery, or a new engage.
      if (!_modeEntered)
      {
        _modeEntered = true;
        Game.AlignAgentToBody(this);
        if (_beginAtPathSearch)
        {
          _beginAtPathSearch = false;
          _recoverTimer = 0f;
          EnterStage(EngageStage.PathApproach);
          ModLog.Debug(() => "[Shifter] floor path search from the start of the fight");
        }
        else if (_recoverTimer > 0f)
        {
          StartRecover();
        }
        else
        {
          BeginEngage();
        }
      }
      // Counts down on every frame, including PathApproach frames, so the cable cooldown keeps
      // running during a search.
      _cableRetryTimer -= dt;
      _stageTime += dt;
      // The floor search does its own target handling, so it returns before any of the sight
      // checks below.
      if (_stage == EngageStage.PathApproach)
      {
        UpdateFloorSearch(BodyPosition, dt);
        return;
      }
      if (_target == null)
      {
        LoseSightInCombat("no target");
        return;
      }
      // The target may go unseen for up to 4 s before a search starts. Attacking needs sight
      // within the shorter 0.6 s window.
      if (!SeenWithin(LostSightSeconds))
      {
        LoseSightInCombat("lost sight");
        return;
      }
      Vector3 bodyPos = BodyPosition;
      Vector3 targetPos = _target.Position.ToUnity();
      Vector3 aim = TargetAim();
      bool seenRecently = SeenWithin(LostAimSeconds);
      // Each frame clears any movement command before facing and aiming. Later steps such as
      // Recover or the stage logic may then give a new fly command.
      CmdStop();
      CmdFace((_target.Position - Position).Horizontal(), TurnSpeed);
      KeepAiming(aim, dt);
      if (_stage == EngageStage.Recover)
      {
        UpdateRecover(bodyPos, targetPos, dt);
        return;
      }
      // A started cable attack takes over this frame, so no ready time builds up.
      if (TryStartCable())
      {
        return;
      }
      // If the stage logic handled the frame itself, for example by changing stage, the readiness
      // bookkeeping is skipped.
      bool stageReady = UpdateEngageStage(bodyPos, targetPos, aim, seenRecently, dt, out bool stageHandled);
      if (stageHandled)
      {
        return;
      }
      // Readiness must hold without a break. Any frame that is not ready, or in which the target
      // was not seen within 0.6 s, restarts the ready timer and adds to the
      // unreachable time.
      if (!stageReady || !seenRecently)
      {
        _readyTime = 0f;
        _unreachTime += dt;
        return;
      }
      // Short flow attacks on the first frame where the stage is ready and the target was seen
      // recently. Its ready need is already 0.
      if (_flow == EngageFlow.Short)
      {
        StartAttack(_shortAttack, "over the target");
        return;
      }
      // Long flow also needs a reach check. It reports whether the target is underneath, whether a
      // shot is possible, and whether and how far the whip can reach. Failing the check counts the
      // same as not being ready.
      if (!TryGetLongReach(bodyPos, aim, out bool under, out bool canShoot, out bool canWhip, out float whipDistance))
      {
        _readyTime = 0f;
        _unreachTime += dt;
        return;
      }
      _unreachTime = 0f;
      _readyTime += dt;
      // While the stuck fire timer is above zero, the wait for ready time is skipped and the
      // attack starts at once, tagged "stuck".
      bool stuck = _stuckFireTimer > 0f;
      if (_readyTime < _readyNeed && !stuck)
      {
        return;
      }
      StartLongAttack(under, canShoot, canWhip, whipDistance, stuck ? "stuck" : string.Format("n={0:F1}s", _readyNeed));
    }
  }
}
