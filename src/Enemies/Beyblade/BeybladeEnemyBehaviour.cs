using System;
using Photon.Pun;
using UnityEngine;
using RallaNix.Config;
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Game;
using RallaNix.Template;
using RallaNix.Template.Logic;

namespace RallaNix.Enemies.Beyblade
{
    /// <summary>
    /// The Beyblade enemy. A spinning top that watches for the player, winds up and
    /// rams straight at them, and bounces off walls; grabbing it provokes it.
    /// The behaviour state machine:
    ///
    /// Idle -> Roam / Investigate / Approach -> Windup -> Charge -> Recover -> Idle.
    /// </summary>
    public sealed class BeybladeEnemyBehaviour : EnemyTemplateBehaviour
    {
        private const float BaseSpinSpeed = 720f;
        private const float ChargeSpinMultiplier = 2f;
        private const float StunSpinDecayRate = 6f;
        private const float StunSpinStopThreshold = 10f;
        private const float WindupDuration = 1.5f;
        private const float WindupLockTime = 0.35f;
        private const float WindupTurnSpeed = 240f;

        // Straight rush, accelerating to top speed over ChargeAccelTime.
        private const float ChargeSpeed = 12f;
        private const float ChargeAccelTime = 0.25f;
        // How long the rush may last, and how long the coast/back-step follows it. The
        // coast is deliberately skated rather than snapped to a stop (see StartCoast).
        private const float ChargeDuration = 1.2f;
        private const float RecoverDuration = 0.9f;
        private const float CoastDuration = 0.5f;
        private const float LostSightSeconds = 1.5f;

        // How long after the rush begins slow progress is tolerated as normal
        // start-up, how slow counts as a wall hit, and the bounce that leaves on a hit.
        private const float WallCheckGrace = 0.35f;
        private const float WallSlowRatio = 0.35f;
        private const float WallSlowTime = 0.12f;
        private const float BounceSpeed = 4f;

        private const float TouchIgnoreWallTime = 0.3f;
        private const float TouchCooldown = 0.8f;
        private const float IdleKnockbackScale = 0.5f;

        // Idle/clear pacing.
        private const float IdleMinSeconds = 2f;
        private const float IdleMaxSeconds = 6f;
        private const float IdleScanTurnSpeed = 60f;
        private const float IdleScanHoldMin = 2f;
        private const float IdleScanHoldMax = 3f;
        private const float IdleScanArrivedDot = 0.996f;
        private const float RoamTimeout = 5f;
        private const float InvestigateSpeed = 4f;
        private const float InvestigateTimeout = 5f;
        private const float LeaveSpeed = 6f;
        private const float LeaveTimeout = 10f;

        private const float StuckSeconds = 2f;
        private const float AgentLeashDistance = 0.7f;
        private const float NoiseInterruptLeaveDistance = 8f;

        private const float ApproachSpeed = 4f;
        private const float ApproachTimeout = 6f;
        private const float EngageCheckInterval = 0.25f;
        private const float StuckJumpSuppressSeconds = 0.3f;

        // The level's own monster despawn keeps this much settle time.
        private const float DespawnDelay = 1f;

        // How many charges must miss before giving up on a visible player, so one miss
        // does not end the hunt; how many hits on one player end it too. Both reset
        // whenever a new player is seen.
        private const int MaxMissedCharges = 2;
        private const int MaxHitsOnTarget = 3;

        // How long an abandoned player is left alone.
        private const float GiveUpIgnoreSeconds = 8f;

        // A grab provokes the enemy: for this long it ignores the give-up lockout and
        // charges the grabber as soon as it is seen.
        private const float ProvokedSeconds = 6f;

        // Knockback on a player attack hit, and the grace period after a stun.
        private const float HitKnockbackSpeed = 12f;
        private const float HitKnockbackLift = 1.5f;
        private const float HitMinStunSeconds = 1.2f;
        private const float RecoverGraceSeconds = 1.5f;
        private const float RecoveredTiltDegrees = 20f;

        private const string DisplayNameJa = "貝独楽";
        private const string DisplayNameEn = "Beigoma";
        private const string DisplayNameRaigomaJa = "雷独楽";
        private const string DisplayNameRaigomaEn = "Raigoma";

        private static readonly Color BeigomaDebrisColor = new Color32(122, 125, 98, 255);
        private static readonly Color RaigomaDebrisColor = new Color32(192, 98, 63, 255);

        private RotationAnimator _rotation;
        private float _lastSpinSpeed = BaseSpinSpeed;
        private float _stunSpinSpeed;
        private float _lastSeenTime = -999f;

        private Mode _mode = Mode.Idle;
        private bool _modeEntered;
        private float _modeTimer;
        private Vec3 _destination;
        private Vec3 _scanDir = new Vec3(0f, 0f, 1f);
        private float _lastTouchTime = -999f;
        private float _ignoreSightUntil = -999f;
        private float _provokedUntil = -999f;
        private int _ignoredTargetId = -1;
        private float _lastGrabLogTime = -999f;
        private float _lastEngageCheckTime = -999f;
        private float _recoverGraceUntil = -999f;

        private ITarget _target;
        private Vec3 _lastSeenPosition;
        private Vec3 _chargeDir;
        private bool _coasting;
        private Vec3 _coastDir;
        private float _coastStartSpeed;
        private float _chargeElapsed;
        private float _slowTimer;
        private Vec3 _lastBodyPos;

        private const float HookRetrySeconds = 1f;
        private const int HookMaxAttempts = 10;

        // The game's event/callback hooks (sight, touch, hit, spawn, death) are bound
        // once per enemy instance. They are retried every second for a short while:
        // the first Update can run before the enemy registry is initialized, which
        // would leave the enemy blind with no error (it never noticed players).
        // Retrying is safe because every hook is bound to this exact instance.
        private bool _eventsHooked;
        private bool _spawnHooked;
        private bool _deathHooked;
        private bool _impactHooked;
        private int _hookAttempts;
        private float _hookRetryTimer;
        private bool _hookGaveUp;

        private bool _wasStunned;
        private bool _despawning;
        private bool _despawnRequested;
        private float _despawnTimer;

        // Charge outcome tracking: a charge that keeps missing gives up on a visible
        // player, and one that keeps hitting the same player does too. Both reset when
        // a new player is seen.
        private int _missedCharges;
        private bool _chargeHitPlayer;
        private bool _chargeHitTarget;
        private int _hitsOnTarget;

        // Where the next idle looks first (set when an investigation ends).
        private Vec3? _idleLookTarget;

        // Where the current investigation started, kept after the destination is
        // reachability-clamped so the end of the search can still look at the spot.
        private Vec3 _investigateSource;

        // Idle gaze: time left holding the current heading.
        private float _scanHoldTimer;

        [Header("Variant")]
        public BeybladeVariant variant;

        private BeybladeAbility[] _abilities = new BeybladeAbility[0];

        [Header("Stairs")]
        [Tooltip("歩いて登れる段の高さ (m)。負の値 (-1 など) = 種類ごとの既定 (貝独楽 0.35 / 雷独楽 0.45)、0 = 補助なし")]
        public float stepClimbHeight = -1f;

