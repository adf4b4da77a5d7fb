/*
 * Runs the flying, walking, mode and form logic of a shape-shifting enemy, along with its body
 * visuals and the network messages that mirror them on clients. The flight helpers cast against
 * static solid geometry to test paths and to clamp hover height between floor and ceiling. The
 * walking helpers refresh a cached path direction on a timer. SetMode, SetForm, colour and map
 * changes act only on the host, which applies them locally and sends an RPC to everyone else. Form
 * changes capture prefab defaults once (capsule, eye, detection, stinger, action multiplier) and
 * later swap between those drone values and the semibot settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Template;
using RallaNix.Template.Logic;
using Photon.Pun;
using UnityEngine;

namespace RallaNix.Enemies.Shifter;

public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour {
	/// <summary>
	/// Sweeps a body-sized sphere from the body centre along the segment, against static solid
	/// layers only. Segments shorter than 0.05 count as unblocked, which also keeps delta /
	/// distance from dividing by almost zero.
	/// </summary>
	private bool IsFlightBlocked(Vector3 from, Vector3 to) {
		Vector3 delta = to - from;
		float distance = delta.magnitude;
		if (distance < 0.05f) {
			return false;
		}
		return ShifterPhysics.SphereCast(from + BodyCenterOffset, BodySweepRadius, delta / distance, distance, ShifterPhysics.SolidLayers, EnemyRoot, staticOnly: true, skipStartOverlap: true, out var _);
	}

	/// <summary>
	/// Clears every flight-intent flag. The body follow point is cleared only when flight was
	/// active, so repeated calls send nothing more.
	/// </summary>
	private void ReleaseFlight() {
		_flyWant = null;
		_flyFollowsNav = false;
		_flyPreferDirect = false;
		_flyTrying = false;
		_holdValid = false;
		if (_flyActive) {
			_flyActive = false;
			Game.SetBodyFollowPoint(this, null);
		}
	}

	/// <summary>
	/// Casts 30 units down to find the floor, and returns want unchanged if there is none. The
	/// minimum height is LowFlightPivotHeight in low flight, otherwise the larger of the hover
	/// height (1 if unset) and FlyClearance. An upward sweep then lowers the target to leave
	/// headroom under a ceiling. The floor wins in the end: with floorY 0, FlyClearance 2 and a
	/// ceiling needing target 1.5, the result is max(2, 1.5) = 2.
	/// </summary>
	private Vector3 LimitFlyHeight(Vector3 want) {
		Vector3 origin = want + BodyCenterOffset;
		if (!TryHitSolid(origin, Vector3.down, 30f, out var distance)) {
			return want;
		}
		float floorY = origin.y - distance;
		float minY = floorY + (_lowFlight ? LowFlightPivotHeight : Mathf.Max((_hoverHeight > 0f) ? _hoverHeight : 1f, FlyClearance));
		float targetY = Mathf.Max(want.y, minY);
		// The distance from the pivot to the capsule top, found from the body-centre offset plus
		// the half-height of the world bounds. It is 0 with no capsule.
		float topOffset = (_capsule != null) ? (BodyCenterOffset.y + _capsule.bounds.extents.y) : 0f;
		float headroom = topOffset + PropClearance;
		float radius = (_capsule != null) ? Mathf.Max(_capsule.bounds.extents.x, _capsule.bounds.extents.z) : 0f;
		// Raising the start by the radius plus 0.3 puts the sphere's bottom 0.3 above the floor.
		Vector3 sweepOrigin = new Vector3(want.x, floorY + 0.3f + radius, want.z);
		if (ShifterPhysics.SphereCast(sweepOrigin, radius, Vector3.up, targetY - sweepOrigin.y + headroom, ShifterPhysics.SolidLayers, EnemyRoot, staticOnly: true, skipStartOverlap: true, out var hitInfo)) {
			// The ceiling height is where the sphere's top touched: start, plus distance
			// travelled, plus radius.
			float ceilingY = sweepOrigin.y + hitInfo.distance + radius;
			// A hit below the wanted height leaves the target alone; only ceilings at or above
			// want.y cap it.
			if (ceilingY >= want.y) {
				targetY = Mathf.Min(targetY, ceilingY - headroom);
			}
		}
		want.y = Mathf.Max(minY, targetY);
		return want;
	}

	/// <summary>
	/// CableFloorClearance minus the pivot-to-capsule-bottom distance, so the capsule bottom ends
	/// CableFloorClearance above the floor.
	/// </summary>
	private float LowFlightPivotHeight => CableFloorClearance - ((_capsule != null) ? (BodyCenterOffset.y - _capsule.bounds.extents.y) : 0f);

	/// <summary>
	/// On a miss, distance is float.MaxValue, so a distance comparison treats a miss as infinitely
	/// far.
	/// </summary>
	private bool TryHitSolid(Vector3 from, Vector3 dir, float length, out float distance) {
		bool result = ShifterPhysics.Raycast(from, dir, length, ShifterPhysics.SolidLayers, EnemyRoot, staticOnly: true, out var hitInfo);
		distance = (result ? hitInfo.distance : float.MaxValue);
		return result;
	}

	/// <summary>
	/// Asks Game for a path direction again after every PathCheckInterval, or once the destination
	/// moves more than 0.5; otherwise it reuses _pathDir. If that direction is degenerate, it heads
	/// straight at the destination. Only the Semibot form stops and turns in place when misaligned
	/// by more than turnInPlaceAngle; that case returns true.
	/// </summary>
	private bool WalkFacingPath(Vec3 destination, float speed, float turnInPlaceAngle, float dt) {
		_pathTimer -= dt;
		if (_pathTimer <= 0f || (destination - _pathDest).Magnitude > 0.5f) {
			_pathTimer = PathCheckInterval;
			_pathDest = destination;
			_pathDir = Game.GetPathDirection(this, destination);
		}
		Vec3 direction = _pathDir.Horizontal();
		if (direction.Magnitude < 0.01f) {
			direction = (destination - Position).Horizontal();
		}
		if (_form == Form.Semibot && AngleBetween(Game.GetFacing(this), direction) > turnInPlaceAngle) {
			CmdStop();
			CmdFace(direction, TurnInPlaceSpeed);
			return true;
		}
		CmdWalk(destination, speed);
		CmdFace(direction, TurnSpeed);
		return false;
	}

	/// <summary>
	/// Gives the horizontal-only angle in degrees, from 0 to 180. If either vector has no
	/// horizontal part (its normalised length is below 0.5, such as a zero or vertical vector), it
	/// returns 0, so it never forces a turn in place.
	/// </summary>
	private static float AngleBetween(Vec3 a, Vec3 b) {
		Vec3 dirA = a.Horizontal().Normalized();
		Vec3 dirB = b.Horizontal().Normalized();
		if (dirA.Magnitude < 0.5f || dirB.Magnitude < 0.5f) {
			return 0f;
		}
		float dot = dirA.X * dirB.X + dirA.Z * dirB.Z;
		// The clamp keeps rounding error inside Acos's domain.
		return Mathf.Acos(Mathf.Clamp(dot, -1f, 1f)) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// A walker turning in place never arrives and does not use up its budget. Otherwise _modeTimer
	/// runs down only while Game reports it standing still longer than StuckSeconds. At 0 or below
	/// this returns true whether or not the walker is stuck, and SetMode resets it to 0, so callers
	/// need to load a positive budget first.
	/// </summary>
	private bool WalkAndCheckArrived(Vec3 destination, float speed, float arriveDistance, float dt) {
		bool turning = WalkFacingPath(destination, speed, TurnInPlaceAngle, dt);
		Vec3 offset = (destination - Position).Horizontal();
		if (turning) {
			return false;
		}
		if (Game.GetNotMovingSeconds(this) > StuckSeconds) {
			_modeTimer -= dt;
		}
		return offset.Magnitude < arriveDistance || _modeTimer <= 0f;
	}

	/// <summary>
	/// Runs on the host only. A mode that has already been entered ignores a repeat request, but
	/// one not yet entered is reset again. For a drone, Notice counts as fighting.
	/// </summary>
	private void SetMode(Mode next, string reason) {
		if (!Game.IsHost() || (next == _mode && _modeEntered)) {
			return;
		}
		ModLog.Debug(() => $"[Shifter] {_mode} -> {next} ({reason})");
		bool isDrone = _form == Form.Drone;
		bool wasFighting = IsDroneFight(_mode) || (isDrone && _mode == Mode.Notice);
		bool willFight = IsDroneFight(next) || (isDrone && next == Mode.Notice);
		// In-progress attacks end only on a real mode change, not on a re-entry of the same mode.
		if (next != _mode) {
			EndAttackInProgress(_mode);
		}
		if (wasFighting && !willFight) {
			StopAttack();
		} else if (_mode == Mode.DroneAttack && next == Mode.DroneEngage) {
			SendCannon(3, _cannonAim, 0f);
		}
		if (next != Mode.DroneEngage) {
			_beginAtPathSearch = false;
		}
		// Per-mode scratch state is cleared on every switch, so the next mode starts from
		// unchecked path and lookout state.
		_stalkHolding = false;
		_walkBlocked = false;
		_searchLooked = false;
		EndLookout();
		_pathState = PathState.Unchecked;
		// The flag for leaving after attacks lasts only while the mode stays Leave.
		if (_mode == Mode.Leave && next != Mode.Leave) {
			_leavingAfterAttacks = false;
		}
		_mode = next;
		// With _modeEntered false, the mode's entry work runs again, and _modeTimer starts from 0.
		_modeEntered = false;
		_modeTimer = 0f;
		SetMapOpen(open: false);
	}

	private void OnGameSpawn() {
		Game.SpawnTeleport(this);
		_spawnGraceTimer = SpawnPathGraceSeconds;
		if (ModLog.Verbose) {
			ModLog.Debug(() => $"[Shifter] spawned (game spawn) (form={_form}, color={_colorIndex}, presence={_presence:F2}, pos={Position})");
		}
	}

	/// <summary>
	/// The voice is stopped before the death sound. The body colour passed to the despawn effects
	/// may be null when unknown.
	/// </summary>
	private void OnGameDeath() {
		ModLog.Debug(() => $"[Shifter] defeated (form={_form})");
		_voice.Stop();
		PlaySound(deathSound, Position.ToUnity());
		Game.DeathEffectsAndDespawn(this, DeathParticleNames, CurrentBodyColor());
	}

	private Color? CurrentBodyColor() {
		// Returns null when the palette is missing or _colorIndex is out of range, including a
		// negative index meaning no colour yet.
		List<SemiColor> colors = ((MetaManager.instance != null) ? MetaManager.instance.colors : null);
		if (colors == null || _colorIndex < 0 || _colorIndex >= colors.Count) {
			return null;
		}
		return colors[_colorIndex].color;
	}

	/// <summary>
	/// Searches the parent enemy's hierarchy, or this object's if there is no parent, including
	/// inactive children. It disables the floater with a warning and mutes its event listeners. The
	/// return value tells whether one was found.
	/// </summary>
	private bool DisableFloaterAi() {
		EnemyParent parentEnemy = base.ParentEnemy;
		EnemyFloater floater = ((parentEnemy != null) ? parentEnemy.GetComponentInChildren<EnemyFloater>(includeInactive: true) : GetComponentInChildren<EnemyFloater>(includeInactive: true));
		if (floater == null) {
			return false;
		}
		if (floater.enabled) {
			floater.enabled = false;
			ModLog.Warn("[Shifter] EnemyFloater was enabled -> disabled (uncheck it in the prefab)");
		}
		int muted = Game.MuteLegacyAiEvents(this, typeof(EnemyFloater));
		ModLog.Debug(() => $"[Shifter] muted {muted} EnemyFloater event listener(s)");
		return true;
	}

	private void BindVisual() {
		// _visualBound is set before the lookup, so a missing visual logs its error once and is
		// never looked up again.
		if (_visualBound) {
			return;
		}
		_visualBound = true;
		if (semibotVisual == null) {
			EnemyParent parentEnemy = base.ParentEnemy;
			semibotVisual = ((parentEnemy != null) ? parentEnemy.GetComponentInChildren<ShifterSemibotVisual>(includeInactive: true) : GetComponentInChildren<ShifterSemibotVisual>(includeInactive: true));
		}
		if (semibotVisual == null) {
			ModLog.ErrorOnce("shifter.prefab.semibotVisual", "[Shifter] prefab part missing: ShifterSemibotVisual. Fix the prefab.");
			return;
		}
		semibotVisual.Bind(Game.GetBodyTransform(this));
		semibotVisual.sprintSpeedThreshold = SprintAnimThreshold;
		semibotVisual.ResetVisual();
		semibotVisual.SetSemibotForm(_form == Form.Semibot);
		// A negative index means no colour has been picked yet, so the visual keeps its own.
		if (_colorIndex >= 0) {
			semibotVisual.SetColor(_colorIndex);
		}
		// The whip hold component is created on demand if the prefab lacks it.
		_whipHold = GetComponent<ShifterWhipHold>();
		if (_whipHold == null) {
			_whipHold = gameObject.AddComponent<ShifterWhipHold>();
		}
	}

	private void PickAndSendColor() {
		// Does nothing when there is no palette. Otherwise the weights come from the settings
		// string, parsed against the palette size, and a uniform random value in [0, 1] picks an
		// index.
		int count = MetaManager.instance != null && MetaManager.instance.colors != null ? MetaManager.instance.colors.Count : 0;
		if (count == 0) {
			return;
		}
		IReadOnlyList<int> weights = ColorIndexList.Parse(ShifterSettings?.ColorIndices, count);
		int index = ColorIndexList.Pick(weights, UnityEngine.Random.value);
		ApplyColor(index);
		// includeSelf is false because the host has already applied the colour.
		Game.SendRpc(this, "DalvirenShifterColorRPC", includeSelf: false, index);
	}

	/// <summary>
	/// Shared by the host path and the colour RPC. The visual may still be unbound.
	/// </summary>
	private void ApplyColor(int index) {
		_colorIndex = index;
		semibotVisual?.SetColor(index);
	}

	/// <summary>
	/// Runs on the host only, and asking for the current form does nothing. The host applies the
	/// form locally, then sends it as an int.
	/// </summary>
	private void SetForm(Form next, string reason) {
		if (Game.IsHost() && next != _form) {
			ApplyForm(next);
			Game.SendRpc(this, "DalvirenShifterFormRPC", includeSelf: false, (int)next);
			ModLog.Debug(() => $"[Shifter] form -> {next} ({reason})");
		}
	}

	/// <summary>
	/// The order is detection, then shape, then action multiplier. Entering Drone form also
	/// silences the voice, ends the transform visual and latches _hasTransformed.
	/// </summary>
	private void ApplyForm(Form next) {
		_form = next;
		ApplyFormDetection(next);
		ApplyFormShape(next);
		ApplyActionMultiplier(next);
		if (next == Form.Drone) {
			_voice.Stop();
			_transformVisual = false;
			_hasTransformed = true;
		}
		semibotVisual?.SetSemibotForm(next == Form.Semibot);
	}

	/// <summary>
	/// A negative _defaultActionMultiplier means the prefab value has not been captured. Semibot
	/// form sets the multiplier to 0, and Drone form restores the captured value.
	/// </summary>
	private void ApplyActionMultiplier(Form form) {
		EnemyParent parentEnemy = base.ParentEnemy;
		if (parentEnemy != null) {
			if (_defaultActionMultiplier < 0f) {
				_defaultActionMultiplier = parentEnemy.actionMultiplier;
			}
			parentEnemy.actionMultiplier = ((form == Form.Semibot) ? 0f : _defaultActionMultiplier);
		}
	}

	private void ApplyFormDetection(Form form) {
		ApplyFormStinger(form);
		// On first use, the prefab's vision and investigate values are read as the drone's
		// detection. Without vision nothing is captured or applied, and the capture is tried again
		// on the next form change.
		if (!_detectionCaptured) {
			EnemyParent parentEnemy = base.ParentEnemy;
			_vision = ((parentEnemy != null) ? parentEnemy.GetComponentInChildren<EnemyVision>(includeInactive: true) : null);
			if (_vision == null) {
				return;
			}
			_investigate = parentEnemy.GetComponentInChildren<EnemyStateInvestigate>(includeInactive: true);
			_droneDetection = DetectionValues.Read(_vision, _investigate);
			_detectionCaptured = true;
			ModLog.Debug(() => $"[Shifter] drone detection (prefab): dist={_droneDetection.Distance} " + $"dot={_droneDetection.DotStanding}/{_droneDetection.DotCrouch}/{_droneDetection.DotCrawl} " + $"triggers={_droneDetection.ToTrigger}/{_droneDetection.ToTriggerCrouch}/{_droneDetection.ToTriggerCrawl} " + $"noise={_droneDetection.NoiseRange} investigate={_investigate != null}");
		}
		DetectionValues values = ((form == Form.Semibot) ? SemibotDetection : _droneDetection);
		// A radius of 0 or less in the settings falls back to the prefab's detection distance.
		float radius = ((form == Form.Semibot) ? Parameters.DetectionRadius : DroneDetectionRadiusSetting);
		values.Distance = ((radius > 0f) ? radius : _droneDetection.Distance);
		values.Apply(_vision, _investigate);
	}

	private void ApplyFormStinger(Form form) {
		// The prefab's SightingStinger is captured once. Drone form restores it, and Semibot form
		// always turns it off.
		if (_stingerEnemy == null) {
			EnemyParent parentEnemy = base.ParentEnemy;
			_stingerEnemy = ((parentEnemy != null) ? parentEnemy.GetComponentInChildren<Enemy>(includeInactive: true) : null);
			if (_stingerEnemy == null) {
				return;
			}
			_droneStinger = _stingerEnemy.SightingStinger;
		}
		_stingerEnemy.SightingStinger = form == Form.Drone && _droneStinger;
	}

	private void ApplyFormShape(Form form) {
		// _shapeCaptured is set first, so a missing capsule is logged once and not searched again.
		// Only a CapsuleCollider named "Collider" under the body counts. Its centre, radius and
		// height become the drone defaults, as does the vision transform's local position.
		if (!_shapeCaptured) {
			_shapeCaptured = true;
			Transform bodyTransform = Game.GetBodyTransform(this);
			if (bodyTransform != null) {
				foreach (CapsuleCollider collider in bodyTransform.GetComponentsInChildren<CapsuleCollider>(includeInactive: true)) {
					if (collider.name == "Collider") {
						_capsule = collider;
						break;
					}
				}
			}
			EnemyParent parentEnemy = base.ParentEnemy;
			EnemyVision vision = ((parentEnemy != null) ? parentEnemy.GetComponentInChildren<EnemyVision>(includeInactive: true) : null);
			_eye = ((vision != null) ? vision.VisionTransform : null);
			if (_capsule == null) {
				ModLog.ErrorOnce("shifter.prefab.capsule", "[Shifter] prefab part missing: body CapsuleCollider named \"Collider\". Fix the prefab.");
			} else {
				_droneCapsuleCenter = _capsule.center;
				_droneCapsuleRadius = _capsule.radius;
				_droneCapsuleHeight = _capsule.height;
			}
			if (_eye != null) {
				_droneEyeLocalPosition = _eye.localPosition;
			}
			ModLog.Debug(() => "[Shifter] form shape: capsule=" + ((_capsule != null) ? $"r={_droneCapsuleRadius} h={_droneCapsuleHeight} c={_droneCapsuleCenter}" : "none") + " eye=" + ((_eye != null) ? _droneEyeLocalPosition.ToString() : "none"));
		}
		UpdateBodyShape();
	}

	private void UpdateBodyShape() {
		// Gravity is on only for a Semibot not mid-transform, and Game is told only when that
		// changes. An upright Semibot with the override uses the semibot collider, fitted under
		// any ceiling. Its centre drops by half the lost height so the bottom stays put: height 2
		// fitted to 1.6 lowers the centre by 0.2.
		bool upright = _form == Form.Semibot && !_transformVisual && (semibotVisual == null || !semibotVisual.IsTumbling);
		bool grounded = _form == Form.Semibot && !_transformVisual;
		if (grounded != _bodyGravity) {
			_bodyGravity = grounded;
			Game.SetBodyGravity(this, grounded);
		}
		if (_capsule != null) {
			bool useSemibotCollider = upright && semibotColliderOverride;
			Vector3 center = (useSemibotCollider ? semibotColliderCenter : _droneCapsuleCenter);
			float fittedHeight = (useSemibotCollider ? FitSemibotHeightUnderCeiling() : semibotColliderHeight);
			if (useSemibotCollider) {
				center.y -= (semibotColliderHeight - fittedHeight) * 0.5f;
			}
			ShifterDroneVisual drone = Drone;
			// The drone visual's offset is converted into capsule-local space so the collider
			// follows the displaced mesh.
			if (!useSemibotCollider && drone != null && drone.isActiveAndEnabled && drone.OffsetFromNatural.sqrMagnitude > 1E-06f) {
				center += _capsule.transform.InverseTransformVector(drone.OffsetFromNatural);
			}
			// A tumbling Semibot gets a sphere of the tumble radius.
			bool tumbling = _form == Form.Semibot && !_transformVisual && semibotVisual != null && semibotVisual.IsTumbling;
			float radius = (useSemibotCollider ? semibotColliderRadius : (tumbling ? semibotTumbleColliderRadius : _droneCapsuleRadius));
			float height = (useSemibotCollider ? fittedHeight : (tumbling ? (semibotTumbleColliderRadius * 2f) : _droneCapsuleHeight));
			if (tumbling) {
				_standBlend = 0f;
				_standWait = 0f;
			} else if (useSemibotCollider && _standBlend < 1f) {
				float tilt = Vector3.Angle(_capsule.transform.up, Vector3.up);
				_standWait += Time.deltaTime;
				if (tilt <= SemibotStandUpMaxTilt || _standWait >= SemibotStandUpMaxWait) {
					_standBlend = Mathf.MoveTowards(_standBlend, 1f, Time.deltaTime / SemibotStandUpSeconds);
				}
				center = Vector3.Lerp(_droneCapsuleCenter, center, _standBlend);
				radius = Mathf.Lerp(semibotTumbleColliderRadius, radius, _standBlend);
				height = Mathf.Max(radius * 2f, Mathf.Lerp(semibotTumbleColliderRadius * 2f, height, _standBlend));
			}
			_capsule.center = center;
			_capsule.radius = radius;
			_capsule.height = height;
		}
		if (_eye != null) {
			_eye.localPosition = ((upright && semibotEyeOverride) ? semibotEyeLocalPosition : _droneEyeLocalPosition);
		}
	}

	/// <summary>
	/// Sweeps a sphere of the semibot radius upward from just above the capsule bottom, over the
	/// straight section (height minus diameter, scaled). A hit gives hit distance plus diameter,
	/// turned back into local units and clamped to [diameter, height]. With height 2, radius 0.5,
	/// scale 1 and a hit at 0.4, the result is 1.4.
	/// </summary>
	private float FitSemibotHeightUnderCeiling() {
		float height = semibotColliderHeight;
		float radius = semibotColliderRadius;
		if (_capsule == null || height <= radius * 2f) {
			return height;
		}
		Transform capsuleTransform = _capsule.transform;
		float scale = Mathf.Abs(capsuleTransform.lossyScale.y);
		Vector3 bottom = capsuleTransform.TransformPoint(semibotColliderCenter) - capsuleTransform.up * (height * 0.5f * scale);
		Vector3 origin = bottom + capsuleTransform.up * (radius + SemibotCeilingMargin);
		float maxDistance = (height - radius * 2f) * scale;
		if (!ShifterPhysics.SphereCast(origin, radius, capsuleTransform.up, maxDistance, ShifterPhysics.SolidLayers, EnemyRoot, staticOnly: true, skipStartOverlap: true, out var hitInfo)) {
			return height;
		}
		float fitted = (hitInfo.distance + radius * 2f) / Mathf.Max(scale, 0.001f);
		return Mathf.Clamp(fitted, radius * 2f, height);
	}

	/// <summary>
	/// Needs the semibot visual. It gathers mesh and skinned renderers under EnemyRoot on every
	/// hit, reuses one property block, and restarts the lerp at 0.
	/// </summary>
	private void StartHurtFlash() {
		if (semibotVisual == null) {
			return;
		}
		List<Renderer> renderers = new List<Renderer>();
		foreach (Renderer renderer in EnemyRoot.GetComponentsInChildren<Renderer>(includeInactive: true)) {
			if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) {
				renderers.Add(renderer);
			}
		}
		_flashRenderers = renderers.ToArray();
		if (_flashBlock == null) {
			_flashBlock = new MaterialPropertyBlock();
		}
		_flashLerp = 0f;
	}

	/// <summary>
	/// A null property block removes the overrides. _flashLerp at 1 makes UpdateHurtFlash return at
	/// once.
	/// </summary>
	private void ResetHurtFlash() {
		if (_flashRenderers != null) {
			for (int i = 0; i < _flashRenderers.Length; i++) {
				if (_flashRenderers[i] != null) {
					_flashRenderers[i].SetPropertyBlock(null);
				}
			}
		}
		_flashRenderers = null;
		_flashLerp = 1f;
	}

	private void UpdateHurtFlash(float dt) {
		if (_flashRenderers == null || _flashBlock == null || _flashLerp >= 1f) {
			return;
		}
		// At 2.5 per second the flash lasts 0.4 s. The strength follows the game's impact curve,
		// or a linear fade if there is none.
		_flashLerp = Mathf.Clamp01(_flashLerp + 2.5f * dt);
		AnimationCurve curve = ((AssetManager.instance != null) ? AssetManager.instance.animationCurveImpact : null);
		float amount = ((_flashLerp >= 1f) ? 0f : ((curve != null) ? curve.Evaluate(_flashLerp) : (1f - _flashLerp)));
		foreach (Renderer renderer in _flashRenderers) {
			if (!(renderer == null)) {
				if (_flashLerp >= 1f) {
					renderer.SetPropertyBlock(null);
					continue;
				}
				// Reading the current block first keeps other per-renderer properties while the
				// red overlay is set.
				renderer.GetPropertyBlock(_flashBlock);
				_flashBlock.SetColor(OverlayColorId, Color.red);
				_flashBlock.SetFloat(OverlayAmountId, amount);
				renderer.SetPropertyBlock(_flashBlock);
			}
		}
	}

	/// <summary>
	/// Runs on the host only, and only on a real change; clients receive it by RPC.
	/// </summary>
	private void SetMapOpen(bool open) {
		if (Game != null && Game.IsHost() && open != _mapOpen) {
			_mapOpen = open;
			semibotVisual?.SetMapOpen(open);
			Game.SendRpc(this, "DalvirenShifterMapRPC", includeSelf: false, open);
		}
	}

	[PunRPC]
	public void DalvirenShifterHitRPC(int kind, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		// Unlike the other handlers, this runs on the host for any sender, since hits are reported
		// to it. The kind is range-checked, with warnings throttled to one per 30 s.
		if (Game == null || !Game.IsHost()) {
			return;
		}
		if (kind < 0 || kind >= AttackKindCount) {
			ModLog.WarnThrottled("ShifterHitRPC", $"[Shifter] ignored invalid attack kind from client: {kind}", 30f);
		} else {
			RecordHit((AttackKind)kind);
		}
	}

	[PunRPC]
	public void DalvirenShifterColorRPC(int colorIndex, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		// Accepted only from the master client and only on non-hosts. The index is checked against
		// the local palette size.
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		int count = ((MetaManager.instance != null && MetaManager.instance.colors != null) ? MetaManager.instance.colors.Count : 0);
		if (colorIndex < 0 || colorIndex >= count) {
			ModLog.WarnThrottled("ShifterColorRPC", $"[Shifter] ignored invalid color index from host: {colorIndex}", 30f);
		} else {
			ApplyColor(colorIndex);
		}
	}

	[PunRPC]
	public void DalvirenShifterFormRPC(int form, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		// Enum.IsDefined rejects any int that is not a declared Form.
		if (!Enum.IsDefined(typeof(Form), form)) {
			ModLog.WarnThrottled("ShifterFormRPC", $"[Shifter] ignored invalid form from host: {form}", 30f);
		} else {
			ApplyForm((Form)form);
		}
	}

	[PunRPC]
	public void DalvirenShifterCannonRPC(int state, Vector3 aim, float chargeSeconds, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		// Only cannon states 0 to 3 are applied.
		if (state < 0 || state > 3) {
			ModLog.WarnThrottled("ShifterCannonRPC", $"[Shifter] ignored invalid cannon state from host: {state}", 30f);
		} else {
			ApplyCannon(state, aim, chargeSeconds);
		}
	}

	[PunRPC]
	public void DalvirenShifterWhipRPC(int command, Vector3 point, int viewId, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		if (!Enum.IsDefined(typeof(WhipCommand), command)) {
			ModLog.WarnThrottled("ShifterWhipRPC", $"[Shifter] ignored invalid whip command from host: {command}", 30f);
		} else {
			ApplyWhip((WhipCommand)command, point, viewId, null, null);
		}
	}

	[PunRPC]
	public void DalvirenShifterWindRPC(int phase, Vector3 origin, int damage, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		// Only phases 0 to 2 are applied, and the damage is clamped.
		if (phase < 0 || phase > 2) {
			ModLog.WarnThrottled("ShifterWindRPC", $"[Shifter] ignored invalid wind phase from host: {phase}", 30f);
		} else {
			ApplyWind(phase, origin, ClampDamage(damage));
		}
	}

	[PunRPC]
	public void DalvirenShifterChatRPC(string text, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		ApplyChat(text);
	}

	[PunRPC]
	public void DalvirenShifterCableRPC(bool on, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		// Same master-only, non-host guard in positive form; these messages carry no value needing
		// a range check here.
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			ApplyCable(on);
		}
	}

	[PunRPC]
	public void DalvirenShifterHatchRPC(bool open, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			Drone?.SetHatchOpen(open);
		}
	}

	[PunRPC]
	public void DalvirenShifterBombRPC(Vector3 position, Vector3 velocity, int damage, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			SpawnBomb(position, velocity, ClampDamage(damage));
		}
	}

	[PunRPC]
	public void DalvirenShifterFireRPC(Vector3 origin, Vector3 direction, bool knockback, int damage, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			SpawnBolt(origin, direction, knockback, ClampDamage(damage), null);
		}
	}

	[PunRPC]
	public void DalvirenShifterTransformRPC(int explosionDamage, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			BeginTransformVisual(ClampDamage(explosionDamage));
		}
	}

	/// <summary>
	/// Keeps received damage in 0 to 1000, so a negative value becomes 0.
	/// </summary>
	private static int ClampDamage(int damage) {
		return Mathf.Clamp(damage, 0, 1000);
	}

	[PunRPC]
	public void DalvirenShifterWarpRPC(PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			StartWarp();
		}
	}

	[PunRPC]
	public void DalvirenShifterWarpCancelRPC(PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			CancelWarp();
		}
	}

	[PunRPC]
	public void DalvirenShifterEscapeRPC(int phase, Vector3 dest, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (!SemiFunc.MasterOnlyRPC(info) || Game == null || Game.IsHost()) {
			return;
		}
		// Hide starts the escape. Appear needs a finite destination and clears _escaping before
		// the appear effect. Any other phase is logged and dropped.
		if (phase == EscapePhaseHide) {
			StartEscape();
			return;
		}
		if (phase == EscapePhaseAppear && IsFinite(dest)) {
			_escaping = false;
			BeginWarpFx(appear: true, dest);
		} else {
			ModLog.WarnThrottled("ShifterEscapeRPC", $"[Shifter] ignored invalid escape message from host: phase={phase}", 30f);
		}
	}

	/// <summary>
	/// Rejects a vector with NaN or infinity in any component.
	/// </summary>
	private static bool IsFinite(Vector3 v) {
		return !(float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.z));
	}

	[PunRPC]
	public void DalvirenShifterBlinkRPC(Vector3 dest, PhotonMessageInfo info = default(PhotonMessageInfo)) {
		if (SemiFunc.MasterOnlyRPC(info) && Game != null && !Game.IsHost()) {
			StartBlink(dest);
		}
	}
}
