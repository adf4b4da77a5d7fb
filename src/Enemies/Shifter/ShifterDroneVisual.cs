/*
 * Animates the drone form of a shifting enemy from a clock that restarts each time the object is
 * enabled. Update turns that clock into progress values for the head shell, eye arms, propellers,
 * bomb tube, jets, flames and cables. LateUpdate then places the whole body from its parent's
 * heading, adding tilt, stun freeze, smoothing and, during a transform sequence, a rise from the
 * anchor pose; only after that does it drive the cannon, hatches and cables, so they follow the
 * final body pose. Parts are found once by name and wrapped in small rig classes that store each
 * part's rest pose and reapply a rotation, position or scale on top of it every frame. Other code
 * steers the look through setters such as SetWhip, SetCableSwing, SetWindCharge, SetHatchOpen and
 * the cannon setters, and must call PrepareTransform before the object is enabled for the
 * sequence's eyes to appear.
 */
using System;
using System.Collections.Generic;
using RallaNix.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace RallaNix.Enemies.Shifter
{
    /// <summary>
    /// ドローン形態の見た目を動かす。
    ///
    /// Prefab の形:
    ///   このオブジェクト
    ///     └ 休み姿勢の部品たち (Head_Back / Neck / Head_Front)
    ///   Core (光る球)
    ///   Eye_L / Eye_R
    ///
    /// 開き方は「休み姿勢から決まった角度だけ回す」。間を補間するのではなく、
    /// 毎フレーム 休み姿勢に回転を掛け直しているので、手を入れても初期値に戻らない。
    ///
    /// Head_Back と Neck は同じ横軸 1 本 (ドローンの右向き) で回す。Head_Front は前へ少し出る。
    /// </summary>
    public sealed class ShifterDroneVisual : MonoBehaviour
    {
        /// <summary>
        /// When left empty, FindPartsCore searches for a child named "Head_Back". The part's
        /// localRotation at that moment becomes the closed rotation that ApplyHead rotates from
        /// every frame.
        /// </summary>
        [Header("部品 (空なら名前で探す)")]
        public Transform headBack;
        public Transform neck;
        public Transform headFront;

        /// <summary>
        /// Read only by ScreenWrapOwner when it first builds the screen-wrap tentacle. The result
        /// is cached, so changing this field afterwards has no effect.
        /// </summary>
        [Tooltip("捕まった人の画面に巻き付く触手の素材 (ゲームの Snatcher と同じ画面の演出)。空なら触手 (Arm_L) のメッシュの素材")]
        public Material whipScreenMaterial;

        [Header("開き方")]
        [Tooltip("表示されてから開き始めるまで (秒)")]
        public float openDelay = 0.15f;

        [Tooltip("開くのにかかる時間 (秒)")]
        public float openSeconds = 0.6f;

        [Tooltip("後頭部を蝶番の横の軸まわりに回す角度 (度)。マイナスで上 (後ろ) へ開く")]
        public float headBackAngle = -20f;

        [Tooltip("首を蝶番の横の軸まわりに回す角度 (度)。プラスで下へ開く")]
        public float neckAngle = 12f;

        [Tooltip("前頭部を前へ浮かせる距離 (m)")]
        public float headFrontDistance = 0.05f;

        [Tooltip("開き終わりに少し行き過ぎて戻る量 (0 = 行き過ぎない)")]
        public float overshoot = 0.05f;

        [Header("目の触手 (Arm_L / Arm_R)")]
        [Tooltip("頭が開き始めてから触手が伸び始めるまで (秒)")]
        public float armDelay = 0.35f;

        [Tooltip("触手が伸びきるまで (秒)")]
        public float armExtendSeconds = 0.5f;

        [Tooltip("伸びきったときの長さ (Blender で作った長さに対する倍率)。2 なら 2 倍の長さまで伸びる")]
        public float armLength = 1f;

        [Tooltip("縮めたときの長さ (作った長さに対する割合)。頭の中に隠れる短さにする")]
        public float armRetracted = 0.03f;

        [Tooltip("伸びきった後のゆらぎ (度)。0 で揺れない")]
        public float armSwayAngle = 4f;

        [Tooltip("ゆらぎの速さ")]
        public float armSwaySpeed = 2.5f;

        [Header("足元攻撃 (触手をケーブルとして振り回す)")]
        [Tooltip("振り回すときの触手の長さ (作った長さに対する倍率)")]
        public float cableSwingLength = 1.8f;

        [Tooltip("打つときにしなる角度 (骨 1 本ごとの度)。大きいほど大きくしなる")]
        public float cableLashAngle = 35f;

        [Tooltip("振り回すときの曲がり (度)。大きいほど大きく振れる")]
        public float cableSwingAngle = 50f;

        [Tooltip("振り回す速さ (ふだんのゆらぎの速さの何倍か)")]
        public float cableSwingSpeedMultiplier = 4f;

        [Tooltip("振り回し始め・やめるときの切り替わりの速さ (1 秒あたり)")]
        public float cableBlendSpeed = 6f;

        [Header("ムチ捕縛 (目の触手 Arm_L / Arm_R をムチとして相手まで伸ばす)")]
        [Tooltip("打つ前のため: 触手を縮める長さ (ふだんの長さに対する割合)。縮めてから一気に伸ばす")]
        public float whipTellLength = 0.6f;

        [Tooltip("ために入る・ためから戻る速さ (1 秒あたり)")]
        public float whipTellSpeed = 4f;

        [Tooltip("打つときにしなる角度 (骨 1 本ごとの度)")]
        public float whipLashAngle = 25f;

        [Tooltip("しまう (縮めて元の向きに戻す) のにかかる時間 (秒)")]
        public float whipRetractSeconds = 0.3f;

        [Tooltip("一番長く伸ばせる長さ (作った長さに対する倍率)。届かない所へは、ここまでしか伸びない")]
        public float whipMaxStretch = 30f;

        [Tooltip("捕まえている間、左右の触手の先を横へずらす距離 (m)。2 本が重ならないように")]
        public float whipGripSpread = 0.12f;

        [Tooltip("捕まえている間のゆらぎ (ふだんのゆらぎに対する割合)")]
        public float whipHoldSway = 0.3f;

        [Tooltip("捕まった人の画面に巻き付く触手の色")]
        public Color whipScreenColor = Color.black;

        [Tooltip("捕まった人の画面の縁を暗くする色 (ゲームの既定は紫)")]
        public Color whipScreenVignette = Color.black;

        [Header("ハサミ (Arm_*_ClawTop / ClawBottom)")]
        [Tooltip("ハサミを開く角度 (度。片側)")]
        public float clawOpenAngle = 25f;

        [Tooltip("カチッと鳴らす間隔の最短・最長 (秒)")]
        public float clawSnapMin = 1.5f;
        public float clawSnapMax = 4f;

        [Tooltip("開いてから閉じるまで (秒)")]
        public float clawSnapSeconds = 0.25f;

        [Header("プロペラ (PropArm_* / PropFork_* / PropMotor_* / Prop_*)")]
        [Tooltip("表示されてから支柱が伸び始めるまで (秒)。変身の流れ ②")]
        public float propStart = 1.2f;

        [Tooltip("支柱が伸びきるまで (秒)")]
        public float propSlideSeconds = 0.45f;

        [Tooltip("支柱がこの割合 (0〜1) まで伸びるまでは、支柱・横棒・羽根を表示しない (殻を突き抜けて見えるのを隠す)")]
        public float propShowAtSlide = 0.35f;

        [Tooltip("しまった状態で支柱を引っ込める量 (支柱の長さに対する割合)")]
        public float propRetract = 0.85f;

        [Tooltip("しまった状態の横棒・モーター・羽根の大きさ (1 = 作った大きさ)")]
        public float propStowedScale = 0.3f;

        [Tooltip("伸びた後、横棒が上の軸まわりに回る角度 (度)。逆に回るときは符号を変える")]
        public float propTurnAngle = 90f;

        [Tooltip("横棒が回るのにかかる時間 (秒)")]
        public float propTurnSeconds = 0.3f;

        [Tooltip("羽根が最高速になるまで (秒)")]
        public float propSpinUpSeconds = 0.6f;

        [Tooltip("羽根の回る速さ (度/秒)")]
        public float propSpinSpeed = 1440f;

        [Header("変身の流れ (セミボットから変身するとき)")]
        [Tooltip("変身のときだけ、上の時間 (開き方・触手・プロペラ) と下の時間を何倍にゆっくりするか")]
        public float sequenceTimeScale = 2.5f;

        [Tooltip("頭を入れ替えてから、目が付いたままでいる最短の時間 (実際の秒数)。この後で外れて落ちる")]
        public float eyeHoldSeconds = 1.2f;

        [Tooltip("頭が浮き上がり始めるまで (秒。倍率を掛ける前)。変身の流れ ③")]
        public float riseStartTime = 2.6f;

        [Tooltip("セミボットの頭の位置から、ドローンの位置へ移るまで (秒。倍率を掛ける前)")]
        public float riseSeconds = 0.6f;

        [Tooltip("浮き上がった後、首と本体の角度が付くまで (秒。倍率を掛ける前)。変身の流れ ④")]
        public float poseSeconds = 0.5f;

        [Tooltip("角度が付いてから、飛んだまま待って残った体が爆発するまで (秒。実際の秒数)。変身の流れ ⑤。モーターのケーブルは、この時間とは別に、プロペラが回り始めるとつながる")]
        public float flyBeforeExplodeSeconds = 1.5f;

        [Tooltip("変身で飛び上がる高さ (m)。セミボットの頭の位置から真上へこれだけ上がる (横へはずれない)。天井が近いときは自動で低くする")]
        public float transformRiseHeight = 1.5f;

        [Tooltip("変身が終わって動き出した後、いつもの高さへ降りるまで (秒)")]
        public float descendSeconds = 1.2f;

        [Tooltip("爆発してから、ドローン形態として動き出すまで (秒。実際の秒数)")]
        public float afterExplodeSeconds = 0.6f;

        [Header("キャノン (Cannon_Shaft / Cannon_Pitch / Cannon_Muzzle)")]
        [Tooltip("狙う向きへ回る速さ (度/秒)")]
        public float cannonAimSpeed = 240f;

        [Tooltip("砲身を前へ振り上げられる最大の角度 (度)。0 = 真下 (しまった状態)、90 = 水平")]
        public float cannonMaxPitch = 125f;

        [Tooltip("銃口の中の光の大きさ (銃口の太さに対する割合)")]
        public float muzzleGlowScale = 0.7f;

        [Tooltip("銃口の中の光を、先端からどれだけ奥に置くか (銃口の長さの半分に対する割合)")]
        public float muzzleGlowDepth = 0.4f;

        [Tooltip("銃口の光の強さ (ふだん / ため切ったとき)")]
        public float muzzleGlowIdle = 1.5f;
        public float muzzleGlowCharged = 7f;

        [Tooltip("コアの光の強さ (弾と同じエネルギーで動いている感じ)。0 で色を変えない")]
        public float coreGlow = 1.2f;

        [Tooltip("狙っていないときの砲身の角度 (度)。0 = 真下 (変身のときだけ)、90 = 水平")]
        public float cannonIdlePitch = 35f;

        [Header("スタン (ドローン形態)")]
        [Tooltip("スタン中の羽根の回る速さ (ふだんに対する割合)")]
        public float stunPropSpeed = 0.15f;

        [Tooltip("スタン中、触手の骨 1 本ごとに下へ垂れる角度 (度)。根元から先へ積み重なる")]
        public float stunArmDroop = 7f;

        [Tooltip("スタン中、本体をさらに前へ傾ける角度 (度)")]
        public float stunExtraTilt = 18f;

        [Tooltip("スタンの見た目へ移る速さ (1 秒あたり)")]
        public float stunBlendSpeed = 3f;

        [Header("ボムチューブのハッチ (BombTube_Hatch_L / BombTube_Hatch_R)")]
        [Tooltip("ハッチが開く角度 (度)。開く向きが逆なら符号を変える")]
        public float hatchOpenAngle = 100f;

        [Tooltip("ハッチが開く・閉じる速さ (1 秒あたり。4 なら 0.25 秒で開く)")]
        public float hatchSpeed = 4f;

        [Header("ボムチューブ・ジェット (BombTube / Jet_FL・FR・BL・BR)")]
        [Tooltip("しまった状態の大きさ (1 = 作った大きさ)。変身で飛び上がった瞬間に元の大きさへ広がる")]
        public float partStowedScale = 0.05f;

        [Tooltip("広がるのにかかる時間 (秒。倍率を掛ける前)")]
        public float partDeploySeconds = 0.3f;

        [Header("ジェットの炎 (Jet_* の _Throat → _Nozzle の向きに噴く)")]
        [Tooltip("炎の色 (根元)。先へ行くほどこの色から透明になる")]
        public Color jetFlameColor = new Color(0.35f, 1f, 0.45f);

        [Tooltip("炎の芯の色 (出口のすぐ近く)")]
        public Color jetFlameCoreColor = Color.white;

        [Tooltip("炎の長さ (噴射口の長さ = _Throat から _Nozzle まで、の何倍か)")]
        public float jetFlameLength = 4f;

        [Tooltip("炎の太さ (噴射口の長さの何倍か)")]
        public float jetFlameSize = 1.2f;

        [Tooltip("1 秒に出す炎の粒の数 (1 個のジェットあたり)")]
        public float jetFlameRate = 60f;

        [Tooltip("スタン中の炎の量 (ふだんに対する割合)。プロペラと一緒に弱まる")]
        public float jetFlameStunRate = 0.15f;

        [Header("太いケーブル (TentacleThick_*)")]
        [Tooltip("先端を殻の目印 (_End) より、これだけ手前で止める (m)。殻の外へはみ出すときに増やす")]
        public float thickCableTipInset = 0.02f;

        [Header("ひものケーブル (TentacleThin_* + _Via / TentacleMotor_* + _End)")]
        [Tooltip("口の縁 (_Via) から先を下へ引く強さ (m/秒²)。大きいほど、まっすぐ垂れる")]
        public float hangGravity = 6f;

        [Tooltip("揺れの残り方 (0〜1。1 に近いほど長く揺れる)")]
        public float hangDamping = 0.9f;

        [Tooltip("止まっているときも少し揺らす力 (m/秒²)。0 で、本体が動いたときだけ揺れる")]
        public float hangIdleSway = 0.8f;

        [Tooltip("口の縁 (_Via) から、ケーブルの中心をこれだけ外へ浮かせる (m)。ケーブルの太さ + 少し。縁に埋まるときに増やす")]
        public float hangViaClearance = 0.015f;

        [Tooltip("ケーブルの固さ (0〜1)。大きいほど細かく折れ曲がらず、小刻みに揺れない (垂れ方・たるみ方は変えない。0 でひものように柔らかい)")]
        [Range(0f, 1f)]
        public float hangStiffness = 0.35f;

        [Tooltip("本体が動いたとき、ケーブルが取り残されて振られる割合 (0〜1)。0 で本体と一緒に動き、重さと揺らす力だけで揺れる")]
        [Range(0f, 1f)]
        public float hangInertia = 0.15f;

        [Header("風圧攻撃のため")]
        [Tooltip("ためている間の羽根の回る速さ (ふだんの何倍か)")]
        public float windPropSpin = 2.5f;

        [Tooltip("ためている間のジェットの炎の量 (ふだんの何倍か)")]
        public float windJetFlame = 3f;

        [Header("姿勢 (ドローン形態)")]
        [Tooltip("飛んでいる間、本体を前へ傾ける角度 (度)。+ = 前が下がる")]
        public float bodyTiltAngle = 12f;

        [Tooltip("狙っている相手が上下にいるとき、本体もそちらへ傾ける割合 (0 = 傾けない、1 = 真っすぐ向ける)")]
        public float aimTiltFactor = 0.4f;

        [Tooltip("狙いで本体を上下に傾ける最大の角度 (度)")]
        public float aimTiltMax = 15f;

        [Tooltip("狙いで傾くときの速さ (度/秒)")]
        public float aimTiltSpeed = 40f;

        [Tooltip("狙いで本体を傾けた分、プロペラの支柱を逆に回して羽根を上向きに保つ")]
        public bool propLevelWithAim = true;

        [Header("姿勢の安定 (ドローン形態)")]
        [Tooltip("位置のゆれをならす時間 (秒)。大きいほどなめらかで、遅れて付いてくる")]
        public float followSmoothTime = 0.08f;

        [Tooltip("向きのゆれをならす強さ。大きいほど速く向きを合わせる")]
        public float followTurnSharpness = 10f;

        /// <summary>変身中、羽根が回り始めたときに呼ぶ。</summary>
        public Action onPropStartup;

        /// <summary>
        /// True when at least one head part, arm or propeller was found. While false, Update,
        /// LateUpdate and ApplyHead do nothing.
        /// </summary>
        private bool _found;
        /// <summary>
        /// Set before the search so that a prefab with no usable parts is not searched again on
        /// every enable.
        /// </summary>
        private bool _partsSearched;

        private Quaternion _headBackClosed = Quaternion.identity;
        private Quaternion _neckClosed = Quaternion.identity;
        private Vector3 _headFrontClosed;
        /// <summary>
        /// Captured once with the rest position. DroneUp, DroneRight and DroneForward remove it
        /// from the world rotation to get the drone's own axes.
        /// </summary>
        private Quaternion _restLocalRot = Quaternion.identity;

        /// <summary>
        /// A non-null anchor marks the transform sequence. It switches the clock to scaled time and
        /// blends the body from the anchor pose.
        /// </summary>
        private Transform _anchor;
        private Matrix4x4 _anchorOffset = Matrix4x4.identity;
        private Action _onBodyExplode;
        /// <summary>
        /// -1 means not measured yet. It is set once, on the first frame the rise progresses, and
        /// reset on enable.
        /// </summary>
        private float _extraHeight = -1f;
        private bool _exploded;
        private readonly List<FallingEye> _eyes = new List<FallingEye>();
        private bool _eyesDropped;
        /// <summary>
        /// Real seconds since the last OnEnable. The sequence clock is this divided by TimeScale.
        /// </summary>
        private float _time;
        private bool _restCaptured;
        private Vector3 _restLocalPos;
        /// <summary>
        /// Parent rotation at the moment the stun heading was latched. Later parent tilts are
        /// measured against it.
        /// </summary>
        private Quaternion _latchedBodyRotation = Quaternion.identity;
        private Quaternion _smoothRot = Quaternion.identity;
        private bool _hasSmooth;
        private bool _yawLatched;
        private Vector3 _latchedYawForward;
        private Vector3 _smoothPos;
        private Vector3 _smoothVel;

        private float _propSpinAngle;
        private bool _propStarted;

        private bool _cableShow;
        private float _cableHangOut;
        private float _cableMotorConnect;
        /// <summary>
        /// The thick cables appear once the head-opening progress passes this value, so they are
        /// hidden while the shell is closed.
        /// </summary>
        private const float ThickCableShowAt = 0.02f;

        private Transform _hatchL;
        private Transform _hatchR;
        private Transform _bombDrop;
        private Quaternion _hatchLRest = Quaternion.identity;
        private Quaternion _hatchRRest = Quaternion.identity;
        private bool _hatchOpen;
        private float _hatchT;

        private bool _cableOn;
        /// <summary>
        /// Blend weight of the cable swing, from 0 to 1. _cableTime is the time since the swing was
        /// switched on and drives CurrentLash.
        /// </summary>
        private float _cable;
        private float _swayTime;
        private float _cableTime;

        private bool _windOn;
        private float _windCharge;

        private CannonRig _cannon;
        private Enemy _enemy;
        /// <summary>
        /// Stun blend from 0 to 1. It is advanced only in Update and read by LateUpdate and the
        /// cannon.
        /// </summary>
        private float _stun;
        private float _aimTilt;

        /// <summary>
        /// Filled only during FindParts. Outside that window FindChild falls back to a deep search
        /// by name.
        /// </summary>
        private Dictionary<string, Transform> _lookup;
        private Renderer[] _allRenderers;

        private readonly List<PropRig> _props = new List<PropRig>();
        private readonly List<ArmRig> _arms = new List<ArmRig>();
        private readonly List<HangingCable> _hangingCables = new List<HangingCable>();
        private readonly List<HangingCable> _motorCables = new List<HangingCable>();
        private readonly List<ThickCable> _thickCables = new List<ThickCable>();
        private readonly List<DeployPart> _deployParts = new List<DeployPart>();
        private readonly List<JetFlame> _jetFlames = new List<JetFlame>();

        /// <summary>
        /// Floored at 0.1 so a zero or negative sequenceTimeScale cannot divide the clock by zero.
        /// </summary>
        private float TimeScale { get { return Mathf.Max(0.1f, sequenceTimeScale); } }

        private float PoseEndSeconds
        {
            // Only the rise and pose durations are clamped at zero; a negative riseSeconds still
            // shortens this total.
            get { return (riseStartTime + riseSeconds + Mathf.Max(0f, poseSeconds)) * TimeScale; }
        }

        private float ExplodeSeconds
        {
            get { return PoseEndSeconds + Mathf.Max(0f, flyBeforeExplodeSeconds); }
        }

        /// <summary>
        /// 爆発までの時間とドローン形態になってから動き出すまでを足した、変身の流れ全体の時間 (実際の秒数)。
        /// </summary>
        public float SequenceSeconds { get { return ExplodeSeconds + afterExplodeSeconds; } }

        /// <summary>
        /// 変身のとき、セミボットの頭の位置 (anchor に offset を掛けた位置と向き) から動き始めるようにする。
        /// onBodyExplode は残りの体が爆発する時刻に呼ぶ。
        /// </summary>
        public void PrepareTransform(Transform anchor, Matrix4x4 offset, Action onBodyExplode)
        {
            // Only stores the values. The eyes are shown in OnEnable only if the anchor is already
            // set then, and Update and LateUpdate switch into sequence mode on their next run.
            _anchor = anchor;
            _anchorOffset = offset;
            _onBodyExplode = onBodyExplode;
        }

        /// <summary>
        /// 残りの体が爆発する時刻までの残りの実秒数。
        /// 変身シーケンス中で、まだ爆発していないときだけ取れる。
        /// </summary>
        public bool TryGetBodyExplodeRemaining(out float seconds)
        {
            // The remaining time is written even when the method returns false, so callers should
            // check the result first.
            seconds = Mathf.Max(0f, ExplodeSeconds - _time);
            return _anchor != null && !_exploded;
        }

        /// <summary>爆発コールバックを解除する。倒されたときに呼ぶ。</summary>
        public void DisarmBodyExplosion()
        {
            // Leaves _anchor in place, so the rise and pose still play out; only the explode
            // callback is dropped.
            _onBodyExplode = null;
        }

        /// <summary>
        /// Drops the anchor, which ends sequence mode at once: the clock runs unscaled from the
        /// current _time and LateUpdate stops blending from the anchor pose.
        /// </summary>
        public void ClearTransform()
        {
            _anchor = null;
            _onBodyExplode = null;
        }

        private void Awake()
        {
            MeasureParts();
        }

        /// <summary>
        /// 休み姿勢の取得と部品の名前探索。どちらも 1 回だけ行う。
        /// </summary>
        public void MeasureParts()
        {
            // Both steps guard themselves, so calling this again, before or after Awake, does
            // nothing more.
            CaptureRest();
            FindParts();
        }

        private void OnDestroy()
        {
            // The cannon effects object is created without a parent, so it would outlive this
            // object unless destroyed here.
            _cannon?.Destroy();
        }

        private void OnEnable()
        {
            // Repeats the one-time capture in case the object is enabled without Awake having
            // measured; both calls return at once when already done.
            CaptureRest();
            FindParts();
            _time = 0f;
            _extraHeight = -1f;
            _propStarted = false;
            _exploded = false;
            _cannon?.SetVisible(true);
            _eyesDropped = false;
            _hasSmooth = false;
            _yawLatched = false;
            _propSpinAngle = 0f;
            foreach (ArmRig a in _arms)
            {
                // Each arm gets a fresh random wait before its first claw snap, so the two arms do
                // not snap in step.
                a.Reset(UnityEngine.Random.Range(clawSnapMin, clawSnapMax));
            }

            ResetToClosedPose();

            // 変身演出中はアンカーが残っている間だけ、頭の目を表示しておく。
            if (_anchor != null)
            {
                foreach (FallingEye eye in _eyes)
                {
                    eye.Show();
                }
            }
        }

        private void OnDisable()
        {
            // Setting _hatchT to 0 before UpdateHatches(0) snaps the hatches shut rather than
            // easing them.
            _hatchOpen = false;
            _hatchT = 0f;
            UpdateHatches(0f);
            if (_cannon != null)
            {
                _cannon.SetVisible(false);
                _cannon.AimPoint = null;
                _cannon.Charge = 0f;
            }

            // LateUpdate writes world position and rotation every frame, so the stored local rest
            // pose is put back for the next time the object is enabled.
            if (_restCaptured)
            {
                transform.localPosition = _restLocalPos;
                transform.localRotation = _restLocalRot;
            }

            ResetToClosedPose();
        }

        /// <summary>
        /// 開く前の姿に戻す。次に出てきたときに前の姿から続けて
        /// 動き出して見えないよう、次の出現演出は休み姿勢から始める。
        /// </summary>
        private void ResetToClosedPose()
        {
            // Puts every animated part back in its stowed state so the next appearance starts from
            // closed and not from the last frame shown.
            OffsetFromNatural = Vector3.zero;
            ApplyHead(0f, 0f);
            foreach (FallingEye eye in _eyes)
            {
                eye.Reset();
            }
            _cableOn = false;
            _cable = 0f;
            _windOn = false;
            _windCharge = 0f;
            _stun = 0f;
            _aimTilt = 0f;
            _swayTime = 0f;
            _cableShow = false;
            _cableHangOut = 0f;
            _cableMotorConnect = 0f;
            foreach (ThickCable t in _thickCables) { t.ResetState(); }
            foreach (HangingCable h in _hangingCables) { h.ResetState(); }
            foreach (HangingCable h in _motorCables) { h.ResetState(); }
            ResetWhip();
            foreach (ArmRig a in _arms)
            {
                // Retracted length with zero sway, claw and droop, so the arms sit hidden inside
                // the head.
                a.Apply(armRetracted, 0f, 0f, armSwaySpeed, 0f, 0f);
            }
            foreach (PropRig r in _props)
            {
                // Zero slide keeps the propeller parts hidden whenever propShowAtSlide is above
                // zero, and pulls the arms back to their stowed position.
                r.Apply(0f, 0f, 0f, propRetract, propStowedScale, propTurnAngle, propShowAtSlide, DroneRight, 0f);
            }
        }

        private void Update()
        {
            if (!_found)
            {
                return;
            }
            float dt = Time.deltaTime;
            _time += dt;
            bool inTransform = _anchor != null;
            // スタンの度合いは Update と LateUpdate の両方で使うので、Update で 1 回だけ進める。
            bool stunned = _enemy != null && _enemy.IsStunned() && !InTransformSequence;
            // The stun blends in only outside the transform sequence, and blends out at the same
            // rate when the enemy recovers.
            _stun = Mathf.MoveTowards(_stun, stunned ? 1f : 0f, dt * Mathf.Max(0.1f, stunBlendSpeed));

            float seq = inTransform ? _time / TimeScale : _time;
            // Head-opening progress. Outside a transform at 0.45 s: (0.45 - 0.15) / 0.6 = 0.5. A
            // zero openSeconds opens at once.
            float t = openSeconds > 0f
                ? Mathf.Clamp01((seq - openDelay) / openSeconds)
                : 1f;
            // During a transform the neck waits for the pose phase after the rise instead of
            // opening with the head shell.
            float neckT = inTransform ? PoseProgress(seq) : t;
            ApplyHead(t, neckT);

            // Runs once per enable. The eyes are thrown along the drone's current forward axis.
            if (inTransform && !_eyesDropped && _time >= eyeHoldSeconds)
            {
                _eyesDropped = true;
                Vector3 blown = DroneForward;
                foreach (FallingEye eye in _eyes)
                {
                    eye.Drop(blown);
                }
            }

            foreach (FallingEye eye in _eyes)
            {
                eye.Update(dt);
            }

            // _exploded is set before the callback, so an exception in it is logged and not
            // retried on later frames.
            if (inTransform && !_exploded && _time >= ExplodeSeconds)
            {
                _exploded = true;
                try
                {
                    _onBodyExplode?.Invoke();
                }
                catch (Exception e)
                {
                    ModLog.Warn("[Shifter] body explode failed: " + e.Message);
                }
            }

            // Arm extension starts openDelay + armDelay after the start of the clock. With the
            // defaults it runs from 0.5 to 1.0 sequence seconds.
            float armT = armExtendSeconds > 0f
                ? Mathf.Clamp01((seq - openDelay - armDelay) / armExtendSeconds)
                : 1f;
            float armLen = Mathf.Lerp(armRetracted, armLength, EaseOut(armT));
            // Sway fades in with extension, and a full stun leaves 20% of it (1 - 0.8).
            float armSway = (armT >= 1f ? armSwayAngle : armSwayAngle * armT) * (1f - 0.8f * _stun);

            // The cable swing only blends in once the arms are fully extended; until then its
            // target stays 0.
            _cable = Mathf.MoveTowards(_cable, _cableOn && armT >= 1f ? 1f : 0f, dt * cableBlendSpeed);
            _cableTime = _cableOn ? _cableTime + dt : 0f;
            // -1 means no lash this frame. Between strikes CurrentLash also returns -1.
            float armLash = _cableOn ? CurrentLash(_cableTime) : -1f;
            armLen = Mathf.Lerp(armLen, cableSwingLength, _cable);
            armSway = Mathf.Lerp(armSway, cableSwingAngle, _cable);
            _swayTime += dt * Mathf.Lerp(1f, cableSwingSpeedMultiplier, _cable);
            float armLashAngle = cableLashAngle * _cable;

            // Must run before the lines below, since they read the updated _whipTell and
            // _whipReach.
            UpdateWhipBlend(dt, armT >= 1f);
            armLen *= Mathf.Lerp(1f, whipTellLength, _whipTell);
            armSway *= Mathf.Lerp(1f, whipHoldSway, _whipReach);
            // The whip lash takes over only when the cable swing is not lashing, including the
            // gaps between cable strikes.
            if (armLash < 0f && _whipCommand == WhipCommand.Lash)
            {
                armLash = WhipLashProgress;
                armLashAngle = whipLashAngle;
            }
            // Grown to match the arm count on first use, so WhipTarget can always index a stored
            // goal per arm.
            if (_whipGoals.Length != _arms.Count)
            {
                _whipGoals = new Vector3[_arms.Count];
            }
            // Any cable or whip activity holds the claws open, in proportion to the strongest of
            // the three weights.
            float clawWeight = Mathf.Max(_cable, Mathf.Max(_whipTell, _whipReach));
            for (int ai = 0; ai < _arms.Count; ai++)
            {
                ArmRig arm = _arms[ai];
                // Random claw snaps only run on fully extended arms; while extending the claw
                // stays shut.
                float clawAngle = armT >= 1f
                    ? arm.UpdateClaw(dt, clawSnapSeconds, clawSnapMin, clawSnapMax) * clawOpenAngle
                    : 0f;
                clawAngle = Mathf.Lerp(clawAngle, clawOpenAngle, clawWeight);
                arm.Apply(armLen, armSway, _swayTime, armSwaySpeed,
                    clawAngle * (1f - _stun), stunArmDroop * _stun, armLash, armLashAngle);
                // Reach runs after Apply because it reuses the pose just set and then rescales and
                // rotates the arm toward the target.
                if (_whipReach > 0.001f)
                {
                    Vector3 target = WhipTarget(ai, out float weight, out bool live);
                    Vector3 actual = arm.Reach(target, weight, armLen, whipMaxStretch);
                    // つかんでいる間の先の位置を記録しておき、放したあとはそこから戻す。
                    if (live) { _whipGoals[ai] = actual; }
                }
            }

            _windCharge = Mathf.MoveTowards(_windCharge, _windOn ? 1f : 0f, dt * 3f);
            float propSpinUp = 1f;
            // The propeller timeline runs only when at least one propeller was found, so
            // propSpinUp stays 1 without them and the motor cables are not held back.
            if (_props.Count > 0)
            {
                float slideT = propSlideSeconds > 0f
                    ? Mathf.Clamp01((seq - propStart) / propSlideSeconds)
                    : 1f;
                float turnAt = propStart + propSlideSeconds;
                float turnT = propTurnSeconds > 0f
                    ? Mathf.Clamp01((seq - turnAt) / propTurnSeconds)
                    : 1f;
                float spinAt = turnAt + propTurnSeconds;
                float spinT = propSpinUpSeconds > 0f
                    ? Mathf.Clamp01((seq - spinAt) / propSpinUpSeconds)
                    : 1f;
                // propSpinUp stays 0 before spin-up, which also holds back the motor cables.
                propSpinUp = seq >= spinAt ? EaseOut(spinT) : 0f;
                // Fires once per enable, on the first frame the sequence clock passes the spin-up
                // start; an exception is logged and not retried.
                if (inTransform && !_propStarted && seq >= spinAt)
                {
                    _propStarted = true;
                    try
                    {
                        onPropStartup?.Invoke();
                    }
                    catch (Exception e)
                    {
                        ModLog.Warn("[Shifter] prop startup callback failed: " + e.Message);
                    }
                }
                // Stun slows the rotors and the wind charge speeds them up; both factors multiply.
                float speed = Mathf.Lerp(1f, stunPropSpeed, _stun)
                    * Mathf.Lerp(1f, windPropSpin, _windCharge);
                _propSpinAngle = Mathf.Repeat(
                    _propSpinAngle + propSpinSpeed * spinT * speed * dt, 360f);
                foreach (PropRig r in _props)
                {
                    float level = propLevelWithAim ? -_aimTilt : 0f;
                    r.Apply(EaseOut(slideT), Mathf.SmoothStep(0f, 1f, turnT),
                        _propSpinAngle, propRetract, propStowedScale, propTurnAngle,
                        propShowAtSlide, DroneRight, level);
                }
            }

            if (_deployParts.Count > 0)
            {
                // Outside a transform the parts are at full size. With a zero partDeploySeconds
                // they switch from stowed to full at riseStartTime.
                float deployT = !inTransform
                    ? 1f
                    : partDeploySeconds > 0f
                        ? Mathf.Clamp01((seq - riseStartTime) / partDeploySeconds)
                        : seq >= riseStartTime ? 1f : 0f;
                foreach (DeployPart d in _deployParts)
                {
                    d.Apply(EaseOut(deployT), partStowedScale);
                }
                // 広がりきってから炎を出す。
                float jet = deployT >= 1f
                    ? Mathf.Lerp(1f, jetFlameStunRate, _stun)
                        * Mathf.Lerp(1f, windJetFlame, _windCharge)
                    : 0f;
                foreach (JetFlame f in _jetFlames)
                {
                    f.Apply(jet, this);
                }
            }

            // 太いケーブルと垂れるひもの表示。形は LateUpdate の終わりで合わせる。
            _cableShow = t > ThickCableShowAt;
            // The thin cables feed out with the same eased progress as the arms.
            _cableHangOut = EaseOut(armT);
            _cableMotorConnect = propSpinUp;
        }

        /// <summary>
        /// 太いケーブルと垂れるひもを、本体の位置と向きに合わせる。
        /// LateUpdate の終わりに呼ぶ (本体の位置が決まった後の形に合わせる)。
        /// </summary>
        private void ShapeCables(float dt)
        {
            foreach (ThickCable c in _thickCables)
            {
                c.Apply(_cableShow, thickCableTipInset);
            }
            foreach (HangingCable c in _hangingCables)
            {
                c.Apply(_cableShow && _cableHangOut > 0f, _cableHangOut, dt, _time,
                    hangGravity, hangDamping, hangIdleSway, hangStiffness, hangInertia,
                    hangViaClearance);
            }
            foreach (HangingCable c in _motorCables)
            {
                c.Apply(_cableShow && _cableMotorConnect > 0f, _cableMotorConnect, dt, _time,
                    hangGravity, hangDamping, hangIdleSway, hangStiffness, hangInertia,
                    hangViaClearance);
            }
        }

        /// <summary>
        /// 親の位置と水平の向きから、ドローン本体の位置と向きを決める
        /// (前傾・狙いの傾き・スタン・ゆれのならし・変身中の浮き上がり)。
        /// </summary>
        private void LateUpdate()
        {
            Transform parent = transform.parent;
            if (!_found || !_restCaptured || parent == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            // 親の前向きを水平にしたもの。真上・真下を向いているときは上向きの軸から取る。
            Vector3 forward = Vector3.ProjectOnPlane(parent.forward, Vector3.up);
            // When the parent points nearly straight up or down, its horizontal projection
            // vanishes. Its up axis, negated when facing up, then supplies the heading instead.
            if (forward.sqrMagnitude < 1e-4f)
            {
                forward = Vector3.ProjectOnPlane(
                    parent.forward.y < 0f ? parent.up : -parent.up, Vector3.up);
            }
            // _stun above zero keeps this true while the stun is still fading out, so the frozen
            // heading holds until recovery is complete.
            bool stunned = (_enemy != null && _enemy.IsStunned() && !InTransformSequence)
                || _stun > 0f;
            // スタン中は、スタンに入った瞬間の向きで止める。
            if (stunned && _hasSmooth)
            {
                if (!_yawLatched)
                {
                    // Takes the drone's own forward from the smoothed rotation, with the rest
                    // rotation removed, and flattens it. That freezes the heading the body
                    // actually had when the stun began.
                    Vector3 fwd =
                        _smoothRot * (Quaternion.Inverse(_restLocalRot) * Vector3.forward);
                    fwd.y = 0f;
                    if (fwd.sqrMagnitude > 1e-4f)
                    {
                        _latchedYawForward = fwd.normalized;
                        _latchedBodyRotation = parent.rotation;
                        _yawLatched = true;
                    }
                }
                if (_yawLatched)
                {
                    forward = _latchedYawForward;
                }
            }
            else
            {
                _yawLatched = false;
            }
            Quaternion yawRot = forward.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(forward.normalized, Vector3.up)
                : Quaternion.identity;
            // スタン中は向きを止めたまま、スタンに入ってからの親の傾き (水平の回り以外) だけを追う。
            if (stunned && _yawLatched)
            {
                // Swing-twist split: the twist about world Y is removed from the parent's rotation
                // change since the latch. If the parent only turned 30° about Y, pitchRollPart is
                // the identity and the heading stays frozen.
                Quaternion relative = parent.rotation * Quaternion.Inverse(_latchedBodyRotation);
                Quaternion yawPart = new Quaternion(0f, relative.y, 0f, relative.w);
                float len = Mathf.Sqrt(yawPart.y * yawPart.y + yawPart.w * yawPart.w);
                Quaternion pitchRollPart = relative;
                if (len > 1e-4f)
                {
                    yawPart = new Quaternion(0f, yawPart.y / len, 0f, yawPart.w / len);
                    pitchRollPart = relative * Quaternion.Inverse(yawPart);
                }
                yawRot = pitchRollPart * yawRot;
            }
            // The rest offset is scaled by the parent's world scale and turned by the heading, so
            // it rotates with the drone's heading instead of the parent's full rotation.
            Vector3 pos = parent.position + yawRot * Vector3.Scale(_restLocalPos, parent.lossyScale);
            // キャノンで狙っている相手の上下に合わせて、本体を少し傾ける。
            float aim = 0f;
            if (_cannon != null && _cannon.AimPoint.HasValue && !InTransformSequence && _stun < 0.5f)
            {
                Vector3 toAim = _cannon.AimPoint.Value - parent.position;
                float flat = new Vector2(toAim.x, toAim.z).magnitude;
                // Positive when the target is below. A flat distance of at least 0.1 limits the
                // angle right under the drone: 2 m straight down gives atan2(2, 0.1) ≈ 87°, × 0.4
                // = 35°, clamped to 15°.
                float pitch = Mathf.Atan2(-toAim.y, Mathf.Max(0.1f, flat)) * Mathf.Rad2Deg;
                aim = Mathf.Clamp(pitch * aimTiltFactor, -aimTiltMax, aimTiltMax);
            }
            // 傾きは一定の速さで目標へ近づける。
            _aimTilt = Mathf.MoveTowards(_aimTilt, aim, aimTiltSpeed * dt);
            float tilt = bodyTiltAngle + _aimTilt + stunExtraTilt * _stun;
            // Applied in order: rest rotation, then the forward tilt about the local right axis,
            // then the heading.
            Quaternion bodyRot = yawRot * Quaternion.AngleAxis(tilt, Vector3.right) * _restLocalRot;

            // 位置と向きのゆれをならす。最初のフレームはそのまま置く。
            if (!_hasSmooth)
            {
                _hasSmooth = true;
                _smoothPos = pos;
                _smoothVel = Vector3.zero;
                _smoothRot = bodyRot;
            }
            else
            {
                // Both pose targets are smoothed, and OffsetFromNatural is measured from the
                // smoothed position.
                _smoothPos = Vector3.SmoothDamp(_smoothPos, pos, ref _smoothVel,
                    Mathf.Max(0.001f, followSmoothTime));
                _smoothRot = Quaternion.Slerp(_smoothRot, bodyRot,
                    1f - Mathf.Exp(-followTurnSharpness * dt));
            }
            Vector3 finalPos = _smoothPos;
            Quaternion finalRot = _smoothRot;

            // 変身中は、セミボットの頭の位置から浮き上がり、ドローンの位置と姿勢へ移る。
            if (_anchor != null)
            {
                // The anchor matrix times the stored offset gives the semibot head pose; column 3
                // is its position, and columns 2 and 1 are its forward and up axes.
                Matrix4x4 headPose = _anchor.localToWorldMatrix * _anchorOffset;
                Vector3 headPos = headPose.GetColumn(3);
                Quaternion headRot = Quaternion.LookRotation(headPose.GetColumn(2), headPose.GetColumn(1));
                float seq = _time / TimeScale;
                float riseT = Mathf.SmoothStep(0f, 1f, RiseProgress(seq));
                float poseT = Mathf.SmoothStep(0f, 1f, PoseProgress(seq));

                // Measured only once, when the rise starts, so the rise height stays fixed even if
                // the head pose later changes.
                if (_extraHeight < 0f && riseT > 0f)
                {
                    _extraHeight = ExtraHeightUnderCeiling(headPos);
                }
                Vector3 raised = headPos + Vector3.up * Mathf.Max(0f, _extraHeight);

                float descendT = descendSeconds > 0f
                    ? Mathf.Clamp01((_time - SequenceSeconds) / descendSeconds)
                    : 1f;
                // The raised point is held until SequenceSeconds and then eases down toward the
                // normal flight position over descendSeconds.
                Vector3 flying = Vector3.Lerp(raised, finalPos, Mathf.SmoothStep(0f, 1f, descendT));
                // Before the rise, riseT is 0 and the body sits exactly on the head pose. The
                // rotation switches later, with the pose phase.
                finalPos = Vector3.Lerp(headPos, flying, riseT);
                finalRot = Quaternion.Slerp(headRot, finalRot, poseT);
            }

            transform.SetPositionAndRotation(finalPos, finalRot);

            // ならした本来の位置からのずれを残しておく。
            OffsetFromNatural = finalPos - _smoothPos;

            // These run after the body pose is written, so the cannon, hatches and cables follow
            // this frame's placement.
            _cannon?.Update(this, dt);
            UpdateHatches(dt);
            ShapeCables(dt);
        }

        /// <summary>ボムチューブのハッチを開ける・閉じる。</summary>
        public void SetHatchOpen(bool open) { _hatchOpen = open; }

        /// <summary>足元攻撃で振り回す全体の時間 (最後に打つ時刻 + 1 回打つ時間)。</summary>
        public static float CableSwingTotalSeconds
        {
            // With the current table: 1.85 + 0.3 = 2.15 s.
            get { return CableStrikeTimes[CableStrikeTimes.Length - 1] + CableLashSeconds; }
        }

        /// <summary>足元攻撃で打つ時刻 (秒)。</summary>
        public static readonly float[] CableStrikeTimes = { 0.30f, 0.95f, 1.20f, 1.85f };

        /// <summary>1 回打つのにかかる時間 (秒)。</summary>
        public const float CableLashSeconds = 0.3f;

        /// <summary>
        /// Returns the first strike window containing t. The 0.95 and 1.20 windows overlap, so at t
        /// = 1.22 it returns (1.22 - 0.95) / 0.3 = 0.9 and not 0.067.
        /// </summary>
        private static float CurrentLash(float t)
        {
            foreach (float at in CableStrikeTimes)
            {
                if (t >= at && t < at + CableLashSeconds)
                {
                    return (t - at) / CableLashSeconds;
                }
            }
            return -1f;
        }

        /// <summary>ハサミの根元 (無いときは腕の先の骨)。</summary>
        public Transform GetArmTip(int index)
        {
            // Returns null for an index outside the found arms. Index 0 is the first arm found,
            // Arm_L when present.
            if (index < 0 || index >= _arms.Count)
            {
                return null;
            }
            return _arms[index].Tip;
        }

        public bool HasArms { get { return _arms.Count > 0; } }

        // ---------- ムチ捕縛 (目の触手 Arm_L / Arm_R を、ムチとして相手まで伸ばす) ----------

        /// <summary>ムチで打つのにかかる時間 (秒)。</summary>
        public const float WhipLashSeconds = 0.5f;

        /// <summary>
        /// Stays true after the command is cleared until the arms have fully retracted.
        /// </summary>
        internal bool WhipActive { get { return _whipCommand != WhipCommand.None || _whipReach > 0f; } }

        private WhipCommand _whipCommand = WhipCommand.None;

        /// <summary>打つ先。<see cref="WhipCommand.Lash"/> のときだけ見る。</summary>
        private Vector3 _whipPoint;
        private float _whipLashStart;

        /// <summary>相手まで伸ばしている度合い。0 で元の長さ、1 で相手まで伸ばした状態。</summary>
        private float _whipReach;
        /// <summary>打つ前のためで縮んでいる度合い。</summary>
        private float _whipTell;
        private PlayerAvatar _whipPlayer;
        private PhysGrabObject _whipObject;
        private Vector3[] _whipGoals = Array.Empty<Vector3>();

        private SemiTentacle _screenWrapOwner;
        private SkinnedMeshRenderer _screenWrapRenderer;

        /// <summary>打つ時刻からの進み (0〜1)。</summary>
        private float WhipLashProgress
        {
            // Uses Time.time and not the enable clock, matching the start time stored by SetWhip.
            get { return Mathf.Clamp01((Time.time - _whipLashStart) / WhipLashSeconds); }
        }

        /// <summary>
        /// Only a Lash command records the target point and restarts the lash timer; other commands
        /// keep the previous ones.
        /// </summary>
        internal void SetWhip(WhipCommand command, Vector3 point, PlayerAvatar player, PhysGrabObject obj)
        {
            if (command == WhipCommand.Lash)
            {
                _whipPoint = point;
                _whipLashStart = Time.time;
            }
            _whipCommand = command;
            _whipPlayer = player;
            _whipObject = obj;
        }

        /// <summary>
        /// The stored grip goals are kept, but with the reach set to 0 they are not used until the
        /// next reach.
        /// </summary>
        internal void ResetWhip()
        {
            _whipCommand = WhipCommand.None;
            _whipPlayer = null;
            _whipObject = null;
            _whipReach = 0f;
            _whipTell = 0f;
        }

        /// <summary>捕まえているのが自分のプレイヤーなら、画面に触手を巻き付ける。</summary>
        private void UpdateWhipScreen()
        {
            // Runs every Update through UpdateWhipBlend, so the camera-wrap override is renewed
            // each frame only while the local, living player is held.
            PlayerAvatar player = _whipPlayer;
            if (_whipCommand != WhipCommand.Player || player == null || !player.isLocal || player.isDisabled || player.deadSet)
            {
                return;
            }
            SemiTentacle owner = ScreenWrapOwner();
            if (owner == null)
            {
                return;
            }
            owner.PlayerCameraWrapOverride(player, 0.25f);
            if (_screenWrapRenderer is null)
            {
                _screenWrapRenderer = owner.GetComponent<SkinnedMeshRenderer>();
            }
            // The helper tentacle's own mesh is kept from drawing, so only its on-screen wrap
            // effect is visible.
            if (_screenWrapRenderer != null)
            {
                _screenWrapRenderer.forceRenderingOff = true;
            }
            if (SemiTentacleCameraWrap.instance != null)
            {
                SemiTentacleCameraWrap.instance.vignetteColor = whipScreenVignette;
            }
        }

        /// <summary>
        /// Creates the helper tentacle once and reuses it. Without a material set on this
        /// component, the arm mesh's shared material is used.
        /// </summary>
        private SemiTentacle ScreenWrapOwner()
        {
            if (_screenWrapOwner != null)
            {
                return _screenWrapOwner;
            }
            Material material = whipScreenMaterial;
            if (material == null)
            {
                Transform arm = FindChild("Arm_L") ?? FindChild("Arm_R");
                Renderer armRenderer = arm != null ? arm.GetComponentInChildren<Renderer>(true) : null;
                material = armRenderer != null ? armRenderer.sharedMaterial : null;
            }
            GameObject go = new GameObject("Shifter Whip Screen Wrap");
            // The object stays inactive while the component is added and configured, so the
            // component's Awake and OnEnable run only after its fields are set.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;
            SemiTentacle tentacle = go.AddComponent<SemiTentacle>();
            if (material != null)
            {
                tentacle.material = material;
            }
            tentacle.wrapColor = whipScreenColor;
            tentacle.shadowColor = whipScreenColor;
            tentacle.cameraWrapLightColor = Color.black;
            tentacle.cameraWrapLightIntensity = 0f;
            tentacle.wrapPrewarmValuables = false;
            go.SetActive(true);
            _screenWrapOwner = tentacle;
            ModLog.Debug(() => "[Shifter] whip screen wrap owner: material="
                + (material != null ? material.name + " / " + material.shader.name : "game default"));
            return tentacle;
        }

        /// <summary>
        /// Reach jumps to 1 while a reaching command is active and the arms are out, and eases back
        /// to 0 afterwards. The tell blends both ways at a set speed.
        /// </summary>
        private void UpdateWhipBlend(float dt, bool armsOut)
        {
            UpdateWhipScreen();
            bool reaching = armsOut && (_whipCommand == WhipCommand.Lash
                || _whipCommand == WhipCommand.Player
                || _whipCommand == WhipCommand.Object);
            _whipReach = reaching
                ? 1f
                : Mathf.MoveTowards(_whipReach, 0f, dt / Mathf.Max(0.05f, whipRetractSeconds));
            _whipTell = Mathf.MoveTowards(_whipTell,
                armsOut && _whipCommand == WhipCommand.Tell ? 1f : 0f,
                dt * Mathf.Max(0.1f, whipTellSpeed));
        }

        /// <summary>
        /// 触手の先を向ける位置。相手がいなくなったときは最後に記録した位置を返し、live を false にする。
        /// </summary>
        private Vector3 WhipTarget(int i, out float weight, out bool live)
        {
            // Live targets get full weight, except a lash, which ramps in with its progress. Lash
            // points ignore whether anything is still there.
            live = true;
            weight = 1f;
            Vector3 spread = DroneRight * (i == 0 ? -whipGripSpread : whipGripSpread);
            switch (_whipCommand)
            {
                case WhipCommand.Lash:
                    weight = WhipLashProgress;
                    return _whipPoint + spread;
                case WhipCommand.Player:
                    if (_whipPlayer != null && _whipPlayer.tumble != null && _whipPlayer.tumble.rb != null)
                    {
                        return _whipPlayer.tumble.rb.worldCenterOfMass + spread;
                    }
                    break;
                case WhipCommand.Object:
                    if (_whipObject != null && _whipObject.rb != null)
                    {
                        return _whipObject.centerPoint + spread;
                    }
                    break;
            }
            // Reached when the player or object is gone or has no rigidbody, or when no reaching
            // command is active. The arm then eases back from its last grip point as _whipReach
            // falls.
            live = false;
            weight = _whipReach;
            return _whipGoals[i];
        }

        public float WindCharge { get { return _windCharge; } }

        public void SetWindCharge(bool on)
        {
            _windOn = on;
        }

        /// <summary>
        /// The strike clock restarts only when the swing is switched on, so repeated calls with
        /// true do not restart the strike pattern.
        /// </summary>
        public void SetCableSwing(bool on)
        {
            if (on && !_cableOn)
            {
                _cableTime = 0f;
            }
            _cableOn = on;
        }

        /// <summary>爆弾を落とす位置 (BombTube_Drop が無いときは本体の少し下)。</summary>
        public Vector3 BombDropPosition
        {
            get
            {
                if (_bombDrop == null)
                {
                    // Without a drop marker, the point is 0.3 m below the body along the drone's
                    // own up axis.
                    return transform.position - DroneUp * 0.3f;
                }
                return _bombDrop.position;
            }
        }

        private void FindHatches()
        {
            _hatchL = FindChild("BombTube_Hatch_L");
            _hatchR = FindChild("BombTube_Hatch_R");
            _bombDrop = FindChild("BombTube_Drop");
            if (_hatchL != null)
            {
                // Rest rotations are captured here so that UpdateHatches can always rebuild the
                // hatch rotation from them.
                _hatchLRest = _hatchL.localRotation;
            }
            if (_hatchR != null)
            {
                _hatchRRest = _hatchR.localRotation;
            }
        }

        private void UpdateHatches(float dt)
        {
            // Progress moves at max(0.1, hatchSpeed) per second and is eased with SmoothStep
            // before scaling the open angle.
            _hatchT = Mathf.MoveTowards(_hatchT, _hatchOpen ? 1f : 0f, dt * Mathf.Max(0.1f, hatchSpeed));
            float angle = hatchOpenAngle * Mathf.SmoothStep(0f, 1f, _hatchT);
            Vector3 axis = DroneForward;
            if (_hatchL != null)
            {
                _hatchL.localRotation = VisualSpin(_hatchL, axis, -angle) * _hatchLRest;
            }
            if (_hatchR != null)
            {
                _hatchR.localRotation = VisualSpin(_hatchR, axis, angle) * _hatchRRest;
            }
        }

        /// <summary>ならした本来の位置から、実際に置いた位置までのずれ。</summary>
        public Vector3 OffsetFromNatural { get; private set; }

        private bool InTransformSequence
        {
            // Ends after SequenceSeconds of real time even while the anchor stays set. Stun and
            // cannon aim are suppressed until then.
            get { return _anchor != null && _time < SequenceSeconds; }
        }

        /// <summary>セミボットの頭の素材を、ドローンの殻と首の体力表示へ写す。</summary>
        public void CopyLooksFrom(Transform semibot)
        {
            Dictionary<string, Transform> source = BuildNameLookup(semibot);
            Dictionary<string, Transform> own = _lookup ?? BuildNameLookup(transform);
            Material shell = SourceMaterial(source, "mesh_head_top");
            int count = 0;
            foreach (string part in new[] { "Head_Back", "Head_Front", "Neck" })
            {
                count += SetMaterials(LookupPart(own, part), shell) ? 1 : 0;
            }
            count += SetMaterials(LookupPart(own, "Neck_Health"), SourceMaterial(source, "Mesh Health")) ? 1 : 0;
            count += SetMaterials(LookupPart(own, "Neck_Health_Frame"), SourceMaterial(source, "mesh_health frame")) ? 1 : 0;
            count += SetMaterials(LookupPart(own, "Neck_Health_Shadow"), SourceMaterial(source, "mesh_health shadow")) ? 1 : 0;
            ModLog.Debug(() => string.Format("[Shifter] drone looks copied from semibot ({0}/6 parts, shell={1})",
                count, shell != null ? shell.name : "none"));
        }

        private static Material SourceMaterial(Dictionary<string, Transform> lookup, string name)
        {
            Transform part = LookupPart(lookup, name);
            if (part == null)
            {
                return null;
            }
            Renderer renderer = part.GetComponent<Renderer>();
            return renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// The first Transform found with a name wins and later duplicates are ignored, so a
        /// repeated name resolves to the first one found.
        /// </summary>
        private static Dictionary<string, Transform> BuildNameLookup(Transform root)
        {
            Dictionary<string, Transform> lookup = new Dictionary<string, Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!lookup.ContainsKey(t.name))
                {
                    lookup.Add(t.name, t);
                }
            }
            return lookup;
        }

        private static Transform LookupPart(Dictionary<string, Transform> lookup, string name)
        {
            return lookup.TryGetValue(name, out Transform part) ? part : null;
        }

        private static bool SetMaterials(Transform part, Material material)
        {
            Renderer renderer = part != null ? part.GetComponent<Renderer>() : null;
            if (renderer == null || material == null)
            {
                return false;
            }
            // Every slot gets the same material, with at least one slot even when the renderer had
            // none.
            Material[] materials = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            renderer.sharedMaterials = materials;
            return true;
        }

        public void SetCannonAim(Vector3? worldPoint)
        {
            if (_cannon != null)
            {
                _cannon.AimPoint = worldPoint;
            }
        }

        public void SetCannonCharge(float charge)
        {
            if (_cannon != null)
            {
                // Values outside 0 to 1 are clamped before they reach the cannon glow and
                // particles.
                _cannon.Charge = Mathf.Clamp01(charge);
            }
        }

        public void PlayCannonFire()
        {
            _cannon?.PlayFire();
        }

        public bool TryGetMuzzle(out Vector3 position, out Vector3 direction)
        {
            if (_cannon != null && _cannon.TryGetMuzzle(out position, out direction))
            {
                return true;
            }
            // Without a cannon, the result is the body position and drone forward, with false so
            // callers can tell it is a fallback.
            position = transform.position;
            direction = DroneForward;
            return false;
        }

        /// <summary>変身で飛び上がる高さ。天井が近いときは天井の少し下までにする。</summary>
        private float ExtraHeightUnderCeiling(Vector3 from)
        {
            float height = Mathf.Max(0f, transformRiseHeight);
            // Example: a ceiling 1.2 m above the head is hit within the 2.0 m cast, so the height
            // becomes min(1.5, 1.2 - 0.5) = 0.7 m.
            if (ShifterPhysics.Raycast(from, Vector3.up, height + 0.5f, ShifterPhysics.SolidLayers, null, true, out RaycastHit hit))
            {
                height = Mathf.Min(height, Mathf.Max(0f, hit.distance - 0.5f));
            }
            ModLog.Debug(() => string.Format("[Shifter] transform rise height = {0:F2} m", height));
            return height;
        }

        private float RiseProgress(float seq)
        {
            if (riseSeconds > 0f)
            {
                return Mathf.Clamp01((seq - riseStartTime) / riseSeconds);
            }
            // A zero or negative duration makes the rise a step at riseStartTime.
            return seq >= riseStartTime ? 1f : 0f;
        }

        private float PoseProgress(float seq)
        {
            // The pose phase starts only after the rise; a negative riseSeconds counts as zero
            // here.
            float start = riseStartTime + Mathf.Max(0f, riseSeconds);
            if (poseSeconds > 0f)
            {
                return Mathf.Clamp01((seq - start) / poseSeconds);
            }
            return seq >= start ? 1f : 0f;
        }

        private void CaptureRest()
        {
            // Only the first call records the rest pose, so later enables do not capture a pose
            // that LateUpdate moved.
            if (_restCaptured)
            {
                return;
            }
            _restCaptured = true;
            _restLocalPos = transform.localPosition;
            _restLocalRot = transform.localRotation;
        }

        private void ApplyHead(float t, float neckT)
        {
            if (!_found)
            {
                return;
            }
            // Both values start at 0 for t = 0 and end at 1 for t = 1, overshooting in between.
            float open = EaseOutBack(t);
            float neckOpen = EaseOutBack(neckT);
            if (headBack != null)
            {
                // VisualSpin turns the part about the drone's world right axis even when a parent
                // is scaled or mirrored, and the closed rotation is reapplied every frame.
                headBack.localRotation = VisualSpin(headBack, DroneRight, headBackAngle * open) * _headBackClosed;
            }
            if (neck != null)
            {
                neck.localRotation = VisualSpin(neck, DroneRight, neckAngle * neckOpen) * _neckClosed;
            }
            if (headFront != null)
            {
                // The offset is built in world space along drone forward and converted into the
                // parent's space before being added to the closed position.
                Vector3 offset = DroneForward * (headFrontDistance * open);
                headFront.localPosition = _headFrontClosed
                    + (headFront.parent != null ? headFront.parent.InverseTransformVector(offset) : offset);
            }
        }

        private Vector3 DroneUp
        {
            // Rotating by the current world rotation with the rest rotation removed gives the
            // drone's axes whatever orientation the rest pose had in the prefab.
            get { return transform.rotation * (Quaternion.Inverse(_restLocalRot) * Vector3.up); }
        }

        private Vector3 DroneRight
        {
            get { return transform.rotation * (Quaternion.Inverse(_restLocalRot) * Vector3.right); }
        }

        private Vector3 DroneForward
        {
            get { return transform.rotation * (Quaternion.Inverse(_restLocalRot) * Vector3.forward); }
        }

        private static float MirrorSign(Transform part)
        {
            // A negative determinant means the parent chain is mirrored, so a jaw's angle is
            // flipped to open the same way on screen.
            return part.parent != null && part.parent.localToWorldMatrix.determinant < 0f ? -1f : 1f;
        }

        private float EaseOutBack(float t)
        {
            float s = Mathf.Max(0f, overshoot) * 10f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        private static float EaseOut(float t)
        {
            // Quadratic ease-out: 0.5 gives 0.75, and the slope reaches 0 at t = 1.
            return 1f - (1f - t) * (1f - t);
        }

        private void FindParts()
        {
            // Both guards stop a second search: _found once parts exist, _partsSearched even when
            // nothing usable was found.
            if (_found || _partsSearched)
            {
                return;
            }
            _partsSearched = true;
            // The lookup and renderer list make every FindChild call inside FindPartsCore a
            // dictionary hit, and the finally block clears them even if the search throws.
            _lookup = BuildNameLookup(transform);
            _allRenderers = GetComponentsInChildren<Renderer>(true);
            try
            {
                FindPartsCore();
            }
            finally
            {
                _lookup = null;
                _allRenderers = null;
            }
        }

        private void FindPartsCore()
        {
            if (headBack == null)
            {
                headBack = FindChild("Head_Back");
            }
            if (neck == null)
            {
                neck = FindChild("Neck");
            }
            if (headFront == null)
            {
                headFront = FindChild("Head_Front");
            }
            if (headBack != null)
            {
                _headBackClosed = headBack.localRotation;
            }
            if (neck != null)
            {
                _neckClosed = neck.localRotation;
            }
            if (headFront != null)
            {
                _headFrontClosed = headFront.localPosition;
            }

            foreach (string eyeName in new[] { "Eye_L", "Eye_R" })
            {
                Transform eye = FindChild(eyeName);
                if (eye != null)
                {
                    // The FallingEye constructor deactivates each eye, so eyes stay hidden unless
                    // a transform sequence shows them.
                    _eyes.Add(new FallingEye(eye));
                }
            }

            foreach (string armName in new[] { "Arm_L", "Arm_R" })
            {
                ArmRig arm = ArmRig.Create(FindChild(armName), armName);
                if (arm != null)
                {
                    _arms.Add(arm);
                }
            }

            foreach (string corner in new[] { "FR", "FL", "BR", "BL" })
            {
                string name = "TentacleThick_" + corner;
                Transform armature = FindChild(name);
                Transform end = FindChild(name + "_End");
                ArmRig rig = ArmRig.Create(armature, name);
                // A thick cable needs both a bone chain and an end marker; otherwise the corner is
                // only logged.
                if (rig != null && end != null)
                {
                    _thickCables.Add(new ThickCable(rig, end, armature.GetComponentsInChildren<Renderer>(true)));
                }
                else
                {
                    ModLog.Debug(() => string.Format("[Shifter] {0}: armature={1} bones={2} end={3}",
                        name, armature != null, rig != null, end != null));
                }
            }

            for (int i = 1; i <= 12; i++)
            {
                string name = string.Format("TentacleMotor_{0:00}", i);
                Transform armature = FindChild(name);
                if (armature == null)
                {
                    continue;
                }
                Transform end = FindChild(name + "_End");
                // Motor cables need an _End marker and may skip _Via; thin cables below need _Via
                // and never get an end.
                HangingCable cable = end != null
                    ? HangingCable.Create(transform, armature, FindChild(name + "_Via"), end, name, CableRenderers(armature, name))
                    : null;
                if (cable != null)
                {
                    _motorCables.Add(cable);
                }
                else
                {
                    ModLog.Debug(() => string.Format("[Shifter] {0}: not used (end={1})", name, end != null));
                }
            }

            for (int i = 1; i <= 12; i++)
            {
                string name = string.Format("TentacleThin_{0:00}", i);
                Transform armature = FindChild(name);
                if (armature == null)
                {
                    continue;
                }
                Transform via = FindChild(name + "_Via");
                HangingCable cable = via != null
                    ? HangingCable.Create(transform, armature, via, null, name, CableRenderers(armature, name))
                    : null;
                if (cable != null)
                {
                    _hangingCables.Add(cable);
                }
            }

            foreach (string side in new[] { "L", "R" })
            {
                PropRig prop = PropRig.Create(this, side);
                if (prop != null)
                {
                    _props.Add(prop);
                }
            }

            // The drone still runs with fewer arms; this only logs an error, once per key.
            if (_arms.Count < 2)
            {
                ModLog.ErrorOnce("shifter.prefab.arms", string.Format(
                    "[Shifter] prefab part missing: drone arms Arm_L / Arm_R (found {0} of 2). Fix the prefab.", _arms.Count));
            }

            _cannon = CannonRig.Create(this);
            if (_cannon == null)
            {
                ModLog.ErrorOnce("shifter.prefab.cannon",
                    "[Shifter] prefab part missing: drone cannon (Cannon_Shaft and its parts). Fix the prefab.");
            }

            FindHatches();

            foreach (string partName in new[] { "BombTube", "Jet_FL", "Jet_FR", "Jet_BL", "Jet_BR" })
            {
                Transform part = FindChild(partName);
                if (part != null)
                {
                    _deployParts.Add(new DeployPart(part));
                }
                Transform nozzle = FindChild(partName + "_Nozzle");
                if (part != null && nozzle != null)
                {
                    _jetFlames.Add(new JetFlame(part, nozzle, FindChild(partName + "_Throat")));
                }
            }
            ModLog.Debug(() => string.Format("[Shifter] jet flames: {0}, thick cables: {1}", _jetFlames.Count, _thickCables.Count));

            EnemyParent enemyParent = GetComponentInParent<EnemyParent>();
            // Looks for the enemy component under the enemy's parent object, searching inactive
            // objects too. Stun checks are skipped when it is not found.
            _enemy = enemyParent != null ? enemyParent.GetComponentInChildren<Enemy>(true) : null;

            Transform core = FindChild("Core");
            Renderer coreRenderer = core != null ? core.GetComponent<Renderer>() : null;
            if (coreRenderer != null && coreGlow > 0f)
            {
                foreach (Material material in coreRenderer.materials)
                {
                    ShifterEffects.SetGlow(material, ShifterEffects.EnergyColor, coreGlow);
                }
            }

            // Flames, cables and the cannon alone do not count; without head parts, arms or
            // propellers the whole visual stays idle.
            _found = headBack != null || neck != null || headFront != null || _arms.Count > 0 || _props.Count > 0;
            ModLog.Debug(() =>
                string.Format("[Shifter] drone visual: headBack={0} neck={1} headFront={2} ",
                    headBack != null, neck != null, headFront != null)
                + string.Format("arms={0} props={1} ", _arms.Count, _props.Count)
                + string.Format("cannon={0} core={1}", _cannon != null, coreRenderer != null));
        }

        private Transform FindChild(string name)
        {
            if (_lookup == null)
            {
                return TransformSearch.FindDeep(transform, name);
            }
            return LookupPart(_lookup, name);
        }

        /// <summary>ケーブルの骨の下にあるレンダラーと、名前が「ケーブル名_」で始まるレンダラー。</summary>
        private Renderer[] CableRenderers(Transform armature, string name)
        {
            List<Renderer> renderers = new List<Renderer>(armature.GetComponentsInChildren<Renderer>(true));
            // Outside FindParts the renderer list is rebuilt from the hierarchy. A renderer
            // already under the bone chain is not added twice.
            foreach (Renderer r in _allRenderers ?? GetComponentsInChildren<Renderer>(true))
            {
                if (!renderers.Contains(r) && r.name.StartsWith(name + "_", StringComparison.Ordinal))
                {
                    renderers.Add(r);
                }
            }
            return renderers.ToArray();
        }

        /// <summary>
        /// ワールドの軸まわりの回転を、部品の localRotation に掛ける形に直す
        /// (親のスケールや鏡像を掛けた後でも、見た目どおりに回る)。
        /// </summary>
        private static Quaternion VisualSpin(Transform part, Vector3 axisWorld, float angle)
        {
            // Conjugates the world rotation by the parent matrix, so the result applies as a local
            // rotation and matches the world turn even under non-uniform or mirrored parent scale.
            Quaternion spin = Quaternion.AngleAxis(angle, axisWorld);
            if (part.parent == null)
            {
                return spin;
            }
            Matrix4x4 local = part.parent.worldToLocalMatrix * Matrix4x4.Rotate(spin) * part.parent.localToWorldMatrix;
            return Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
        }

        /// <summary>口の縁から垂れる (または先の目印へつながる) ひものケーブル。</summary>
        private sealed class HangingCable
        {
            /// <summary>
            /// Number of straight pieces used to measure the arc length of the sag curve.
            /// </summary>
            private const int SagSamples = 24;

            private readonly Transform[] _bones;
            private readonly Transform _frame;
            private readonly Vector3[] _tailInFrame;
            private readonly Quaternion[] _restInFrame;
            private readonly float[] _lengths;
            private readonly Transform _via;
            private readonly Transform _end;
            private readonly Renderer[] _renderers;
            /// <summary>
            /// One point per bone head plus one past the tail of the last bone, so each bone aims
            /// at the next point.
            /// </summary>
            private readonly Vector3[] _points;
            private readonly Vector3[] _previous;
            private readonly float _phase;
            private readonly Vector3[] _restPos;
            private readonly float[] _sagLengths = new float[SagSamples + 1];
            private bool _started;
            private bool _revealReady;
            private Matrix4x4 _lastFrame;
            private float _scale = 1f;

            private HangingCable(Transform frame, Transform[] bones, Transform via, Transform end, Renderer[] renderers)
            {
                _frame = frame;
                _bones = bones;
                _via = via;
                _end = end;
                _renderers = renderers;
                int count = bones.Length;
                _tailInFrame = new Vector3[count];
                _restInFrame = new Quaternion[count];
                Quaternion toFrame = Quaternion.Inverse(frame.rotation);
                _lengths = new float[count];
                float total = 0f;
                // Segment lengths and directions come from world bone positions at creation.
                // Directions are stored in the frame's space so they can be turned back later.
                for (int i = 0; i < count - 1; i++)
                {
                    Vector3 segment = bones[i + 1].position - bones[i].position;
                    _lengths[i] = segment.magnitude;
                    total += _lengths[i];
                    _tailInFrame[i] = toFrame * segment.normalized;
                }
                // The last bone has no child to measure, so it takes the average of the others:
                // lengths 0.1 and 0.2 give 0.15. A single bone gets 0.05.
                _lengths[count - 1] = count > 1 ? total / (count - 1) : 0.05f;
                Vector3 lastDir = count > 1
                    ? (bones[count - 1].position - bones[count - 2].position).normalized
                    : bones[0].up;
                _tailInFrame[count - 1] = toFrame * lastDir;
                for (int i = 0; i < count; i++)
                {
                    _restInFrame[i] = toFrame * bones[i].rotation;
                }
                _points = new Vector3[count + 1];
                _previous = new Vector3[count + 1];
                _restPos = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    _restPos[i] = bones[i].localPosition;
                }
                _phase = UnityEngine.Random.Range(0f, 10f);
            }

            internal static HangingCable Create(Transform frame, Transform armature, Transform via, Transform end, string name, Renderer[] renderers)
            {
                if (armature == null || (via == null && end == null))
                {
                    return null;
                }
                List<Transform> bones = new List<Transform>();
                // Follows the first child whose name lacks the cable's prefix at each level, so
                // markers named like "cable_Via" are never taken as bones.
                for (Transform bone = FirstBone(armature, name); bone != null; bone = FirstBone(bone, name))
                {
                    bones.Add(bone);
                }
                // At least two bones are needed to measure a segment.
                if (bones.Count < 2)
                {
                    return null;
                }
                return new HangingCable(frame, bones.ToArray(), via, end, renderers);
            }

            private static Transform FirstBone(Transform parent, string name)
            {
                foreach (Transform child in parent)
                {
                    if (!child.name.StartsWith(name + "_", StringComparison.Ordinal))
                    {
                        return child;
                    }
                }
                return null;
            }

            internal void ResetState()
            {
                _started = false;
                _revealReady = false;
                _scale = 1f;
                _lastFrame = Matrix4x4.identity;
            }

            private float TotalLength()
            {
                float total = 0f;
                foreach (float length in _lengths)
                {
                    total += length;
                }
                return total;
            }

            internal void Apply(bool show, float fedOut, float dt, float time, float gravity, float damping,
                float idleSway, float stiffness, float inertia, float viaClearance)
            {
                // 表示は形を 1 度合わせた次のフレームから (初めの 1 フレームだけ前の形が見えないように)。
                bool visible = show && _revealReady;
                foreach (Renderer r in _renderers)
                {
                    if (r != null)
                    {
                        r.forceRenderingOff = !visible;
                    }
                }
                if (!show)
                {
                    _started = false;
                    _revealReady = false;
                    return;
                }
                _revealReady = true;

                Vector3 root = _bones[0].position;
                Vector3 via = root;
                if (_via != null)
                {
                    via = _via.position;
                    // The cable's centre is moved away from the rim, outward from the root and
                    // downward, by viaClearance, so it does not sink into the rim.
                    Vector3 outward = (root - via).normalized + Vector3.down;
                    via -= (outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.down) * viaClearance;
                }
                Vector3 toVia = via - root;
                float viaDistance = toVia.magnitude;
                int last = _points.Length - 1;
                float total = TotalLength();
                float stretch = 1f;
                if (_end != null && total > 1e-5f)
                {
                    // With an end marker, the length may grow so the cable can reach: a path of
                    // 0.6 m on a 0.4 m cable gives a stretch of 1.5. It is never shortened.
                    stretch = Mathf.Max(1f, (viaDistance + (_end.position - via).magnitude) / total);
                }
                _scale = Mathf.Clamp01(fedOut) * stretch;
                // Connects only once the fed-out length exceeds the distance to the rim; until
                // then the cable hangs freely from the rim.
                bool connected = _end != null && total > 1e-5f && _scale * total > viaDistance;
                Vector3 target = connected ? _end.position : via;
                for (int i = 1; i < _bones.Length; i++)
                {
                    // The root bone keeps its rest position; the others are scaled so the mesh
                    // length follows the feed amount.
                    _bones[i].localPosition = _restPos[i] * _scale;
                }
                Vector3 hangDir = connected && (target - via).sqrMagnitude > 1e-8f
                    ? (target - via).normalized
                    : Vector3.down;
                Vector3 inDir = viaDistance > 1e-5f ? toVia / viaDistance : hangDir;

                // 口の縁まではまっすぐ通す。その先が自由に動く点。
                int firstFree = last + 1;
                _points[0] = root;
                for (int i = 1; i <= last; i++)
                {
                    float outLength = OutLength(i);
                    if (outLength <= viaDistance)
                    {
                        _points[i] = root + inDir * outLength;
                        _previous[i] = _points[i];
                    }
                    else if (firstFree > last)
                    {
                        firstFree = i;
                    }
                }

                if (connected)
                {
                    // The free length is the stretched total minus the straight part, so the curve
                    // uses exactly the remaining cable.
                    PlaceOnSag(via, target, firstFree, last, viaDistance, stretch * total - viaDistance);
                    _started = true;
                    _lastFrame = _frame.localToWorldMatrix;
                }
                else
                {
                    Matrix4x4 frame = _frame.localToWorldMatrix;
                    if (_started)
                    {
                        // The frame's movement since last frame is applied to every free point.
                        // The keep factor decides how much of each point's old world position
                        // survives.
                        Matrix4x4 moved = frame * _lastFrame.inverse;
                        float keep = Mathf.Clamp01(inertia);
                        for (int i = firstFree; i <= last; i++)
                        {
                            _points[i] = Vector3.Lerp(moved.MultiplyPoint3x4(_points[i]), _points[i], keep);
                            _previous[i] = Vector3.Lerp(moved.MultiplyPoint3x4(_previous[i]), _previous[i], keep);
                        }
                    }
                    _lastFrame = frame;

                    // The step is capped at 0.05 s so a long frame does not make a large jump.
                    float step = Mathf.Min(dt, 0.05f);
                    if (!_started)
                    {
                        _started = true;
                        // On the first simulated frame, the points are laid straight down from the
                        // rim at their own spacing, with no velocity.
                        for (int i = firstFree; i <= last; i++)
                        {
                            _points[i] = via + hangDir * (OutLength(i) - viaDistance);
                            _previous[i] = _points[i];
                        }
                    }
                    else if (step > 0f)
                    {
                        Vector3 sway = new Vector3(
                            Mathf.Sin(time * 1.3f + _phase), 0f, Mathf.Cos(time * 0.9f + _phase * 1.7f)) * idleSway;
                        Vector3 accel = Vector3.down * gravity + sway;
                        for (int i = firstFree; i <= last; i++)
                        {
                            // Verlet step: the velocity is the previous movement times damping,
                            // plus the acceleration times step squared.
                            Vector3 velocity = (_points[i] - _previous[i]) * damping;
                            _previous[i] = _points[i];
                            _points[i] += velocity + accel * step * step;
                        }
                    }

                    float smooth = Mathf.Clamp01(stiffness);
                    if (smooth > 0f)
                    {
                        for (int i = firstFree; i < last; i++)
                        {
                            Vector3 prev = i == firstFree ? via : _points[i - 1];
                            _points[i] = Vector3.Lerp(_points[i], (prev + _points[i + 1]) * 0.5f, smooth);
                        }
                    }

                    // Four passes put each free point back at its segment length from the previous
                    // one. The first free point is measured from the rim with its remaining
                    // length.
                    for (int iteration = 0; iteration < 4; iteration++)
                    {
                        for (int i = firstFree; i <= last; i++)
                        {
                            Vector3 prev = i == firstFree ? via : _points[i - 1];
                            float length = i == firstFree ? OutLength(i) - viaDistance : _lengths[i - 1] * _scale;
                            Vector3 dir = _points[i] - prev;
                            _points[i] = prev + (dir.sqrMagnitude > 1e-10f ? dir.normalized : hangDir) * length;
                        }
                    }
                }

                Quaternion frameRot = _frame.rotation;
                for (int i = 0; i < _bones.Length; i++)
                {
                    Vector3 tail = _points[i + 1] - _bones[i].position;
                    if (tail.sqrMagnitude > 1e-8f)
                    {
                        // Turns each bone so its stored rest tail direction points at the next
                        // point, keeping the rest roll.
                        _bones[i].rotation = Quaternion.FromToRotation(frameRot * _tailInFrame[i], tail)
                            * (frameRot * _restInFrame[i]);
                    }
                }
            }

            /// <summary>口の縁から先の目印まで、たるんだ曲線 (2 次ベジェ) の上に点を並べる。</summary>
            private void PlaceOnSag(Vector3 from, Vector3 to, int firstFree, int last, float viaDistance, float finalFree)
            {
                Vector3 span = to - from;
                float spanLength = span.magnitude;
                float length = Mathf.Max(spanLength, finalFree);
                float slack = length - spanLength;
                // Parabola arc length is about span + 8·sag² / (3·span), solved for sag. Example:
                // span 1, slack 0.1 gives √(0.0375) ≈ 0.19 m.
                float sag = spanLength > 0.0001f
                    ? Mathf.Sqrt(Mathf.Max(0f, slack) * 3f * spanLength / 8f)
                    : length * 0.5f;
                Vector3 along = spanLength > 0.0001f ? span / spanLength : Vector3.down;
                // Down is world down with its along-span part removed. When the span is vertical,
                // the offset from the root is used instead, then world forward.
                Vector3 down = Vector3.down - along * Vector3.Dot(Vector3.down, along);
                if (down.sqrMagnitude < 0.0001f)
                {
                    down = Vector3.ProjectOnPlane(from - _bones[0].position, along);
                }
                down = down.sqrMagnitude > 1e-8f ? down.normalized : Vector3.forward;
                // A quadratic Bézier's midpoint sits halfway to its control point, so the control
                // is placed at twice the sag.
                Vector3 control = (from + to) * 0.5f + down * (sag * 2f);

                Vector3 previous = from;
                float curveLength = 0f;
                for (int i = 1; i <= SagSamples; i++)
                {
                    Vector3 p = Bezier(from, control, to, i / (float)SagSamples);
                    curveLength += (p - previous).magnitude;
                    _sagLengths[i] = curveLength;
                    previous = p;
                }

                // Maps distance along the cable onto distance along the sampled curve, then
                // interpolates between the two nearest samples to find the curve parameter.
                float ratio = finalFree > 1e-5f ? curveLength / finalFree : 1f;
                int sample = 1;
                for (int i = firstFree; i <= last; i++)
                {
                    float at = Mathf.Min(Mathf.Max(0f, OutLength(i) - viaDistance) * ratio, curveLength);
                    while (sample < SagSamples && _sagLengths[sample] < at)
                    {
                        sample++;
                    }
                    float a = _sagLengths[sample - 1];
                    float b = _sagLengths[sample];
                    float t = (sample - 1 + (b > a ? Mathf.Clamp01((at - a) / (b - a)) : 0f)) / SagSamples;
                    _points[i] = Bezier(from, control, to, t);
                    _previous[i] = _points[i];
                }
            }

            private static Vector3 Bezier(Vector3 a, Vector3 c, Vector3 b, float t)
            {
                float u = 1f - t;
                return u * u * a + 2f * u * t * c + t * t * b;
            }

            private float OutLength(int i)
            {
                // Distance from the root to bone head i along the unbent cable, scaled by the
                // current feed and stretch.
                return SumLengths(i) * _scale;
            }

            private float SumLengths(int i)
            {
                float sum = 0f;
                for (int k = 0; k < i; k++)
                {
                    sum += _lengths[k];
                }
                return sum;
            }
        }

        /// <summary>根元から殻の目印 (_End) まで張る太いケーブル。</summary>
        private sealed class ThickCable
        {
            private readonly ArmRig _rig;
            private readonly Transform _end;
            private readonly Renderer[] _renderers;
            private readonly float _headFraction;
            private bool _hidden;
            private bool _shaped;

            internal ThickCable(ArmRig rig, Transform end, Renderer[] renderers)
            {
                _rig = rig;
                _end = end;
                _renderers = renderers;
                // Where the last bone's head sits along the whole chain. Aiming that head at the
                // same fraction of the root-to-end line lets the last bone's tail land near the
                // end marker.
                _headFraction = rig.LastHeadFraction();
                ResetState();
            }

            internal void ResetState()
            {
                _hidden = true;
                _shaped = false;
                SetRenderersOff(true);
            }

            private void SetRenderersOff(bool off)
            {
                foreach (Renderer r in _renderers)
                {
                    if (r != null)
                    {
                        r.forceRenderingOff = off;
                    }
                }
            }

            internal void Apply(bool show, float inset)
            {
                if (!show)
                {
                    // Renderers are switched only when the state changes, not on every frame.
                    if (!_hidden)
                    {
                        _hidden = true;
                        SetRenderersOff(true);
                    }
                    _shaped = false;
                    return;
                }
                // 形を 1 度合わせてから表示する。
                if (_hidden && _shaped)
                {
                    _hidden = false;
                    SetRenderersOff(false);
                }
                Vector3 root = _rig.Root.position;
                Vector3 toEnd = _end.position - root;
                float distance = toEnd.magnitude;
                // The tip stops inset metres short of the end marker: a 0.5 m line with a 0.02 m
                // inset ends at 0.48 m.
                Vector3 tip = distance > inset ? root + toEnd * ((distance - inset) / distance) : root;
                Vector3 head = root + (tip - root) * _headFraction;
                // Resets the chain to its rest shape before reaching, so each frame's shape does
                // not build on the last.
                _rig.Apply(1f, 0f, 0f, 0f, 0f, 0f);
                _rig.Reach(head, 1f, 1f, 20f);
                _shaped = true;
            }
        }

        /// <summary>ジェットの噴射口から出る炎の粒。</summary>
        private sealed class JetFlame
        {
            private readonly Transform _jet;
            private readonly Transform _nozzle;
            private readonly Transform _throat;
            private ParticleSystem _ps;
            private float _rate = -1f;

            internal JetFlame(Transform jet, Transform nozzle, Transform throat)
            {
                _jet = jet;
                _nozzle = nozzle;
                _throat = throat;
            }

            internal void Apply(float amount, ShifterDroneVisual owner)
            {
                Vector3 from = _throat != null ? _throat.position : _jet.position;
                Vector3 dir = _nozzle.position - from;
                float length = dir.magnitude;
                if (length < 0.0001f)
                {
                    return;
                }
                if (_ps == null)
                {
                    // Nothing is created while the amount is zero, so undeployed jets cost no
                    // particle system.
                    if (amount <= 0f)
                    {
                        return;
                    }
                    _ps = Create(owner, length);
                }
                _ps.transform.SetPositionAndRotation(_nozzle.position, Quaternion.LookRotation(dir / length));
                float rate = owner.jetFlameRate * Mathf.Max(0f, amount);
                // Emission is only written when the rate changes.
                if (!Mathf.Approximately(rate, _rate))
                {
                    _rate = rate;
                    ParticleSystem.EmissionModule emission = _ps.emission;
                    emission.rateOverTime = rate;
                }
            }

            private ParticleSystem Create(ShifterDroneVisual owner, float length)
            {
                GameObject go = new GameObject(_nozzle.name + " Flame");
                go.transform.SetParent(_nozzle, false);
                go.layer = _nozzle.gameObject.layer;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first, so duration and the other settings can be changed
                // before the first Play.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                float size = length * owner.jetFlameSize;

                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.duration = 1f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.084f, 0.12f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(
                    length * owner.jetFlameLength / 0.12f * 0.8f, length * owner.jetFlameLength / 0.12f);
                main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
                main.startColor = owner.jetFlameColor;
                // World simulation leaves emitted particles behind as the drone moves, giving the
                // flame a trail.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                main.maxParticles = 64;

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 6f;
                shape.radius = size * 0.2f;

                ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
                color.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(owner.jetFlameCoreColor, 0f),
                        new GradientColorKey(owner.jetFlameColor, 0.35f),
                        new GradientColorKey(owner.jetFlameColor, 1f),
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.8f, 0.4f),
                        new GradientAlphaKey(0f, 1f),
                    });
                color.color = gradient;

                ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

                Material soft = ShifterEffects.SoftParticleMaterial();
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                if (soft != null)
                {
                    renderer.sharedMaterial = soft;
                }
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ps.Play();
                return ps;
            }
        }

        /// <summary>変身で飛び上がるときに広がる部品 (ボムチューブ・ジェット)。</summary>
        private sealed class DeployPart
        {
            private readonly Transform _transform;
            private readonly Vector3 _restScale;
            private readonly Renderer[] _renderers;
            private bool _hidden;

            internal DeployPart(Transform transform)
            {
                _transform = transform;
                _restScale = transform.localScale;
                _renderers = transform.GetComponentsInChildren<Renderer>(true);
            }

            internal void Apply(float t, float stowedScale)
            {
                // The rest scale is captured once, so scaling is always relative to the built
                // size.
                _transform.localScale = _restScale * Mathf.Lerp(stowedScale, 1f, t);
                bool hidden = t <= 0.001f;
                if (hidden != _hidden)
                {
                    _hidden = hidden;
                    foreach (Renderer r in _renderers)
                    {
                        if (r != null)
                        {
                            r.forceRenderingOff = hidden;
                        }
                    }
                }
            }
        }

        /// <summary>骨を一列につないだ触手。長さ・ゆらぎ・しなり・ハサミを動かす。</summary>
        private sealed class ArmRig
        {
            private readonly Transform[] _bones;
            private readonly Vector3[] _restPos;
            private readonly Quaternion[] _restRot;
            private readonly Transform _clawBase;
            private readonly Vector3 _clawBaseRest;
            private readonly Jaw _top;
            private readonly Jaw _bottom;
            private readonly float _phase;
            private float _clawTimer;
            private float _clawSnap = -1f;
            /// <summary>
            /// Sway and lash settings of the last Apply, so Reach can rebuild the same pose at a
            /// new length.
            /// </summary>
            private (float sway, float time, float swaySpeed, float clawAngle, float droop, float lash, float lashAngle) _last;

            private ArmRig(Transform[] bones, Transform clawBase, Jaw top, Jaw bottom)
            {
                _bones = bones;
                _restPos = new Vector3[bones.Length];
                _restRot = new Quaternion[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    _restPos[i] = bones[i].localPosition;
                    _restRot[i] = bones[i].localRotation;
                }
                _clawBase = clawBase;
                _clawBaseRest = clawBase != null ? clawBase.localPosition : Vector3.zero;
                _top = top;
                _bottom = bottom;
                _phase = UnityEngine.Random.Range(0f, 10f);
            }

            internal static ArmRig Create(Transform armature, string name)
            {
                if (armature == null)
                {
                    return null;
                }
                List<Transform> bones = new List<Transform>();
                for (Transform bone = FirstBoneChild(armature, name); bone != null; bone = FirstBoneChild(bone, name))
                {
                    bones.Add(bone);
                }
                if (bones.Count == 0)
                {
                    return null;
                }
                Transform claw = TransformSearch.FindDeep(armature, name + "_Claw");
                Transform clawTop = TransformSearch.FindDeep(armature, name + "_ClawTop");
                Transform clawBottom = TransformSearch.FindDeep(armature, name + "_ClawBottom");
                Jaw top = null;
                Jaw bottom = null;
                if (clawTop != null && clawBottom != null)
                {
                    // The jaws open along the line between them, flattened against the arm's axis.
                    // The hinge is perpendicular to both; if they are collinear, the claw is left
                    // without jaws.
                    Vector3 along = (bones[bones.Count - 1].position - bones[0].position).normalized;
                    Vector3 open = Vector3.ProjectOnPlane(clawTop.position - clawBottom.position, along).normalized;
                    Vector3 axis = Vector3.Cross(along, open).normalized;
                    if (axis.sqrMagnitude > 0.5f)
                    {
                        top = new Jaw(clawTop, axis, along, open);
                        bottom = new Jaw(clawBottom, axis, along, -open);
                    }
                }
                return new ArmRig(bones.ToArray(), claw, top, bottom);
            }

            private static Transform FirstBoneChild(Transform parent, string name)
            {
                foreach (Transform child in parent)
                {
                    if (!child.name.StartsWith(name + "_", StringComparison.Ordinal))
                    {
                        return child;
                    }
                }
                return null;
            }

            internal Transform Root { get { return _bones[0]; } }

            /// <summary>根元から最後の骨の頭までが、骨の先まで含めた全体に占める割合。</summary>
            internal float LastHeadFraction()
            {
                if (_bones.Length < 2)
                {
                    return 1f;
                }
                float total = 0f;
                for (int i = 1; i < _bones.Length; i++)
                {
                    total += (_bones[i].position - _bones[i - 1].position).magnitude;
                }
                float average = total / (_bones.Length - 1);
                float head = (_bones[_bones.Length - 1].position - _bones[0].position).magnitude;
                if (!(head + average > 1e-5f))
                {
                    return 1f;
                }
                return head / (head + average);
            }

            internal Transform Tip
            {
                get { return _clawBase != null ? _clawBase : _bones[_bones.Length - 1]; }
            }

            internal void Reset(float firstSnap)
            {
                _clawTimer = firstSnap;
                _clawSnap = -1f;
            }

            /// <summary>ときどきハサミをカチッと開いて閉じる。開き具合 (0〜1) を返す。</summary>
            internal float UpdateClaw(float dt, float snapSeconds, float min, float max)
            {
                // Negative snap progress means waiting. After a snap ends, a new random wait is
                // drawn and the claw reports closed.
                if (_clawSnap >= 0f)
                {
                    _clawSnap += dt / Mathf.Max(0.05f, snapSeconds);
                    if (_clawSnap >= 1f)
                    {
                        _clawSnap = -1f;
                        _clawTimer = UnityEngine.Random.Range(min, max);
                        return 0f;
                    }
                    return Mathf.Sin(_clawSnap * Mathf.PI);
                }
                _clawTimer -= dt;
                if (_clawTimer <= 0f)
                {
                    _clawSnap = 0f;
                }
                return 0f;
            }

            internal void Apply(float length, float sway, float time, float swaySpeed, float clawAngle, float droop,
                float lash = -1f, float lashAngle = 0f)
            {
                _last = (sway, time, swaySpeed, clawAngle, droop, lash, lashAngle);
                for (int i = 0; i < _bones.Length; i++)
                {
                    // The root keeps its position so the arm stays attached, while the other bones
                    // move along their rest offsets.
                    _bones[i].localPosition = i == 0 ? _restPos[i] : _restPos[i] * length;
                    Quaternion bend = Quaternion.identity;
                    if (sway > 0f && i > 0)
                    {
                        // Each bone gets its own phase from its index and the arm's random phase,
                        // so the sway runs along the arm as a wave.
                        float x = Mathf.Sin(time * swaySpeed + _phase + i * 0.8f) * sway;
                        float z = Mathf.Cos(time * swaySpeed * 0.7f + _phase + i * 0.6f) * sway;
                        bend = Quaternion.Euler(x, 0f, z);
                    }
                    if (lash >= 0f && lashAngle > 0f && i > 0)
                    {
                        float along = (float)i / Mathf.Max(1, _bones.Length - 1);
                        // The lash reaches the tip later than the root. Halfway down a four-bone
                        // arm at lash 0.5: wave = 0.75 - 0.33 ≈ 0.42, and it dies out as wave
                        // reaches 1.
                        float wave = Mathf.Clamp01(lash * 1.5f - along * 0.5f);
                        float angle = Mathf.Sin(wave * Mathf.PI * 2f) * (1f - wave) * lashAngle;
                        bend *= Quaternion.Euler(angle, 0f, 0f);
                    }
                    _bones[i].localRotation = _restRot[i] * bend;
                    // Applied after the local rotation is set. Each bone's child then inherits
                    // this turn, so the droop adds up toward the tip.
                    if (droop > 0.01f && i < _bones.Length - 1)
                    {
                        Vector3 dir = _bones[i + 1].position - _bones[i].position;
                        Vector3 axis = Vector3.Cross(dir, Vector3.down);
                        if (axis.sqrMagnitude > 1e-8f)
                        {
                            _bones[i].localRotation = VisualSpin(_bones[i], axis.normalized, droop) * _bones[i].localRotation;
                        }
                    }
                }
                if (_clawBase != null)
                {
                    // The claw base follows a shortened arm inward but does not move beyond its
                    // rest position when the arm grows.
                    _clawBase.localPosition = _clawBaseRest * Mathf.Min(length, 1f);
                }
                _top?.Apply(clawAngle);
                _bottom?.Apply(clawAngle);
            }

            /// <summary>
            /// 先を point へ届かせる (weight で今の先との間をとる)。長さを合わせてから根元を回す。
            /// 届かせた位置を返す。
            /// </summary>
            internal Vector3 Reach(Vector3 point, float weight, float length, float maxLength)
            {
                Transform root = _bones[0];
                Vector3 origin = root.position;
                // Weight blends the goal between the current tip and the target.
                Vector3 goal = Vector3.Lerp(Tip.position, point, Mathf.Clamp01(weight));
                float want = (goal - origin).magnitude;
                float lastDistance = -1f;
                // Length is rescaled by want / distance: wanting 2 m with the tip at 0.5 m and
                // length 1 gives 4. A second pass corrects for sway, since the tip does not scale
                // exactly with length; it stops early when the distance stops changing.
                for (int i = 0; i < 2; i++)
                {
                    float distance = (Tip.position - origin).magnitude;
                    if (distance < 0.0001f || Mathf.Abs(distance - lastDistance) < 0.0001f)
                    {
                        break;
                    }
                    lastDistance = distance;
                    length = Mathf.Clamp(length * want / distance, 0.01f, maxLength);
                    Apply(length, _last.sway, _last.time, _last.swaySpeed, _last.clawAngle, _last.droop, _last.lash, _last.lashAngle);
                }
                Vector3 tip = Tip.position - origin;
                Vector3 toGoal = goal - origin;
                if (tip.sqrMagnitude > 1e-8f && toGoal.sqrMagnitude > 1e-8f)
                {
                    // After the length is set, the root turns the tip's direction onto the goal.
                    root.rotation = Quaternion.FromToRotation(tip, toGoal) * root.rotation;
                }
                return goal;
            }
        }

        /// <summary>片側のプロペラ (支柱・横棒・モーターと羽根)。</summary>
        private sealed class PropRig
        {
            private readonly Transform _arm;
            private readonly Vector3 _armRest;
            private readonly Quaternion _armRestRot;
            private readonly Vector3 _slideLocal;
            private readonly Transform _fork;
            private readonly Quaternion _forkRestRot;
            private readonly Vector3 _forkRestScale;
            private readonly float _turnSign;
            private readonly List<Rotor> _rotors;
            private readonly Vector3 _turnAxisInArm;
            private readonly Renderer[] _renderers;
            private bool _hidden;

            private PropRig(Transform arm, Transform fork, Vector3 slideLocal, Vector3 turnAxisInArm, float turnSign, List<Rotor> rotors)
            {
                _turnAxisInArm = turnAxisInArm;
                _arm = arm;
                _armRest = arm.localPosition;
                _armRestRot = arm.localRotation;
                _slideLocal = slideLocal;
                _fork = fork;
                _forkRestRot = fork.localRotation;
                _forkRestScale = fork.localScale;
                _turnSign = turnSign;
                _rotors = rotors;
                _renderers = arm.GetComponentsInChildren<Renderer>(true);
            }

            internal static PropRig Create(ShifterDroneVisual owner, string side)
            {
                Transform arm = owner.FindChild("PropArm_" + side);
                Transform fork = owner.FindChild("PropFork_" + side);
                if (arm == null || fork == null)
                {
                    return null;
                }
                List<Rotor> rotors = new List<Rotor>();
                Vector3 up = Vector3.zero;
                foreach (string end in new[] { "F", "B" })
                {
                    string id = end + side;
                    Transform motor = owner.FindChild("PropMotor_" + id);
                    Transform prop = owner.FindChild("Prop_" + id);
                    if (motor == null || prop == null)
                    {
                        continue;
                    }
                    Vector3 axis = (prop.position - motor.position).normalized;
                    up += axis;
                    // FL and BR rotors spin one way and the other two the other way, so the pairs
                    // counter-rotate.
                    rotors.Add(new Rotor(prop, fork, axis, id == "FL" || id == "BR" ? 1f : -1f));
                }
                // Without rotors, the owner's up axis serves as the turn axis.
                if (up.sqrMagnitude < 1e-6f)
                {
                    up = owner.transform.up;
                }
                float turnSign = side == "L" ? 1f : -1f;
                Vector3 slide = fork.position - arm.position;
                // The fork's offset from the arm, in the arm's parent space, is the direction the
                // arm slides along.
                Vector3 slideLocal = arm.parent != null ? arm.parent.InverseTransformVector(slide) : slide;
                return new PropRig(arm, fork, slideLocal, arm.worldToLocalMatrix.MultiplyVector(up.normalized), turnSign, rotors);
            }

            internal void Apply(float slide, float turn, float spin, float retract, float stowedScale, float turnAngle,
                float showAtSlide, Vector3 rightWorld, float levelAngle)
            {
                // The level turn is skipped below 0.01° so the rest rotation is used exactly when
                // not aiming.
                _arm.localRotation = Mathf.Abs(levelAngle) > 0.01f
                    ? VisualSpin(_arm, rightWorld, levelAngle) * _armRestRot
                    : _armRestRot;
                bool hidden = slide < showAtSlide;
                if (hidden != _hidden)
                {
                    _hidden = hidden;
                    foreach (Renderer r in _renderers)
                    {
                        if (r != null)
                        {
                            r.forceRenderingOff = hidden;
                        }
                    }
                }
                _arm.localPosition = _armRest - _slideLocal * (retract * (1f - slide));
                _fork.localScale = _forkRestScale * Mathf.Lerp(stowedScale, 1f, slide);
                Vector3 turnAxis = _arm.localToWorldMatrix.MultiplyVector(_turnAxisInArm).normalized;
                // The side sets the direction: L turns by +|turnAngle| and R by -|turnAngle|,
                // scaled by the smoothed turn progress.
                _fork.localRotation = VisualSpin(_fork, turnAxis, _turnSign * Mathf.Abs(turnAngle) * turn) * _forkRestRot;
                foreach (Rotor rotor in _rotors)
                {
                    rotor.Apply(spin);
                }
            }
        }

        /// <summary>羽根 1 枚。横棒に対して決まった軸で回る。</summary>
        private sealed class Rotor
        {
            private readonly Transform _transform;
            private readonly Transform _fork;
            private readonly Vector3 _axisInFork;
            private readonly Quaternion _rest;
            private readonly float _dir;

            internal Rotor(Transform transform, Transform fork, Vector3 axisWorld, float dir)
            {
                _transform = transform;
                _fork = fork;
                // The axis is stored in the fork's space, so it turns with the fork and the rotor
                // keeps spinning along its own shaft.
                _axisInFork = fork.worldToLocalMatrix.MultiplyVector(axisWorld);
                _rest = transform.localRotation;
                _dir = dir;
            }

            internal void Apply(float angle)
            {
                Vector3 axis = _fork.localToWorldMatrix.MultiplyVector(_axisInFork).normalized;
                _transform.localRotation = VisualSpin(_transform, axis, _dir * angle) * _rest;
            }
        }

        /// <summary>キャノン (向き・銃口の光・ためと発射の演出)。</summary>
        private sealed class CannonRig
        {
            private readonly Transform _shaft;
            private readonly Transform _pitch;
            private readonly Transform _muzzle;
            private readonly Quaternion _shaftRest;
            private readonly Quaternion _pitchRest;
            private readonly Vector3 _tipLocal;
            private readonly Vector3 _axisLocal;
            private readonly Material _glowMat;
            private readonly Light _light;
            private readonly ParticleSystem _chargeParticles;
            private readonly ParticleSystem _ringParticles;
            private readonly Transform _fxRoot;
            private float _yaw;
            private float _pitchAngle;
            private float _flash;
            private float _glowNow;

            /// <summary>
            /// Null means not aiming: the cannon rests at its idle pitch.
            /// </summary>
            internal Vector3? AimPoint;
            internal float Charge;

            private CannonRig(Transform shaft, Transform pitch, Transform muzzle, Vector3 tipLocal, Vector3 axisLocal,
                Material glowMat, Transform fxRoot, Light light, ParticleSystem charge, ParticleSystem ring)
            {
                _shaft = shaft;
                _pitch = pitch;
                _muzzle = muzzle;
                _shaftRest = shaft.localRotation;
                _pitchRest = pitch.localRotation;
                _tipLocal = tipLocal;
                _axisLocal = axisLocal;
                _glowMat = glowMat;
                _fxRoot = fxRoot;
                _light = light;
                _chargeParticles = charge;
                _ringParticles = ring;
            }

            internal static CannonRig Create(ShifterDroneVisual owner)
            {
                Transform shaft = owner.FindChild("Cannon_Shaft");
                Transform pitch = owner.FindChild("Cannon_Pitch");
                Transform muzzle = owner.FindChild("Cannon_Muzzle");
                if (shaft == null || pitch == null || muzzle == null)
                {
                    return null;
                }
                MeshFilter filter = muzzle.GetComponent<MeshFilter>();
                Bounds bounds = filter != null && filter.sharedMesh != null
                    ? filter.sharedMesh.bounds
                    : new Bounds(Vector3.zero, Vector3.one * 0.05f);

                // 砲身の向き (Cannon_Pitch から銃口の中心へ) と、銃口の先端の位置。
                Vector3 center = muzzle.TransformPoint(bounds.center);
                // The barrel direction runs from the pitch pivot to the muzzle mesh centre. If
                // they coincide, drone down is used.
                Vector3 along = center - pitch.position;
                if (along.sqrMagnitude < 1e-8f)
                {
                    along = -owner.DroneUp;
                }
                Vector3 axisLocal = muzzle.worldToLocalMatrix.MultiplyVector(along.normalized).normalized;
                Vector3 absAxis = new Vector3(Mathf.Abs(axisLocal.x), Mathf.Abs(axisLocal.y), Mathf.Abs(axisLocal.z));
                // Half the bounds length along the barrel axis: extents (0.02, 0.02, 0.1) with the
                // axis along z give 0.1.
                float halfLength = Vector3.Dot(bounds.extents, absAxis);
                Vector3 tipLocal = bounds.center + axisLocal * halfLength;

                GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(glow.GetComponent<Collider>());
                glow.name = "Muzzle Glow";
                glow.transform.SetParent(muzzle, false);
                float thickness = float.MaxValue;
                if (absAxis.x < 0.5f)
                {
                    thickness = Mathf.Min(thickness, bounds.size.x);
                }
                if (absAxis.y < 0.5f)
                {
                    thickness = Mathf.Min(thickness, bounds.size.y);
                }
                if (absAxis.z < 0.5f)
                {
                    thickness = Mathf.Min(thickness, bounds.size.z);
                }
                // When no axis is clearly across the barrel, the thinnest bounds size is used.
                if (thickness == float.MaxValue)
                {
                    thickness = Mathf.Min(bounds.size.x, Mathf.Min(bounds.size.y, bounds.size.z));
                }
                glow.transform.localPosition = tipLocal - axisLocal * (halfLength * owner.muzzleGlowDepth);
                glow.transform.localScale = Vector3.one * (thickness * owner.muzzleGlowScale);
                Renderer glowRenderer = glow.GetComponent<Renderer>();
                glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
                Material glowMat = ShifterEffects.GlowMaterial(ShifterEffects.EnergyColor, owner.muzzleGlowIdle, glowRenderer.sharedMaterial);
                if (glowMat != null)
                {
                    glowRenderer.material = glowMat;
                }

                // The effects root has no parent and is positioned at the muzzle every frame. It
                // is destroyed in OnDestroy.
                GameObject fx = new GameObject("Shifter Cannon FX");
                Light light = fx.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = ShifterEffects.EnergyColor;
                light.range = 2.5f;
                light.intensity = 0.5f;
                light.shadows = LightShadows.None;
                Material soft = ShifterEffects.SoftParticleMaterial();
                // Without the soft particle material, no charge or ring particles are made; the
                // light still works.
                ParticleSystem charge = soft != null ? MakeChargeParticles(fx.transform, soft) : null;
                ParticleSystem ring = soft != null ? MakeRingParticles(fx.transform, soft) : null;
                return new CannonRig(shaft, pitch, muzzle, tipLocal, axisLocal, glowMat, fx.transform, light, charge, ring);
            }

            /// <summary>ため中に銃口へ吸い込まれる粒。</summary>
            private static ParticleSystem MakeChargeParticles(Transform parent, Material soft)
            {
                GameObject go = new GameObject("Charge");
                go.transform.SetParent(parent, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.duration = 1f;
                main.startLifetime = 0.28f;
                // The negative speed sends particles from the sphere toward its centre, so they
                // appear to flow into the muzzle.
                main.startSpeed = -1.4f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                main.startColor = new Color(ShifterEffects.EnergyColor.r, ShifterEffects.EnergyColor.g, ShifterEffects.EnergyColor.b, 0.8f);
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.maxParticles = 200;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.4f;
                shape.radiusThickness = 0f;
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.material = soft;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                ps.Play();
                return ps;
            }

            /// <summary>発射の瞬間に銃口から広がる輪。</summary>
            private static ParticleSystem MakeRingParticles(Transform parent, Material soft)
            {
                GameObject go = new GameObject("Ring");
                go.transform.SetParent(parent, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.loop = false;
                main.duration = 0.2f;
                main.startLifetime = 0.2f;
                main.startSpeed = 3f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
                main.startColor = new Color(ShifterEffects.EnergyColor.r, ShifterEffects.EnergyColor.g, ShifterEffects.EnergyColor.b, 0.9f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.maxParticles = 100;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.06f;
                shape.radiusThickness = 0f;
                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.material = soft;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                return ps;
            }

            internal bool TryGetMuzzle(out Vector3 position, out Vector3 direction)
            {
                position = _muzzle.TransformPoint(_tipLocal);
                direction = _muzzle.localToWorldMatrix.MultiplyVector(_axisLocal).normalized;
                return true;
            }

            internal void PlayFire()
            {
                // The flash decays at 6 per second in Update, so the firing glow lasts about 0.17
                // s.
                _flash = 1f;
                if (_ringParticles != null)
                {
                    _ringParticles.Emit(24);
                }
            }

            internal void Update(ShifterDroneVisual owner, float dt)
            {
                Vector3 up = owner.DroneUp;
                Vector3 forward = owner.DroneForward;
                Vector3 right = owner.DroneRight;
                float yaw = 0f;
                // Pitch is 0 (straight down) during the transform sequence, and stun lowers the
                // idle pitch toward 0.
                float pitch = owner.InTransformSequence ? 0f : Mathf.Lerp(owner.cannonIdlePitch, 0f, owner._stun);
                if (AimPoint.HasValue && owner._stun < 0.5f)
                {
                    Vector3 toAim = AimPoint.Value - _pitch.position;
                    Vector3 flat = toAim - up * Vector3.Dot(toAim, up);
                    if (flat.sqrMagnitude > 0.0001f)
                    {
                        yaw = Vector3.SignedAngle(forward, flat, up);
                    }
                    // Angle from straight down to the target: a target level with the pivot gives
                    // 90, one above gives more, up to cannonMaxPitch.
                    pitch = Mathf.Clamp(Vector3.Angle(-up, toAim), 0f, owner.cannonMaxPitch);
                }
                float step = owner.cannonAimSpeed * dt;
                _yaw = Mathf.MoveTowardsAngle(_yaw, yaw, step);
                _pitchAngle = Mathf.MoveTowards(_pitchAngle, pitch, step);
                _shaft.localRotation = VisualSpin(_shaft, up, _yaw) * _shaftRest;
                // The pitch axis is drone right turned by the current yaw, so the barrel tilts in
                // the plane it faces.
                Vector3 pitchAxis = Quaternion.AngleAxis(_yaw, up) * right;
                _pitch.localRotation = VisualSpin(_pitch, pitchAxis, -_pitchAngle) * _pitchRest;

                _flash = Mathf.MoveTowards(_flash, 0f, dt * 6f);
                float power = Mathf.Max(Charge, _flash);
                float glow = Mathf.Lerp(owner.muzzleGlowIdle, owner.muzzleGlowCharged, power);
                // A fast flicker of ±8% is applied on top of the charge glow.
                glow *= 1f + Mathf.Sin(Time.time * 23f) * 0.08f;
                // The material is updated only when the glow changes by more than 0.01.
                if (_glowMat != null && Mathf.Abs(glow - _glowNow) > 0.01f)
                {
                    _glowNow = glow;
                    ShifterEffects.SetGlow(_glowMat, ShifterEffects.EnergyColor, glow);
                }
                if (TryGetMuzzle(out Vector3 muzzlePos, out Vector3 muzzleDir))
                {
                    _fxRoot.SetPositionAndRotation(muzzlePos, Quaternion.LookRotation(muzzleDir));
                }
                _light.intensity = Mathf.Lerp(0.4f, 3f, power);
                _light.range = Mathf.Lerp(1.5f, 3.5f, power);
                if (_chargeParticles != null)
                {
                    ParticleSystem.EmissionModule emission = _chargeParticles.emission;
                    // Charge particles start at 20 per second just above zero charge and rise to
                    // 90 at full charge.
                    emission.rateOverTime = Charge > 0.01f ? Mathf.Lerp(20f, 90f, Charge) : 0f;
                }
            }

            internal void SetVisible(bool visible)
            {
                if (_fxRoot != null)
                {
                    _fxRoot.gameObject.SetActive(visible);
                }
            }

            internal void Destroy()
            {
                if (_fxRoot != null)
                {
                    UnityEngine.Object.Destroy(_fxRoot.gameObject);
                }
            }
        }

        /// <summary>ハサミの片側。開く向きへ回す。</summary>
        private sealed class Jaw
        {
            private readonly Transform _transform;
            private readonly Quaternion _rest;
            private readonly Vector3 _axisLocal;
            private readonly float _sign;

            internal Jaw(Transform transform, Vector3 axisWorld, Vector3 along, Vector3 outward)
            {
                _transform = transform;
                _rest = transform.localRotation;
                // The hinge axis is flipped when needed so that a positive angle moves the jaw
                // along its outward direction.
                if (Vector3.Dot(Quaternion.AngleAxis(10f, axisWorld) * along, outward) < 0f)
                {
                    axisWorld = -axisWorld;
                }
                _axisLocal = transform.parent != null ? transform.parent.InverseTransformDirection(axisWorld) : axisWorld;
                _sign = MirrorSign(transform);
            }

            internal void Apply(float angle)
            {
                _transform.localRotation = Quaternion.AngleAxis(angle * _sign, _axisLocal) * _rest;
            }
        }

        /// <summary>変身中に頭から外れて落ちる目。しばらくしたら元の位置へ戻して隠す。</summary>
        private sealed class FallingEye
        {
            private const float Gravity = 9.8f;
            private const float Lifetime = 2f;

            private readonly Transform _transform;
            private readonly Transform _parent;
            private readonly Vector3 _restPos;
            private readonly Quaternion _restRot;
            private readonly Vector3 _restScale;
            private bool _falling;
            private bool _landed;
            private float _timer;
            private Vector3 _velocity;
            private Vector3 _spin;

            internal FallingEye(Transform transform)
            {
                _transform = transform;
                _parent = transform.parent;
                _restPos = transform.localPosition;
                _restRot = transform.localRotation;
                _restScale = transform.localScale;
                transform.gameObject.SetActive(false);
            }

            internal void Show()
            {
                // Falling eyes are left alone, so a late Show cannot interrupt a drop.
                if (_transform != null && !_falling)
                {
                    _transform.gameObject.SetActive(true);
                }
            }

            internal void Reset()
            {
                _falling = false;
                _landed = false;
                if (_transform == null)
                {
                    return;
                }
                // Falling eyes were detached into world space, so they are reattached to their
                // original parent before the rest pose is restored.
                if (_transform.parent != _parent)
                {
                    _transform.SetParent(_parent, false);
                }
                _transform.localPosition = _restPos;
                _transform.localRotation = _restRot;
                _transform.localScale = _restScale;
                _transform.gameObject.SetActive(false);
            }

            internal void Drop(Vector3 forward)
            {
                if (_transform == null)
                {
                    return;
                }
                _transform.gameObject.SetActive(true);
                // Detaching with world position kept leaves the eye where it was, free of the
                // drone's movement.
                _transform.SetParent(null, true);
                _falling = true;
                _landed = false;
                _timer = Lifetime;
                // Thrown forward at 0.6 to 1.2 m/s and upward at 0.3 to 0.8 m/s, plus a small
                // random spread.
                _velocity = forward * UnityEngine.Random.Range(0.6f, 1.2f)
                    + Vector3.up * UnityEngine.Random.Range(0.3f, 0.8f)
                    + UnityEngine.Random.insideUnitSphere * 0.3f;
                _spin = UnityEngine.Random.insideUnitSphere * 540f;
            }

            internal void Update(float dt)
            {
                if (!_falling || _transform == null)
                {
                    return;
                }
                _timer -= dt;
                // After the fixed two-second life, the eye is put back and hidden, whether or not
                // it has landed.
                if (_timer <= 0f)
                {
                    Reset();
                    return;
                }
                if (_landed)
                {
                    return;
                }
                _velocity += Vector3.down * (Gravity * dt);
                Vector3 step = _velocity * dt;
                // Only while moving down, the cast covers this frame's drop plus 0.03 m. On a hit
                // the eye rests 0.03 m above the surface and stops moving.
                if (step.y < 0f && ShifterPhysics.Raycast(_transform.position, Vector3.down, -step.y + 0.03f,
                        ShifterPhysics.SolidLayers, null, false, out RaycastHit hit))
                {
                    _transform.position = hit.point + Vector3.up * 0.03f;
                    _landed = true;
                    return;
                }
                _transform.position += step;
                _transform.rotation = Quaternion.Euler(_spin * dt) * _transform.rotation;
            }
        }
    }
}