        [Tooltip("段を登るときの跳ね方。1 = 歩いて乗り越える、大きいほど高く跳ねる。0 以下 (-1 など) = 種類ごとの既定 (貝独楽 1.7 / 雷独楽 1)")]
        public float stepClimbLift = -1f;

        /// <summary>
        /// A negative value picks the variant default of 0.45 or 0.35. Zero passes through, which
        /// disables climbing.
        /// </summary>
        private float StepClimbHeight => stepClimbHeight >= 0f
            ? stepClimbHeight
            : variant == BeybladeVariant.Raigoma ? 0.45f : 0.35f;
        /// <summary>
        /// Zero or below picks the variant default of 1 or 1.7.
        /// </summary>
        private float StepClimbLift => stepClimbLift > 0f
            ? stepClimbLift
            : variant == BeybladeVariant.Raigoma ? 1f : 1.7f;
        private WeaponWhitelist _whitelist = WeaponWhitelist.Parse(string.Empty);

        protected override string LogTag => variant == BeybladeVariant.Raigoma ? DisplayNameRaigomaEn : DisplayNameEn;

        public IRepoGameBridge GameBridge => Game;
        public Template.Logic.IBeybladeParameters Settings { get; private set; }
        public Vec3 BodyPosition => Position;
        public bool IsStunnedNow => _wasStunned;
        private bool InRecoverGrace => Time.time < _recoverGraceUntil;
        private bool IsSearching => _mode == Mode.Idle || _mode == Mode.Roam
            || _mode == Mode.Investigate || _mode == Mode.Leave;
        private bool IsWalking => _mode == Mode.Roam || _mode == Mode.Investigate
            || _mode == Mode.Leave || _mode == Mode.Approach;
        private bool IsAttacking => _mode == Mode.Windup || _mode == Mode.Charge || _mode == Mode.Recover;

        // The spin speed derived from the mode (used on host and clients alike).
        private float ComputeSpinSpeed()
        {
            // The animator is ticked every call, even when the windup overrides its result.
            float speed = _rotation.Tick(_mode == Mode.Charge);
            if (_mode == Mode.Windup)
            {
                float progress = 1f - Mathf.Clamp01(_modeTimer / WindupDuration);
                // Eases in quadratically from 720 to 1440 deg/s. At half the windup (0.75 s left),
                // progress = 0.5 and progress² = 0.25, giving 720 + 0.25 * 720 = 900 deg/s.
                speed = Mathf.Lerp(BaseSpinSpeed, BaseSpinSpeed * ChargeSpinMultiplier, progress * progress);
            }
            return speed;
        }

        // ---------------------------------------------------------------------
        // Notifications to abilities
        //
        //   OnEngage    -> the host noticed a player while searching; `target`
        //                  is null on clients.
        //   OnDisengage -> target loss, give-up, stun recovery or despawn.
        //
        // The host broadcasts both to every client as an RPC because only the
        // host runs the state machine.
        private void NotifyAbilities(Action<BeybladeAbility> call, string what)
        {
            foreach (BeybladeAbility ability in _abilities)
            {
                if (ability == null || !ability.enabled) continue;
                try { call(ability); }
                catch (Exception e)
                {
                    ModLog.Warn($"[{LogTag}] Ability {ability.GetType().Name}.{what} failed: {e.Message}");
                }
            }
        }
        // Host only.
        private void NotifyEngage(ITarget target)
        {
            // The flag keeps engage and disengage paired, so abilities never hear the same one
            // twice in a row.
            if (_engaged || !Game.IsHost()) return;
            _engaged = true;
            NotifyAbilities(a => a.OnEngage(target), "OnEngage");
            Game.SendRpc(this, nameof(DalvirenEngageRPC), false, true);
        }
        // Host only.
        private void NotifyDisengage(string reason)
        {
            if (!_engaged || !Game.IsHost()) return;
            _engaged = false;
            NotifyAbilities(a => a.OnDisengage(reason), "OnDisengage");
            Game.SendRpc(this, nameof(DalvirenEngageRPC), false, false);
        }

        // ---------------------------------------------------------------------
        // Network RPCs: host -> clients only
        //
        // The host alone runs the state machine and movement, so it sends its
        // state at the moment it decides, never every frame:
        //   DalvirenModeRPC   - a mode transition;
        //   DalvirenEngageRPC - OnEngage / OnDisengage.
        [PunRPC]
        public void DalvirenModeRPC(int mode, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) return;
            // Casting an undefined int to Mode would fall through the switch and the spin rules
            // silently, so bad values are dropped.
            if (!Enum.IsDefined(typeof(Mode), mode))
            {
                ModLog.WarnThrottled("ModeRPC", $"[{LogTag}] ignored invalid mode from host: {mode}", 30f);
                return;
            }
            _mode = (Mode)mode;
            // The windup needs its clock armed so the client spin-up animates.
            _modeEntered = false;
            // Only the windup has a clock on clients, so the spin-up can run down from 1.5 s.
            // Every other mode's speed comes from the animator alone.
            _modeTimer = _mode == Mode.Windup ? WindupDuration : 0f;
        }

