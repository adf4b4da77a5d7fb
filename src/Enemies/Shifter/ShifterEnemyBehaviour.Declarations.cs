/*
 * Holds the shared declarations of the Shifter enemy's partial class: the enums that name its
 * behaviour modes, attack kinds and phases, path and movement states, and its two forms. It also
 * holds a struct that snapshots and restores detection settings, an RPC that pushes the map-open
 * flag to clients, and the inspector sound and collider fields. The rest of the class uses this
 * private timing and position state. Most timers start at -1, the last-event times at -999, and
 * the height limits at the float extremes, rather than at zero.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using RallaNix.Template;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace RallaNix.Enemies.Shifter;

public sealed partial class ShifterEnemyBehaviour : EnemyTemplateBehaviour
{
	/// <summary>
	/// Each Drone-prefixed member is its own mode next to the semibot modes, so a single Mode value
	/// covers both forms and the transformation between them.
	/// </summary>
	private enum Mode
	{
		Idle,
		Roam,
		Investigate,
		Leave,
		Notice,
		Stalk,
		Transform,
		DroneEngage,
		DroneAttack,
		DroneBomb,
		DroneCable,
		DroneWhip,
		DroneWind
	}

	/// <summary>
	/// The explicit numbers fix each kind's integer value, so reordering the members does not
	/// change what an int cast to or from AttackKind means.
	/// </summary>
	private enum AttackKind
	{
		Blaster = 0,
		Grenade = 1,
		Cable = 2,
		Whip = 3,
		Wind = 4
	}

	private enum AttackPhase
	{
		Cooldown,
		Charging,
		Firing
	}

	private enum ShotPattern
	{
		Single,
		Burst,
		Rapid
	}

	private enum EngageFlow
	{
		Long,
		Short
	}

	private enum EngageStage
	{
		Overwatch,
		Descend,
		PathApproach,
		Overhead,
		Recover
	}

	private enum WhipPhase
	{
		Tell,
		Lash,
		HoldPlayer,
		HoldObject,
		Recover
	}

	private enum MoveKind
	{
		None,
		Stop,
		Walk
	}

	private enum PathState
	{
		Unchecked,
		Returning,
		OnPath
	}

	/// <summary>
	/// Bundles the EnemyVision thresholds with the investigate noise-range multiplier, so they can
	/// be captured, changed and written back as one value.
	/// </summary>
	private struct DetectionValues
	{
		public float Distance;

		public float Close;

		public float CloseCrouch;

		public float DotStanding;

		public float DotCrouch;

		public float DotCrawl;

		public int ToTrigger;

		public int ToTriggerCrouch;

		public int ToTriggerCrawl;

		public float NoiseRange;

		/// <summary>
		/// With no investigate component, NoiseRange defaults to 1f, so a later Apply with a null
		/// inv simply drops it.
		/// </summary>
		public static DetectionValues Read(EnemyVision v, EnemyStateInvestigate inv)
		{
			return new DetectionValues
			{
				Distance = v.VisionDistance,
				Close = v.VisionDistanceClose,
				CloseCrouch = v.VisionDistanceCloseCrouch,
				DotStanding = v.VisionDotStanding,
				DotCrouch = v.VisionDotCrouch,
				DotCrawl = v.VisionDotCrawl,
				ToTrigger = v.VisionsToTrigger,
				ToTriggerCrouch = v.VisionsToTriggerCrouch,
				ToTriggerCrawl = v.VisionsToTriggerCrawl,
				NoiseRange = (inv != null) ? inv.rangeMultiplier : 1f
			};
		}

		/// <summary>
		/// Writes back every captured field, so Read followed by Apply on the same objects restores
		/// the exact values captured. With a null inv, only the vision fields change.
		/// </summary>
		public void Apply(EnemyVision v, EnemyStateInvestigate inv)
		{
			v.VisionDistance = Distance;
			v.VisionDistanceClose = Close;
			v.VisionDistanceCloseCrouch = CloseCrouch;
			v.VisionDotStanding = DotStanding;
			v.VisionDotCrouch = DotCrouch;
			v.VisionDotCrawl = DotCrawl;
			v.VisionsToTrigger = ToTrigger;
			v.VisionsToTriggerCrouch = ToTriggerCrouch;
			v.VisionsToTriggerCrawl = ToTriggerCrawl;
			if (inv != null)
			{
				inv.rangeMultiplier = NoiseRange;
			}
		}
	}

	public enum Form
	{
		Semibot,
		Drone
	}

	/// <summary>
	/// Calls that SemiFunc.MasterOnlyRPC rejects are dropped. Only non-host clients store the flag,
	/// and if semibotVisual is still null they store just _mapOpen.
	/// </summary>
	[Photon.Pun.PunRPC]
	public void DalvirenShifterMapRPC(bool open, PhotonMessageInfo info = default(PhotonMessageInfo))
	{
		if (!SemiFunc.MasterOnlyRPC(info))
		{
			return;
		}
		if (base.Game != null && !base.Game.IsHost())
		{
			_mapOpen = open;
			semibotVisual?.SetMapOpen(open);
		}
	}

	private float _pathSeenSince = -1f;

	[Header("SE")]
	[Tooltip("ドローン形態の間ずっと鳴らす音 (ループ)。Source は空でよい (本体の Audio Source を自動で探す)。スタン中は低く小さくなる")]
	public Sound droneLoopSound = new Sound();

	[Tooltip("変身を始めたときの不穏な音。Source は空のまま")]
	public Sound transformStartSound = new Sound();

	[Tooltip("変身の途中でプロペラが回り始めたときの起動音 (この後ループ音につながる)。Source は空のまま")]
	public Sound propStartupSound = new Sound();

	/// <summary>
	/// The delay is counted in seconds from when the propellers start spinning; the default of 0.25
	/// plays the startup sound a quarter second later.
	/// </summary>
	[Tooltip("プロペラが回り始めてから、起動音を鳴らすまでの遅れ (秒)")]
	public float propStartupSoundDelay = 0.25f;

	[Tooltip("強くぶつかったとき (掴んで叩きつけた・投げた) の音。セミボット・ドローン共通。Source は空のまま")]
	public Sound slamSound = new Sound();

	[Tooltip("キャノンのため始めの音。Source は空のまま")]
	public Sound chargeSound = new Sound();

	[Tooltip("キャノンの発射音 (1 発ごと)。Source は空のまま")]
	public Sound fireSound = new Sound();

	[Tooltip("ボムチューブから手りゅう弾を落としたときの音。Source は空のまま")]
	public Sound bombDropSound = new Sound();

	[Tooltip("手りゅう弾のカウントダウンの音 (落ちてから爆発するまで繰り返す)。空ならゲームの手りゅう弾の音を借りる")]
	public Sound bombTickSound = new Sound();

	[Tooltip("足元攻撃: ケーブルを振り回すときの音。Source は空のまま")]
	public Sound cableSwingSound = new Sound();

	[Tooltip("ムチ: 打つ前のための音。Source は空のまま")]
	public Sound whipTellSound = new Sound();

	[Tooltip("ムチ: 打つ (触手を射出する) 音。Source は空のまま。Sounds を空にしておくと、ゲーム本体の音 (whipLashGameClip) を借りる")]
	public Sound whipLashSound = new Sound();

	[Tooltip("whipLashSound が空のときに借りる、ゲーム本体の音の名前 (MOD にゲームの音を含めないため)")]
	public string whipLashGameClip = "sound_melee_whip_swing02";

	[Tooltip("ムチ: 捕まえた物を投げる音。Source は空のまま")]
	public Sound whipThrowSound = new Sound();

	[Tooltip("風圧: プロペラをためる音。Source は空のまま")]
	public Sound windTellSound = new Sound();

	[Tooltip("風圧: 風を吹き付ける音。Source は空のまま")]
	public Sound windBlastSound = new Sound();

	[Tooltip("ワープで消えるときの音 (退場・やり直し・瞬間移動)。Source は空のまま")]
	public Sound warpOutSound = new Sound();

	[Tooltip("ワープで現れるときの音 (出現・瞬間移動)。Source は空のまま")]
	public Sound warpInSound = new Sound();

	[Tooltip("攻撃を受けたときの音 (セミボット・ドローン共通)。撃破になった攻撃では鳴らない (撃破音が鳴る)。Source は空のまま")]
	public Sound hurtSound = new Sound();

	[Tooltip("撃破されたときの音。Source は空のまま (敵が消えても最後まで鳴るよう、別の音源で鳴らすため)")]
	public Sound deathSound = new Sound();

	private int _colorIndex = -1;


	[Tooltip("セミボット形態のカプセルの中心 (Collider から見た位置)")]
	public Vector3 semibotColliderCenter = new Vector3(0f, -0.3f, 0f);

	[Tooltip("セミボット形態のカプセルの半径 (m)")]
	public float semibotColliderRadius = 0.4f;

	[Tooltip("セミボット形態のカプセルの高さ (m)")]
	public float semibotColliderHeight = 1.8f;

	/// <summary>
	/// Used in place of semibotColliderRadius while the semibot is curled up.
	/// </summary>
	[Tooltip("セミボットが丸まっている間 (スタン中) のカプセルの半径 (m)。丸まった体の大きさに合わせる (中心はドローンと同じ)")]
	public float semibotTumbleColliderRadius = 0.45f;

	private float _propSoundTimer = -1f;

	private float _lastSlamSoundTime = -999f;

	private float _lastSeenTime = -999f;

	private float _presence = 1f;

	private float _presenceTarget = 1f;

	private float _spawnFxTimer = -1f;

	private float _chargeTime = -1f;

	private float _lastGrabbedTime = -999f;

	private readonly ShifterVoice _voice = new ShifterVoice();

	private float _chatTimer = -1f;

	private float _voicePrepareTimer = -1f;


	/// <summary>
	/// The two bounds start at the float extremes, so clamping a height between them leaves it
	/// unchanged until real limits are assigned.
	/// </summary>
	private float _holdMinY = float.MinValue;

	private float _holdCapY = float.MaxValue;

	private float _hoverHeight = -1f;

	/// <summary>
	/// Kept as one readonly list so path corners can be refilled without allocating a new list.
	/// </summary>
	private readonly List<Vector3> _pathCorners = new List<Vector3>();

	private float _defaultActionMultiplier = -1f;

	private float _standBlend = 1f;

	private float _flashLerp = 1f;
}