        [PunRPC]
        public void DalvirenEngageRPC(bool engaged, PhotonMessageInfo info = default)
        {
            // A repeat of the current state is dropped. Clients pass a null target to OnEngage.
            if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost() || engaged == _engaged) return;
            _engaged = engaged;
            if (engaged) NotifyAbilities(a => a.OnEngage(null), "OnEngage");
            else NotifyAbilities(a => a.OnDisengage("host"), "OnDisengage");
        }

        // Plays the hit sound on clients when the host knocks the enemy back.
        [PunRPC]
        public void DalvirenHitSoundRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) return;
            SoundUtil.PlaySafe(hitSound, Position.ToUnity(), 1f, $"[{LogTag}] hit (rpc)");
        }

        // ---------------------------------------------------------------------
        // Extensibility: capability abilities
        //
        // A capability is a BeybladeAbility component added to the Beyblade
        // prefab; it is discovered in OnInitialized and notified of lifecycle,
        // engagement, charge and stun events.

        private bool _engaged;

        /// <summary>
        /// Client side of the main animation: the client derives the spin speed
        /// from the received mode - presentation only, no gameplay.
        /// </summary>
        private void UpdateClientVisuals(float dt)
        {
            if (_mode == Mode.Windup) _modeTimer = Mathf.Max(0f, _modeTimer - dt);
            float spinSpeed = ComputeSpinSpeed();
            Spin(spinSpeed, dt);
            _lastSpinSpeed = spinSpeed;
        }

        private string NameEn => variant == BeybladeVariant.Raigoma ? DisplayNameRaigomaEn : DisplayNameEn;
        private string NameJa => variant == BeybladeVariant.Raigoma ? DisplayNameRaigomaJa : DisplayNameJa;

        private void Awake()
        {
            try
            {
                // The variant picks the configuration section, so it must be set on the prefab
                // before Awake.
                Initialize(RallaNixPlugin.ConfigFor(variant), new RepoGameBridge());
            }
            catch (Exception e)
            {
                // Logged but not rethrown: a throwing Awake spams the log every
                // frame while the object still spawns as an inert husk.
                ModLog.Error($"[{LogTag}] Awake/Initialize failed: {e}");
            }
        }

        protected override void OnInitialized()
        {
            BorrowedAssets.PreloadForBeigoma();
            _rotation = new RotationAnimator(BaseSpinSpeed, ChargeSpinMultiplier);
            Settings = (IBeybladeParameters)Parameters;
            _whitelist = WeaponWhitelist.FromCollection(Settings.WeaponWhitelist);
            _abilities = GetComponents<BeybladeAbility>();
            foreach (BeybladeAbility ability in _abilities)
            {
                try { ability.Bind(this); }
                catch (Exception e)
                {
                    ModLog.Warn($"[{LogTag}] Ability {ability.GetType().Name}.Bind failed: {e.Message}");
                }
            }
            ModLog.Debug(() => $"[{LogTag}] variant={variant} config=[{(Parameters is BeybladeConfig c ? c.Section : "?")}] abilities={_abilities.Length}");

            Game.ConfigureHealth(this, Parameters.MaxHealth,
                Parameters.ImpactLightDamage, Parameters.ImpactMediumDamage, Parameters.ImpactHeavyDamage);
            EnableVanillaStuckDespawn();
            ApplyVision();
            TryHookSpawnAndDeath();
            ApplyLocalizedName(NameEn, NameJa, true);
        }

        private void ApplyVision()
        {
            Game.ConfigureVision(this, Parameters.DetectionRadius);
        }

        private void TryHookSpawnAndDeath()
        {
            if (!_spawnHooked)
                _spawnHooked = Game.HookSpawn(this, OnGameSpawn);
            if (!_deathHooked)
                _deathHooked = Game.HookDeath(this, OnGameDeath);
        }

        private void TryHookGameEvents(float dt)
        {
            // Stops retrying once every hook is bound or the attempts ran out.
            if (_hookGaveUp || (_eventsHooked && _spawnHooked && _deathHooked && _impactHooked)) return;

            // Re-bind in small intervals: the first binds can run before the enemy
            // registry is initialized (the enemy then never sees any player). Binding
            // is safe to repeat - every binding targets this instance only.
            _hookRetryTimer -= dt;
            if (_hookRetryTimer > 0f) return;
            // The timer starts at 0, so the first attempt runs on the first update and then once
            // per second.
            _hookRetryTimer = HookRetrySeconds;
            _hookAttempts++;

            if (!_eventsHooked)
            {
                _eventsHooked = Game.HookGameEvents(this, OnPlayerSeen, OnPlayerTouched, OnNoiseHeard, OnGrabbedByPlayer);
                // Vision is re-applied after a successful bind, in case the earlier setting came
                // before the game was ready.
                if (_eventsHooked)
                    ApplyVision();
                else
                    ModLog.ErrorOnce(LogTag + ".HookGameEvents",
                        $"[{LogTag}] HookGameEvents failed: the enemy cannot notice players (will retry up to {HookMaxAttempts} times)");
            }

            TryHookSpawnAndDeath();

            if (!_impactHooked)
                _impactHooked = Game.HookImpacts(this, OnImpact);

            // Give up once retried too long. The enemy still moves on its own; only
            // the missing events/callbacks stay unbound.
            if (!_eventsHooked || !_spawnHooked || !_deathHooked || !_impactHooked)
            {
                // Ten attempts cover about 9 s after the first update.
                if (_hookAttempts >= HookMaxAttempts)
                {
                    _hookGaveUp = true;
                    ModLog.Warn($"[{LogTag}] Giving up hooking game events after {_hookAttempts} attempts " +
                        $"(events={_eventsHooked}, spawn={_spawnHooked}, death={_deathHooked}, impact={_impactHooked})");
                }
            }
        }

        private void OnGameSpawn()
        {
            Game.SpawnTeleport(this);
            ResetStuckState();
        }

        private void OnGameDeath()
        {
            var deathPos = Position.ToUnity();
            SoundUtil.PlaySafe(deathSound, deathPos, 1f, $"[{LogTag}] death");
            NotifyAbilities(a => a.OnDefeated(deathPos), "OnDefeated");
            // Clears engagement directly. Abilities hear OnDefeated here rather than OnDisengage.
            _engaged = false;
            Game.DeathEffectsAndDespawn(this, null,
                variant == BeybladeVariant.Raigoma ? RaigomaDebrisColor : BeigomaDebrisColor);
        }

        private void OnImpact(int level)
        {
            // Impact sounds and ability notices only happen while stunned, so normal charge
            // bounces stay quiet here.
            if (!Game.IsStunned(this)) return;
            // Abilities see every impact even if the sound is throttled below.
            NotifyAbilities(a => a.OnWallImpact(level), "OnWallImpact");
            // Plays at most every 0.2 s.
            if (Time.time - _lastWallImpactSoundTime < WallImpactSoundInterval) return;
            _lastWallImpactSoundTime = Time.time;
            // Level 3 or more plays at full volume, level 2 at 0.8, and anything lower at 0.5.
            float volume = level >= 3 ? 1.0f : level == 2 ? 0.8f : 0.5f;
            SoundUtil.PlaySafe(wallImpactSound, Position.ToUnity(), volume,
                $"[{LogTag}] wall impact (level {level})");
        }

        // Turns the visual by this frame's spin and keeps the hum loop in step.
        private void Spin(float spinSpeed, float dt)
        {
            Game.SpinVisual(this, spinSpeed * dt);
            UpdateSpinSound(spinSpeed);
        }

        // --- SE: hum loop ---------------------------------------------------

        // Pitch range of the hum loop over its spin-speed range.
        private const float SpinPitchMin = 0.5f;
        private const float SpinPitchMax = 1.5f;
        // Fade per second between the silent and audible gain.
        private const float SpinSoundFadeSpeed = 5f;
        // Below this spin speed the hum is silent, so the loop is only audible
        // while the top is actually spinning.
        private const float SpinSoundSilentSpeed = 30f;

        private bool _spinSourceResolved;

        // Keeps the hum loop audibly tied to the spin: pitch tracks the live spin
        // speed (faster = higher), volume rises with spin. With no AudioSource bound
        // yet, one is resolved from the body once; until then the loop stays silent.
        private void UpdateSpinSound(float spinSpeed)
        {
            try
            {
                if (!SoundUtil.HasClips(spinLoopSound)) return;
                if (!_spinSourceResolved)
                {
                    _spinSourceResolved = true;
                    if (spinLoopSound.Source == null)
                        spinLoopSound.Source = Game.FindLoopAudioSource(this);
                    ModLog.Debug(() => $"[{LogTag}] Spin sound source = {(spinLoopSound.Source != null ? spinLoopSound.Source.name : "none")}");
                }
                if (spinLoopSound.Source == null) return;

                float abs = Mathf.Abs(spinSpeed);
                float maxSpeed = BaseSpinSpeed * ChargeSpinMultiplier;
                // Pitch maps 0–720 deg/s onto 0.5–1 and 720–1440 onto 1–1.5. So 360 gives 0.75 and
                // 1080 gives 1.25.
                float targetPitch = abs <= BaseSpinSpeed
                    ? Mathf.Lerp(SpinPitchMin, 1f, abs / BaseSpinSpeed)
                    : Mathf.Lerp(1f, SpinPitchMax, Mathf.InverseLerp(BaseSpinSpeed, maxSpeed, abs));
                // Gain is full at base spin and above. 360 deg/s gives half gain.
                float targetGain = Mathf.Clamp01(abs / BaseSpinSpeed);
                // Below 30 deg/s the loop fades out, so a stunned top falls silent as its spin
                // dies.
                bool play = abs >= SpinSoundSilentSpeed;

                spinLoopSound.PlayLoop(play, SpinSoundFadeSpeed, SpinSoundFadeSpeed, targetPitch, targetGain);
            }
            catch (Exception e)
            {
                ModLog.WarnThrottled("Beyblade.UpdateSpinSound", $"[{LogTag}] UpdateSpinSound failed: {e.Message}", 30f);
            }
        }

        private void OnEnable()
        {
            // Game binds late: re-apply the vision range from parameters now.
            if (Game != null && Parameters != null) ApplyVision();
            ResetRuntimeState();
            NotifyAbilities(a => a.OnRespawned(), "OnRespawned");
        }

        // OnEnable also fires on an enemy's very first activation, when every
        // field below is already at its declared default, so resetting again is
        // harmless.
        private void ResetRuntimeState()
        {
            _mode = Mode.Idle;
            _modeEntered = false;
            _modeTimer = 0f;
            _destination = default;
            _investigateSource = default;
            _idleLookTarget = null;
            _scanHoldTimer = 0f;
            _lastEngageCheckTime = -999f;
            _target = null;
            _lastSeenTime = -999f;
            _lastSeenPosition = default;
            _ignoreSightUntil = -999f;
            _provokedUntil = -999f;
            _missedCharges = 0;
            _chargeHitPlayer = false;
            _chargeHitTarget = false;
            _hitsOnTarget = 0;
            _ignoredTargetId = -1;
            _lastTouchTime = -999f;
            _chargeDir = default;
            _chargeElapsed = 0f;
            _slowTimer = 0f;
            _coasting = false;
            _coastDir = default;
            _coastStartSpeed = 0f;
            _wasStunned = false;
            _recoverGraceUntil = -999f;
            _lastSpinSpeed = BaseSpinSpeed;
            _stunSpinSpeed = 0f;
            _despawning = false;
            _despawnRequested = false;
            _despawnTimer = 0f;
            ResetStuckState();
            // Starts sunk so each activation grows out of the floor.
            _presence = 0f;
            _spawnEffectTimer = SpawnEffectDelay;
            _despawnEffectPlayed = false;
            _engaged = false;
        }

        protected override void OnActiveUpdate()
        {
            float dt = Time.deltaTime;
            TryHookGameEvents(dt);
            Game.ApplyPendingHitKnockback(this);
            Game.PreventWallCling(this);
            UpdatePresence(dt);

            foreach (BeybladeAbility ability in _abilities)
            {
                if (ability == null || !ability.enabled) continue;
                try { ability.OnTick(dt); }
                catch (Exception e)
                {
                    ModLog.Warn($"[{LogTag}] Ability {ability.GetType().Name}.OnTick failed: {e.Message}");
                }
            }

            TickLocalizedName(dt, NameEn, NameJa);

            bool stunned = Game.IsStunned(this);

            if (stunned)
            {
                if (!_wasStunned)
                {
                    // A coast can still be running in Recover. Ending it here keeps the body from
                    // being driven while stunned.
                    if (_mode == Mode.Charge || _coasting)
                    {
                        Game.EndCharge(this, Vec3.Zero);
                        _coasting = false;
                        NotifyAbilities(a => a.OnChargeEnd(), "OnChargeEnd");
                    }
                    _wasStunned = true;
                    // Starts the spin-down from the last live spin, so a stun mid-charge decays
                    // from the faster charge spin.
                    _stunSpinSpeed = _lastSpinSpeed;
                    NotifyAbilities(a => a.OnStunned(), "OnStunned");
                    ModLog.Debug(() => $"[{LogTag}] Stunned (mode was {_mode})");
                }

                // Exponential spin-down at a rate of 6 per second. From 720 deg/s the speed falls
                // below 10 after about ln(72)/6 ≈ 0.71 s. From 1440 it takes about 0.83 s, and
                // from then on it is held at zero.
                _stunSpinSpeed *= Mathf.Exp(-StunSpinDecayRate * dt);
                if (_stunSpinSpeed < StunSpinStopThreshold) _stunSpinSpeed = 0f;
                UpdateStuckWatchdog(false, true, dt);
                Spin(_stunSpinSpeed, dt);
                return;
            }

            if (_wasStunned)
            {
                _wasStunned = false;
                // Any target remembered during the stun is dropped. The enemy must see a player
                // again once the grace is over.
                _target = null;
                // The grace starts at recovery and is re-armed each frame while the body is tilted
                // past 20°. So it ends 1.5 s after the top is upright again.
                _recoverGraceUntil = Time.time + RecoverGraceSeconds;
                NotifyDisengage("recovered from stun");
                NotifyAbilities(a => a.OnRecovered(), "OnRecovered");
                SetMode(Mode.Idle, "recovered from stun");
            }

            // Keep the grace running while the body is still tilted after a stun.
            if (InRecoverGrace && Game.GetBodyTiltDegrees(this) > RecoveredTiltDegrees)
                _recoverGraceUntil = Time.time + RecoverGraceSeconds;

            // A despawn requested by the game: fade in place, then RequestDespawn
            // once the settle time has passed.
            if (Game.IsDespawnRequested(this))
            {
                // Runs before the host check, so clients fade and spin the departure too.
                UpdateDespawn(dt);
                return;
            }

            // Clients only animate; the host runs the state machine.
            if (!Game.IsHost())
            {
                // Clients only reach this line when no despawn is pending, so the flag follows the
                // game's request.
                _despawning = false;
                UpdateClientVisuals(dt);
                return;
            }

            // A despawn the game withdrew cancels the departure.
            if (_despawning)
            {
                // The state machine restarts from Idle when the game withdraws its despawn.
                _despawning = false;
                SetMode(Mode.Idle, "despawn cancelled by game");
            }

            switch (_mode)
            {
                case Mode.Idle: UpdateIdle(dt); break;
                case Mode.Roam: UpdateRoam(dt); break;
                case Mode.Investigate: UpdateInvestigate(dt); break;
                case Mode.Leave: UpdateLeave(dt); break;
                case Mode.Approach: UpdateApproach(dt); break;
                case Mode.Windup: UpdateWindup(dt); break;
                case Mode.Charge: UpdateCharge(dt); break;
                case Mode.Recover: UpdateRecover(dt); break;
            }

            bool walking = IsWalking;
            // Keeps the navigation agent within 0.7 m of the physics body while walking.
            if (walking) Game.KeepAgentNearBody(this, AgentLeashDistance);

            bool attacking = IsAttacking;
            // Stun counts as attacking for the watchdog, matching the call in the stun branch.
            UpdateStuckWatchdog(walking, attacking || Game.IsStunned(this), dt);

            if (walking)
                Game.TryClimbStep(this, StepClimbHeight, StepClimbLift, out _);

            // During attacks the game's stuck jump is held off for 0.3 s, re-armed every frame.
            if (IsAttacking)
                Game.SuppressStuckJump(this, StuckJumpSuppressSeconds);

            float spinSpeed = ComputeSpinSpeed();
            Spin(spinSpeed, dt);
            _lastSpinSpeed = spinSpeed;
        }

        // Sight is the primary detection. A seen player takes over unless it is being
        // ignored after a give-up (a provoked enemy ignores that lockout). While stunned
        // or in the recovery grace the sighting is only remembered.
        private void OnPlayerSeen(ITarget player)
        {
            if (!Game.IsHost()) return;

            bool provoked = Time.time < _provokedUntil;
            // A negative ignored id means the give-up had no target, so every player is ignored
            // until the lockout ends.
            if (!provoked && Time.time < _ignoreSightUntil
                && (_ignoredTargetId < 0 || Game.GetTargetId(player) == _ignoredTargetId))
            {
                return;
            }

            // While stunned or in the grace, the sighting updates the memory but never changes
            // mode.
            if (Game.IsStunned(this) || InRecoverGrace)
            {
                _target = player;
                _lastSeenTime = Time.time;
                _lastSeenPosition = player.Position;
                return;
            }

            bool wasSearching = IsSearching;
            _target = player;
            _lastSeenTime = Time.time;
            _lastSeenPosition = player.Position;

            // The miss and hit counters reset only when a search turns into an engagement.
            // Sightings during an attack keep the tally running.
            if (wasSearching)
            {
                _missedCharges = 0;
                _hitsOnTarget = 0;
                float dist = (player.Position - Position).Horizontal().Magnitude;
                NotifyEngage(player);
                Engage($"saw player at {dist:F1}m{(provoked ? " (provoked)" : string.Empty)}");
            }
            else if (_mode == Mode.Approach)
            {
                Engage("re-check while approaching");
            }
        }

        private void Engage(string reason)
        {
            if (_target == null) return;

            // A provoked enemy skips the route check and winds up at once.
            if (Time.time < _provokedUntil)
            {
                SetMode(Mode.Windup, reason);
                return;
            }

            // Rechecks from Approach run at most every 0.25 s, because sight callbacks can arrive
            // every frame. Other modes always evaluate.
            if (_mode == Mode.Approach && Time.time - _lastEngageCheckTime < EngageCheckInterval)
                return;
            _lastEngageCheckTime = Time.time;

            ChargeLine line = Game.EvaluateChargeLine(this, _target, out Vec3 approach);
            if (line == ChargeLine.Approach)
            {
                _destination = approach;
                if (_mode != Mode.Approach) SetMode(Mode.Approach, reason + ", route exists but no straight line");
            }
            else
            {
                // With no route at all, the enemy still winds up and rams from where it stands.
                SetMode(Mode.Windup, line == ChargeLine.NoRoute
                    ? reason + " (no route)"
                    : reason);
            }
        }

        // Host only. The game calls this when a player grabs the enemy: become
        // provoked, clear the give-up lockout and both counters, and treat the
        // grabber as seen.
        private void OnGrabbedByPlayer(ITarget player)
        {
            if (!Game.IsHost()) return;

            // The log is limited to once per second, because grab callbacks can repeat every frame
            // while held.
            if (Time.time - _lastGrabLogTime > 1f)
            {
                _lastGrabLogTime = Time.time;
                ModLog.Debug(() => $"[{LogTag}] Grabbed by player -> provoked");
            }
            _provokedUntil = Time.time + ProvokedSeconds;
            // Clears the lockout before the sight call below, so the grabber is not ignored even
            // after the provocation window ends.
            _ignoreSightUntil = -999f;
            _missedCharges = 0;
            _hitsOnTarget = 0;

            OnPlayerSeen(player);
        }

        private void GiveUpTarget(string reason)
        {
            // A null target stores -1, which makes the lockout apply to every player.
            _ignoredTargetId = _target != null ? Game.GetTargetId(_target) : -1;
            _target = null;
            _lastSeenTime = -999f;
            _missedCharges = 0;
            _hitsOnTarget = 0;
            // The lockout lasts 8 s. A grab clears it early.
            _ignoreSightUntil = Time.time + GiveUpIgnoreSeconds;
            ModLog.Debug(() => $"[{LogTag}] Give up target, ignore for {GiveUpIgnoreSeconds:F0}s ({reason})");
            NotifyDisengage(reason);
            SetMode(Mode.Roam, reason);
        }

        // A player attack hit: knocks the enemy away from the attack source, or
        // along the fallback direction when the source sits on top of the enemy.
        public void OnPlayerAttackHit(Vector3 sourcePosition, Vector3 fallbackDirection, string source)
        {
            if (Game == null) return;
            Vec3 away = (Position - sourcePosition.ToVec3()).Horizontal();
            // A source within 5 cm of the enemy gives no usable direction, so the caller's
            // fallback is used.
            if (away.Magnitude < 0.05f) away = fallbackDirection.ToVec3();
            KnockAway(away, source);
        }

        // Variant that takes the attack's own push direction, so enemies grouped
        // in front of one attack are all pushed the same way.
        public void OnPlayerAttackHitFromDirection(Vector3 awayDirection, string source)
        {
            if (Game == null) return;
            KnockAway(awayDirection.ToVec3(), source);
        }

        private void KnockAway(Vec3 direction, string source)
        {
            try
            {
                Vec3 away = direction.Horizontal().Normalized();
                // A zero or vertical-only direction normalizes to under 0.5, and the hit is then
                // ignored.
                if (away.Magnitude < 0.5f) return;
                // 12 m/s horizontal plus 1.5 m/s up, with the stun lasting at least 1.2 s.
                Vec3 impulse = away * HitKnockbackSpeed + new Vec3(0f, HitKnockbackLift, 0f);
                Game.QueueHitKnockback(this, impulse, HitMinStunSeconds);
                // Host plays the sound, then tells every client to play it too.
                SoundUtil.PlaySafe(hitSound, Position.ToUnity(), 1f, $"[{LogTag}] hit");
                Game.SendRpc(this, nameof(DalvirenHitSoundRPC), false);
                ModLog.Debug(() => $"[{LogTag}] Knocked back by '{source}' dir=({away.X:F2},{away.Z:F2}) speed={HitKnockbackSpeed:F0}");
            }
            catch (Exception e)
            {
                ModLog.Warn($"[{LogTag}] OnPlayerAttackHit failed: {e.Message}");
            }
        }

        // Contact damage and knockback; during a charge it also records whether a
        // player, and the target in particular, was hit.
        private void OnPlayerTouched(IKnockbackTarget player)
        {
            if (!Game.IsHost()) return;
            if (Game.IsStunned(this) || InRecoverGrace) return;

            bool charging = _mode == Mode.Charge || _coasting;
            if (charging)
            {
                // The charge flags are set before the touch cooldown check. A contact during the
                // 0.8 s cooldown still counts as a hit for the miss and give-up tally.
                _chargeHitPlayer = true;
                if (_target != null && Game.GetTargetId(player) == Game.GetTargetId(_target))
                    _chargeHitTarget = true;
            }

            if (Time.time - _lastTouchTime < TouchCooldown) return;
            _lastTouchTime = Time.time;

            // Only the rush itself is strong. A touch while coasting uses contact damage and the
            // 0.5 knockback scale.
            bool strong = _mode == Mode.Charge;
            Vec3 toPlayer = (player.Position - Position).Horizontal();
            // Both parts are unit length in a strong hit, so the launch splits evenly between
            // away-from-enemy and along the charge.
            Vec3 impulse = strong ? toPlayer.Normalized() + _chargeDir : toPlayer;
            float strength = Settings.KnockbackStrength * (strong ? 1f : IdleKnockbackScale);
            int damage = strong ? Settings.ChargeDamage : Settings.ContactDamage;

            Game.DealContactDamage(this, player, damage);

            Vec3 launch = KnockbackLogic.ComputeHorizontalImpulse(impulse, strength, toPlayer);
            Game.ApplyImpulse(player, launch);
            ModLog.Debug(() => $"[{LogTag}] Knocked player (mode={_mode}, strength={strength:F1}, damage={damage})");

            if (IsSearching && player is ITarget searchTarget)
            {
                ModLog.Debug(() => $"[{LogTag}] Noticed player by touch");
                OnPlayerSeen(searchTarget);
            }
        }

        // Hearing is a fallback for players the enemy cannot see. From quiet states
        // the enemy walks over and investigates; from Leave only a near-field sound
        // interrupts the departure.
        private void OnNoiseHeard(Vec3 position)
        {
            if (!Game.IsHost()) return;
            Vec3 toNoise = (position - Position).Horizontal();
            bool leaveInterrupt = _mode == Mode.Leave
                && toNoise.Magnitude <= NoiseInterruptLeaveDistance;
            // Leave is only interrupted by noise within 8 m, measured on the ground plane.
            if (_mode == Mode.Idle || _mode == Mode.Roam
                || _mode == Mode.Investigate || leaveInterrupt)
            {
                _destination = position;
                if (_mode == Mode.Investigate)
                {
                    // Already searching: keep the source for the end-of-round
                    // gaze and extend the round.
                    _modeTimer = InvestigateTimeout;
                    // The raw source is kept for the end-of-round gaze. The walk goes to the
                    // reachable point.
                    _investigateSource = position;
                    _destination = Game.ClampToReachable(this, position);
                }
                else SetMode(Mode.Investigate, "heard noise");
            }
        }

        // ---------------------------------------------------------------------
        // Idle

        private void UpdateIdle(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                Game.StopMoving(this);
                // The idle lasts 2–6 s, counted only while the game is not pausing spawn idles.
                _modeTimer = UnityEngine.Random.Range(IdleMinSeconds, IdleMaxSeconds);
                _scanDir = Game.GetFacing(this);
                _scanHoldTimer = UnityEngine.Random.Range(IdleScanHoldMin, IdleScanHoldMax);
                if (_idleLookTarget != null)
                {
                    Vec3 toSpot = (_idleLookTarget.Value - Position).Horizontal();
                    if (toSpot.Magnitude > 0.1f)
                    {
                        _scanDir = toSpot.Normalized();
                        // A zero hold sends the gaze straight into the turn branch. When it
                        // arrives, a normal 2–3 s hold starts.
                        _scanHoldTimer = 0f;
                        // Guarantees at least 4 s in idle, so the look toward the heard spot is
                        // not cut short.
                        _modeTimer = Mathf.Max(_modeTimer, 4f);
                    }
                    _idleLookTarget = null;
                }
            }

            Vec3 current = Game.GetFacing(this);
            if (_scanHoldTimer > 0f)
            {
                _scanHoldTimer -= dt;
                if (_scanHoldTimer <= 0f)
                {
                    // Hold over: turn to a heading at a right angle, left or right.
                    _scanDir = UnityEngine.Random.value < 0.5f
                        ? new Vec3(current.Z, 0f, -current.X)
                        : new Vec3(-current.Z, 0f, current.X);
                }
            }
            else if (HorizontalDot(current, _scanDir) > IdleScanArrivedDot)
            {
                // A dot of 0.996 is within about 5° of the heading. At 60 deg/s, a right-angle
                // turn takes about 1.5 s before the hold begins.
                _scanHoldTimer = UnityEngine.Random.Range(IdleScanHoldMin, IdleScanHoldMax);
            }
            // Turn in place towards the gaze heading.
            Game.FaceDirection(this, _scanDir, IdleScanTurnSpeed);

            if (!Game.IsSpawnIdlePaused()) _modeTimer -= dt;

            // A forced leave wins over the idle timer ending.
            if (Game.ShouldForceLeave(this)) SetMode(Mode.Leave, "force leave");
            else if (_modeTimer <= 0f) SetMode(Mode.Roam, "idle done");
        }

        // ---------------------------------------------------------------------
        // Roaming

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
            }

            if (WalkAndCheckArrived(_destination, 0f, 1f, dt))
            {
                SetMode(Mode.Idle, "roam arrived/timeout");
                return;
            }

            if (Game.ShouldForceLeave(this))
                SetMode(Mode.Leave, "force leave");
        }

        private void UpdateInvestigate(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                _modeTimer = InvestigateTimeout;
                _investigateSource = _destination;
                _destination = Game.ClampToReachable(this, _destination);
            }

            if (WalkAndCheckArrived(_destination, InvestigateSpeed, 2f, dt))
            {
                // End of the round: gaze back at what was heard, then settle through
                // the idle scan.
                _idleLookTarget = _investigateSource;
                SetMode(Mode.Idle, "investigate arrived/timeout");
            }
        }

        private void UpdateLeave(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                if (!Game.TryPickLeaveDestination(this, out _destination))
                {
                    SetMode(Mode.Idle, "no leave point");
                    return;
                }
                _destination = Game.ClampToReachable(this, _destination);
                _modeTimer = LeaveTimeout;
            }

            if (WalkAndCheckArrived(_destination, LeaveSpeed, 1f, dt))
                SetMode(Mode.Idle, "leave arrived/timeout");
        }

        // ---------------------------------------------------------------------
        // Approach

        private void UpdateApproach(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                _modeTimer = ApproachTimeout;
            }

            // Sight lost for 1.5 s turns the approach into an investigation of the last seen
            // position.
            if (_target == null || Time.time - _lastSeenTime > LostSightSeconds)
            {
                _target = null;
                _destination = _lastSeenPosition;
                NotifyDisengage("lost target while approaching");
                SetMode(Mode.Investigate, "lost target while approaching");
                return;
            }

            Game.WalkTo(this, _destination, ApproachSpeed);
            Vec3 toDestination = (_destination - Position).Horizontal();
            Game.FaceDirection(this, toDestination, 180f);

            _modeTimer -= dt;
            // After 6 s of approaching, the enemy rams from wherever it has reached.
            if (_modeTimer <= 0f) SetMode(Mode.Windup, "approach timeout, charge anyway");
        }

        // ---------------------------------------------------------------------
        // Windup

        private void UpdateWindup(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.AlignAgentToBody(this);
                _modeTimer = WindupDuration;
                // Seeds the charge direction from the facing, for the case where the target is
                // gone before the first tracking frame.
                _chargeDir = Game.GetFacing(this);
            }

            Game.StopMoving(this);

            // The direction follows the target until only WindupLockTime is left, so the
            // ram is locked in for the end of the wind-up.
            if (_target != null && _modeTimer > WindupLockTime)
            {
                // The aim tracks the target until 0.35 s of the windup is left, then stays fixed
                // for the launch.
                Vec3 dir = ChargeLogic.ChargeDirection(Position, _target.Position, default).Horizontal();
                Vec3 newDir = dir.Normalized();
                // A target directly above or on top of the enemy gives a near-zero direction. The
                // current facing is kept in that case.
                _chargeDir = newDir.SqrMagnitude > 1e-6f ? newDir : Game.GetFacing(this);
            }

            Game.FaceDirection(this, _chargeDir, WindupTurnSpeed);

            _modeTimer -= dt;
            if (_modeTimer <= 0f)
                SetMode(Mode.Charge, $"launch dir=({_chargeDir.X:F2},{_chargeDir.Z:F2})");
        }

        // ---------------------------------------------------------------------
        // Charge

        private void UpdateCharge(float dt)
        {
            Vec3 pos = Position;

            if (!_modeEntered)
            {
                _modeEntered = true;
                Game.BeginCharge(this);
                NotifyAbilities(a => a.OnChargeStart(_chargeDir), "OnChargeStart");
                _chargeHitPlayer = false;
                _chargeHitTarget = false;
                _modeTimer = ChargeDuration;
                _chargeElapsed = 0f;
                _slowTimer = 0f;
                _lastBodyPos = pos;
            }

            _chargeElapsed += dt;
            // Accelerate into the rush rather than snapping to top speed.
            float speed = ChargeSpeed * Mathf.Clamp01(_chargeElapsed / ChargeAccelTime);
            // Ramps linearly to 12 m/s over 0.25 s. At 0.1 s into the rush the speed is 12 * 0.4 =
            // 4.8 m/s.
            Game.DriveCharge(this, _chargeDir, speed);
            Game.FaceDirection(this, _chargeDir, WindupTurnSpeed);

            // Wall contact shows up as the body barely covering ground this frame. A slow
            // start early in the rush, or right after touching a player, is not a wall.
            Vec3 delta = (pos - _lastBodyPos).Horizontal();
            float progress = delta.Magnitude;
            // The progress is last frame's movement, because pos is read before this frame's
            // DriveCharge. A zero dt falls back to the commanded speed, so it never counts as
            // slow.
            float frameSpeed = dt > 0f ? progress / dt : speed;
            _lastBodyPos = pos;
            bool nearHit = Time.time - _lastTouchTime < TouchIgnoreWallTime;

            // The body is judged against a wall only after 0.35 s of rushing and not within 0.3 s
            // of a player touch. It must then cover less than 35% of the commanded speed: at the
            // full 12 m/s that is under 4.2 m/s.
            if (_chargeElapsed > WallCheckGrace && !nearHit && frameSpeed < speed * WallSlowRatio)
                _slowTimer += dt;
            else
                _slowTimer = 0f;

            // The slowdown must persist for 0.12 s in a row, and any normal frame resets it. A
            // wall turns the rush into a 4 m/s coast back along the reversed charge direction.
            if (_slowTimer >= WallSlowTime)
            {
                StartCoast(_chargeDir * -1f, BounceSpeed);
                SetMode(Mode.Recover, $"hit wall after {_chargeElapsed:F2}s");
                return;
            }

            _modeTimer -= dt;
            if (_modeTimer <= 0f)
            {
                StartCoast(_chargeDir, speed);
                SetMode(Mode.Recover, "charge time over");
            }
        }

        private void UpdateRecover(float dt)
        {
            if (!_modeEntered)
            {
                _modeEntered = true;
                _modeTimer = RecoverDuration;
            }

            _modeTimer -= dt;
            // Elapsed is only valid after the entry step has set the timer to 0.9 s. SetMode
            // leaves the timer at 0.
            float elapsed = RecoverDuration - _modeTimer;

            // Skate straight through the coast and only turn once it has finished, so
            // the slide does not bend while the body keeps facing the charge direction.
            if (_coasting)
            {
                // The coast speed falls linearly from its start to zero over 0.5 s of the 0.9 s
                // recover. The remaining 0.4 s is spent standing still.
                float t = Mathf.Clamp01(1f - elapsed / CoastDuration);
                Game.DriveCharge(this, _coastDir, _coastStartSpeed * t);
                Game.FaceDirection(this, _chargeDir, WindupTurnSpeed);
                if (elapsed >= CoastDuration)
                {
                    Game.EndCharge(this, Vec3.Zero);
                    _coasting = false;
                    NotifyAbilities(a => a.OnChargeEnd(), "OnChargeEnd");
                }
                return;
            }

            Game.StopMoving(this);
            Game.FaceDirection(this, _chargeDir, WindupTurnSpeed);

            if (_modeTimer > 0f) return;

            // Tally the outcome before deciding what a new sighting means, so a charge that
            // kept hitting the same player it was already chasing can still end the hunt.
            _missedCharges = _chargeHitPlayer ? 0 : _missedCharges + 1;
            // _chargeHitTarget is a flag, so this rises at most once per charge however many
            // touches it got.
            if (_chargeHitTarget) _hitsOnTarget++;

            bool provoked = Time.time < _provokedUntil;
            // Seen within the last 1.5 s counts as visible, the same limit Approach uses.
            bool visibleTarget = _target != null && Time.time - _lastSeenTime <= LostSightSeconds;

            // Misses end the hunt only on a visible, unprovoked target. Two charges in a row that
            // touch no player give up. Any charge that touches a player resets the count to 0.
            if (visibleTarget && !provoked && _missedCharges >= MaxMissedCharges)
            {
                GiveUpTarget($"missed {_missedCharges} charges in a row");
                return;
            }
            // This check does not require the target to be visible. Three charges that each
            // touched the target give up, even after it left sight.
            if (!provoked && _hitsOnTarget >= MaxHitsOnTarget)
            {
                GiveUpTarget($"hit the same player {_hitsOnTarget} times");
                return;
            }

            if (visibleTarget)
                Engage($"target still visible (missed {_missedCharges})");
            else if (_target != null)
            {
                _target = null;
                _destination = _lastSeenPosition;
                NotifyDisengage("lost target");
                SetMode(Mode.Investigate, "lost target, searching last seen position");
            }
            else
            {
                NotifyDisengage("no target");
                SetMode(Mode.Idle, "no target");
            }
        }

        // ---------------------------------------------------------------------
        // Despawn

        private void UpdateDespawn(float dt)
        {
            if (!_despawning)
            {
                _despawning = true;
                _despawnTimer = DespawnDelay;
                // Ends a running rush or coast so the fading top is not still driven.
                if (_mode == Mode.Charge || _coasting)
                {
                    Game.EndCharge(this, Vec3.Zero);
                    _coasting = false;
                    NotifyAbilities(a => a.OnChargeEnd(), "OnChargeEnd");
                }
                NotifyDisengage("despawning");
                ModLog.Debug(() => $"[{LogTag}] Despawn requested by game (mode was {_mode}, cause={Game.DescribeDespawnCause(this)})");
            }

            if (!_despawnEffectPlayed)
            {
                _despawnEffectPlayed = true;
                Game.PlayEnemyParticle(this, presenceParticleName);
                SoundUtil.FillFromGame(despawnSound, despawnGameClip, $"[{LogTag}] despawn", "enemies/Enemy - Animal");
                SoundUtil.PlaySafe(despawnSound, Position.ToUnity(), 1f, $"[{LogTag}] despawn");
            }

            // Presence sinks at a rate of one per second from wherever it is, so a partly grown
            // top sinks faster.
            _presence = Mathf.MoveTowards(_presence, 0f, dt / DespawnDelay);
            Game.SetVisualPresence(this, _presence, presenceSinkDepth);
            Game.StopMoving(this);
            // The spin rises from 720 to 1440 deg/s as the top sinks away.
            Spin(BaseSpinSpeed * Mathf.Lerp(2f, 1f, _presence), dt);

            _despawnTimer -= dt;
            // RequestDespawn is sent once, after 1 s.
            if (_despawnTimer <= 0f && !_despawnRequested)
            {
                _despawnRequested = true;
                Game.RequestDespawn(this);
            }
        }

        private void StartCoast(Vec3 direction, float startSpeed)
        {
            _coasting = true;
            // The coast direction is flattened and normalized, so a tilted charge direction does
            // not push up or down.
            _coastDir = direction.Horizontal().Normalized();
            _coastStartSpeed = startSpeed;
        }

        /// <summary>
        /// The cosine of the angle between the two headings in the ground plane, ignoring height.
        /// </summary>
        private static float HorizontalDot(Vec3 a, Vec3 b)
        {
            Vec3 ha = a.Horizontal().Normalized();
            Vec3 hb = b.Horizontal().Normalized();
            return ha.X * hb.X + ha.Z * hb.Z;
        }

        // Walks towards the destination; the mode timer only runs down while the body
        // is not moving. True once arrived or timed out.
        private bool WalkAndCheckArrived(Vec3 destination, float speed, float arriveDistance, float dt)
        {
            Game.WalkTo(this, destination, speed);
            Vec3 toDestination = (destination - Position).Horizontal();
            Game.FaceDirection(this, toDestination, 180f);
            // The timeout only counts down while the game reports the body still for over 2 s. A
            // walk that keeps moving never times out, and a stuck roam needs about 2 + 5 s.
            if (Game.GetNotMovingSeconds(this) > StuckSeconds) _modeTimer -= dt;
            return toDestination.Magnitude < arriveDistance || _modeTimer <= 0f;
        }

        // Mode transitions are host-only; clients receive them through DalvirenModeRPC.
        // Only real transitions are broadcast.
        private void SetMode(Mode next, string reason)
        {
            if (!Game.IsHost()) return;
            // A request for the mode already running is ignored, so repeated Engage calls never
            // restart a windup's 1.5 s clock. A repeat before the entry step has run only zeroes
            // the timer and sends nothing.
            if (next == _mode && _modeEntered) return;
            ModLog.Debug(() => $"[{LogTag}] {_mode} -> {next} ({reason})");
            bool modeChanged = next != _mode;
            _mode = next;
            _modeEntered = false;
            _modeTimer = 0f;
            // Clients get no message when the mode stays the same, so they never see a re-entry.
            if (modeChanged) Game.SendRpc(this, nameof(DalvirenModeRPC), false, (int)next);
        }

        public bool IsWeaponWhitelisted(string weaponName)
        {
            return _whitelist.Contains(weaponName);
        }

        [Header("SE")]
        public Sound spinLoopSound = new Sound();
        public Sound deathSound = new Sound();
        public Sound hitSound = new Sound();
        public Sound wallImpactSound = new Sound();
        public Sound spawnSound = new Sound();
        public Sound despawnSound = new Sound();
        public string despawnGameClip = "enemy animal despawn";

        // ---------------------------------------------------------------------
        // Presence: grow out on spawn, sink in on despawn. The sink moves the
        // visual model only; the capsule, physics and the behaviour state
        // machine keep running.

        [Header("Spawn / Despawn")]
        [Tooltip("出現・退場で見た目を床へ沈める深さ (m)。コマの高さくらいにする")]
        public float presenceSinkDepth = 0.6f;

        [Tooltip("出現・退場のときに再生するパーティクルの名前 (プレハブ内。Animal の \"Dig\" をコピーしたもの)")]
        public string presenceParticleName = "Dig";

        private float _presence = 1f;
        private const float SpawnGrowSeconds = 0.6f;
        private float _spawnEffectTimer = -1f;
        // Particle and sound share one delay so they read as a single spawn cue.
        private const float SpawnEffectDelay = 0.15f;
        private float _lastWallImpactSoundTime = -999f;
        // Minimum gap between wall-impact sound plays, so repeated hit callbacks
        // of one long slide do not stack the sample on itself.
        private const float WallImpactSoundInterval = 0.2f;
        private bool _despawnEffectPlayed;

        private void UpdatePresence(float dt)
        {
            // A negative timer means the cue is not armed. It fires once on the frame the 0.15 s
            // delay runs out.
            if (_spawnEffectTimer >= 0f)
            {
                _spawnEffectTimer -= dt;
                if (_spawnEffectTimer < 0f)
                {
                    Game.PlayEnemyParticle(this, presenceParticleName);
                    SoundUtil.PlaySafe(spawnSound, Position.ToUnity(), 1f, $"[{LogTag}] spawn");
                }
            }

            // The despawn effect and sound are played by UpdateDespawn, which also
            // runs again if the game cancels and re-requests a despawn.
            if (_despawning || Game.IsDespawnRequested(this)) return;
            // Re-arms the despawn cue whenever no despawn is pending, so a later request plays it
            // again.
            _despawnEffectPlayed = false;

            if (_presence < 1f)
            {
                // Grows from fully sunk to full presence in 0.6 s.
                _presence = Mathf.MoveTowards(_presence, 1f, dt / SpawnGrowSeconds);
                Game.SetVisualPresence(this, _presence, presenceSinkDepth);
            }
        }

        private enum Mode
        {
            Idle = 0,
            Roam = 1,
            Investigate = 2,
            Leave = 3,
            Approach = 4,
            Windup = 5,
            Charge = 6,
            Recover = 7,
        }
    }
}
