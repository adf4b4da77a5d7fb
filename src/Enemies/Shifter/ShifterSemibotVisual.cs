/*
 * Drives the look of a Shifter enemy, which shows either a copied humanoid body (the semibot)
 * driven by a PlayerAvatar animator or a separate drone body, and switches between them. Nothing
 * runs per frame until Bind has been called once, and then only while the semibot form is shown.
 * Each Update measures the body's motion, decides whether the visual is tumbling or attached,
 * opens or closes a copied map prop, and turns all of that into animator flags and arm poses.
 * LateUpdate then places the semibot on the ground under the body, or on the body itself.
 * BeginTransform locks the pose and hands the drone visual a callback (ExplodeBody) that hides and
 * explodes the semibot. InterruptTransform instead leaves a stripped copy behind that a
 * ShifterBodyRemnant explodes later.
 */
using System.Collections.Generic;
using RallaNix.Game;
using UnityEngine;

namespace RallaNix.Enemies.Shifter;

/// <summary>
/// Shifter の見た目 — セミボット (PlayerAvatar の "Player Visuals" のコピー、色替え対応) とドローンの見た目を切り替える。
/// アニメーションは本物の PlayerAvatar controller。コピーに残ったプレイヤー用のスクリプトは止める。
/// 本体の動きに合わせて歩く / 走る / その場で回る / 止まるの4状態を切り替え、
/// マップの起動中は左腕で捧げ持つ。スタン中はタンブル、変身演出では姿勢を固定して爆発させる。
/// </summary>
public sealed class ShifterSemibotVisual : MonoBehaviour
{
    /// <summary>
    /// Shown only in semibot form. Awake records its localScale as the rest scale that SetPresence
    /// scales from, and LateUpdate repositions it every frame.
    /// </summary>
    [Header("Semibot (PlayerAvatar の Player Visuals のコピー)")]
    [Tooltip("コピーした \"Player Visuals\"。セミボット形態の間だけ表示する")]
    public Transform semibotRoot;

    /// <summary>
    /// When left empty, Bind fills it with the first Animator under semibotRoot, inactive ones
    /// included, and adds a ShifterFootstepReceiver to that Animator's GameObject if none is there.
    /// </summary>
    [Tooltip("セミボットの Animator (PlayerAvatar.controller)。空なら semibotRoot から探す")]
    public Animator animator;

    /// <summary>
    /// When false, PlaceOnBody leaves the root at the body's own height, so the fallback distance
    /// check below measures 0 and always passes.
    /// </summary>
    [Tooltip("セミボットを床に立たせる (本体が浮いていても足を床に付ける)")]
    public bool snapToGround = true;

    /// <summary>
    /// The ray starts 0.1 m above the body position, so it reaches 0.1 m less than this below the
    /// body. Hits more than MaxGroundBelowBody below the body are later replaced by the last good
    /// height anyway.
    /// </summary>
    [Tooltip("床を探す距離 (m)")]
    public float groundRayLength = 4f;

    /// <summary>
    /// Awake looks for a ShifterDroneVisual under this object, inactive children included.
    /// SetPresence scales it from its Awake scale, just as it does the semibot.
    /// </summary>
    [Tooltip("ドローン形態の見た目 (Floater の体など)。セミボット形態の間は隠す")]
    public GameObject droneVisualRoot;

    /// <summary>
    /// Its localScale is pulled toward _mapHideScale every Update, and ResetVisual sets it to zero
    /// at once.
    /// </summary>
    [Header("Map (PlayerAvatar の Map Tool のコピー)")]
    [Tooltip("コピーした \"Map Tool\"。\"Map Tool Target Client\" の子に置く")]
    public Transform mapToolRoot;

    /// <summary>
    /// Compared against the smoothed horizontal speed _speed, not against the 3D speed.
    /// </summary>
    [Header("動きの判定")]
    [Tooltip("この速さ (m/秒) 以上で「歩いている」")]
    public float moveSpeedThreshold = 0.3f;

    /// <summary>この速さ (m/秒) 以上で走り、マップを下ろす (通常の歩きは 2.28 m/s)。</summary>
    [System.NonSerialized]
    public float sprintSpeedThreshold = 2.9f;

    /// <summary>
    /// Used only when the semibot is not walking: the animator's Turning flag goes on when the
    /// smoothed yaw speed _yawSpeed reaches this value.
    /// </summary>
    [Tooltip("止まっているとき、この速さ (度/秒) 以上で向きを変えたら「その場で回る」")]
    public float turnSpeedThreshold = 30f;

    /// <summary>
    /// 変身演出の全体の長さ (秒)。
    /// ドローン側が変身用の見た目を持っていない間は 0。
    /// </summary>
    public float TransformSequenceSeconds
        => _drone != null ? _drone.SequenceSeconds : 0f;

    /// <summary>ドローン側の変身用ビジュアル。</summary>
    public ShifterDroneVisual Drone => _drone;

    /// <summary>タンブル (丸まった) の見た目になっているか。</summary>
    public bool IsTumbling => _tumbling;

    /// <summary>床に立ち、ほぼ止まっている (くっついてもタンブルしてもいない)。</summary>
    public bool IsSettled
        => !_tumbling && _attachTimer <= 0f && _standSettled && _speed3D < 0.3f && _angularSpeed < 0.5f;

    /// <summary>
    /// When on, every Update copies Enemy.IsStunned into _tumbling, except during the transform
    /// sequence.
    /// </summary>
    [Header("Tumble (スタン中)")]
    [Tooltip("スタン中はタンブル (丸まった) の見た目にする")]
    public bool tumbleWhenStunned = true;

    /// <summary>
    /// Also used while the mesh center of the curled pose has not yet been measured, in which case
    /// the root sits this far below the collider center along the body's up axis.
    /// </summary>
    [Tooltip("当たり判定 (\"Collider\") が見つからないときだけ使う: タンブル中、見た目の足元を本体の中心からどれだけ下げるか (m)")]
    public float tumbleCenterOffset = 0.4f;

    /// <summary>
    /// While the body is held this timer is refilled every frame. After release it stays full as
    /// long as the body keeps moving, and it counts down only once the motion stops.
    /// </summary>
    [Tooltip("掴まれて放された後、この秒数は見た目を本体にくっつけたままにする (投げられて飛んでいる間)")]
    public float thrownAttachSeconds = 0.5f;

    /// <summary>
    /// Gates Update and LateUpdate. ExplodeBody, LeaveBodyBehind and the drone form all set it
    /// false, which freezes all semibot logic.
    /// </summary>
    bool _semibotForm = true;
    Quaternion _lastBodyRot = Quaternion.identity;
    /// <summary>
    /// Blend progress of the right arm from _rightPoseOld to _rightPoseNew. A value of 1 or more
    /// means no blend is running.
    /// </summary>
    float _rightPoseLerp = 1f;
    /// <summary>
    /// Map animation progress, where 1 means fully hidden and 0 means fully shown.
    /// </summary>
    float _mapHideLerp = 1f;

    /// <summary>
    /// The drone visual's frame expressed in semibotRoot's local space, captured once in Awake and
    /// handed to the drone in BeginTransform.
    /// </summary>
    Matrix4x4 _droneOffset = Matrix4x4.identity;
    readonly List<Renderer> _headRenderers = new();
    /// <summary>
    /// The last amount SetPresence applied, kept so that repeated calls with the same amount do no
    /// work.
    /// </summary>
    float _presence = 1f;
    Vector3 _semibotRestScale = Vector3.one;
    Vector3 _droneRootRestScale = Vector3.one;
    Quaternion _lockedRot = Quaternion.identity;
    /// <summary>
    /// Distance from the body down to the semibot's root. It is refreshed on every frame the ground
    /// passes the distance check and is the fallback height when it fails. Until the first good
    /// frame it is 0.6 m.
    /// </summary>
    float _lastStandDrop = 0.6f;
    /// <summary>
    /// Starts far in the past so that the first LogVisualProblem call is never held back by the
    /// one-second limit.
    /// </summary>
    float _visualLogTime = -99f;

    ShifterDroneVisual _drone;
    bool _droneOffsetReady;
    /// <summary>
    /// True from BeginTransform until ClearTransformState. While set, the tumble state is forced
    /// off and UpdateAnimator leaves the animator alone.
    /// </summary>
    bool _transforming;
    /// <summary>
    /// Set by InterruptTransform so that the next SetSemibotForm(false) ends in the drone look
    /// through FinishTransformAsDrone.
    /// </summary>
    bool _interrupted;
    int _explosionDamage;
    /// <summary>
    /// While set, PlaceOnBody only reapplies _lockedPos and _lockedRot and skips the ground logic.
    /// </summary>
    bool _poseLocked;
    Vector3 _lockedPos;

    const float BodyExplosionSize = 0.6f;
    const float BodyExplosionLiftMeters = 0.6f;

    /// <summary>
    /// Measures everything at the prefab's authored pose, before any other method has scaled or
    /// moved the roots.
    /// </summary>
    void Awake()
    {
        // Must run before SetPresence or ForceFullPresence are ever called, since both scale from
        // this value.
        if (semibotRoot != null)
            _semibotRestScale = SafeRestScale(semibotRoot.localScale, "semibotRoot");
        if (droneVisualRoot != null)
        {
            _droneRootRestScale = SafeRestScale(droneVisualRoot.transform.localScale, "droneVisualRoot");
            _drone = droneVisualRoot.GetComponentInChildren<ShifterDroneVisual>(true);
        }
        if (_drone == null)
            ModLog.ErrorOnce("shifter.prefab.droneVisual",
                "[Shifter] prefab part missing: drone visual (droneVisualRoot with ShifterDroneVisual). Fix the prefab.");
        // Runs only when a drone visual exists. The offset below is also computed only when both
        // visuals exist, and until then PrepareTransform is never called.
        _drone?.MeasureParts();
        if (semibotRoot != null && _drone != null)
        {
            // World-to-semibot-local times drone local-to-world gives the drone's pose relative to
            // the semibot root, so it stays valid wherever the enemy later stands.
            _droneOffset = semibotRoot.worldToLocalMatrix * _drone.transform.localToWorldMatrix;
            _droneOffsetReady = true;
        }
        if (semibotRoot != null)
        {
            // The renderers of the head subtree, inactive ones included, are kept so that
            // SetHeadHidden can switch them with forceRenderingOff without touching their
            // GameObjects.
            Transform head = semibotRoot.FindDeep("ANIM HEAD BOT");
            if (head != null)
                _headRenderers.AddRange(head.GetComponentsInChildren<Renderer>(true));
        }
    }

    // ------------------------------------------------------------------
    // 変身演出 (Shifter 本体が呼ぶ)
    // ------------------------------------------------------------------

    /// <summary>
    /// 変身演出を始める: 見た目をこの場所 (向きは本体のまま) に固定し、
    /// 本人の頭を隠してドローン側の変身演出を用意する。
    /// </summary>
    public void BeginTransform(int explosionDamage)
    {
        // Closing the map request and clearing _tumbling here means the next Update ramps the map
        // out and shows a standing pose. UpdateTumble keeps tumbling off for as long as
        // _transforming stays set.
        _transforming = true;
        _explosionDamage = explosionDamage;
        _mapOpen = false;
        _tumbling = false;
        if (semibotRoot != null)
        {
            if (_body != null)
            {
                // Keeps only the body's yaw, so the locked pose stands upright even if the body is
                // tilted.
                float yaw = _body.eulerAngles.y;
                // Uses the last found ground height under the body when there is one. Otherwise
                // the semibot keeps its current position.
                Vector3 pos = _hasGround
                    ? new Vector3(_body.position.x, _groundY, _body.position.z)
                    : semibotRoot.position;
                semibotRoot.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            }
            // From here on PlaceOnBody rewrites this exact pose every LateUpdate, even though the
            // body keeps moving.
            _lockedPos = semibotRoot.position;
            _lockedRot = semibotRoot.rotation;
            _poseLocked = true;
        }
        // UpdateAnimator returns early while _transforming, so the standing pose set here holds
        // for the whole sequence.
        ResetAnimatorToStanding();
        if (_drone != null && semibotRoot != null)
            _drone.CopyLooksFrom(semibotRoot);
        SetHeadHidden(true);
        // ExplodeBody is passed as the callback, so the drone visual decides when the semibot
        // disappears and explodes. Without a ready offset, no callback is wired from here.
        if (_drone != null && semibotRoot != null && _droneOffsetReady)
            _drone.PrepareTransform(semibotRoot, _droneOffset, ExplodeBody);
        // The drone root is switched on while the semibot is still shown, so both are visible
        // during the sequence.
        if (droneVisualRoot != null)
            droneVisualRoot.SetActive(true);
        ModLog.Debug(() => $"[Shifter] transform visual begin (head renderers={_headRenderers.Count}, drone={_drone != null}, offset={_droneOffsetReady})");
    }

    /// <summary>
    /// 変身シーケンスの最中に本体が浮かされた / スタンした / 奪われた:
    /// セミボットを爆発させず後に残し、ドローン側は爆発しない形に戻す。
    /// 残ったセミボットは <see cref="ShifterBodyRemnant"/> が時間で爆発させる。
    /// </summary>
    public void InterruptTransform()
    {
        // Does nothing when no transform is in progress, so calling it twice or outside a sequence
        // is harmless.
        if (!_transforming)
            return;
        _interrupted = true;
        LeaveBodyBehind();
    }

    /// <summary>
    /// ドローンの変身用ビジュアルが自爆を始めたとき: セミボットを隠してその場で爆発させる。
    /// </summary>
    void ExplodeBody()
    {
        // Reads the position before deactivating the semibot, then clears the semibot form so that
        // Update and LateUpdate stop touching it.
        if (semibotRoot == null) return;
        Vector3 pos = semibotRoot.position;
        semibotRoot.gameObject.SetActive(false);   // 爆炎は Shifter を引き継ぐ (セミボットが消えた後も見える)
        _semibotForm = false;
        SpawnBodyExplosion(pos, _explosionDamage, _enemy);
    }

    /// <summary>
    /// セミボットの爆発を出す (自爆・中断後の置き土産の両方が使う):
    /// 爆炎とダメージ。呼び出し元は必要なら前もってセミボットを消しておく。
    /// </summary>
    internal static void SpawnBodyExplosion(Vector3 rootPosition, int damage, Enemy owner)
    {
        // Example: a root at y = 2.0 explodes at y = 2.6, with size 0.6.
        Vector3 origin = rootPosition + Vector3.up * BodyExplosionLiftMeters;
        ShifterEffects.SpawnExplosion(origin, BodyExplosionSize, damage, owner);
    }

    /// <summary>
    /// 中断のビジュアル側: ドローン側の自爆を解除し、見えているセミボットを
    /// 残りの爆発時間つきの置き土産として残す。
    /// </summary>
    void LeaveBodyBehind()
    {
        if (_drone == null || semibotRoot == null)
            return;
        // Checks activeSelf because the semibot may already be hidden, for example after
        // ExplodeBody has run.
        bool semibotVisible = semibotRoot.gameObject.activeSelf;
        // Reads the remaining time before disarming, and then disarms in every case, so the drone
        // side never explodes the body after an interrupt.
        bool remainingKnown = _drone.TryGetBodyExplodeRemaining(out float remaining);
        _drone.DisarmBodyExplosion();
        if (!semibotVisible || !remainingKnown)
            return;   // 見えていない / 時限が無ければ、置き土産は作らない
        // The remnant is created before the live semibot is hidden, so the copy is taken from an
        // active object.
        CreateBodyRemnant(remaining);
        semibotRoot.gameObject.SetActive(false);
        _semibotForm = false;
    }

    /// <summary>
    /// 見た目だけの置き土産 (中身なし・触れず・動かない) を作って残す — 爆発は
    /// <see cref="ShifterBodyRemnant"/> が持つので Shifter の死にも止まらない。
    /// </summary>
    void CreateBodyRemnant(float remaining)
    {
        if (semibotRoot == null)
            return;
        // The holder starts inactive, so the copy made under it is inactive in the hierarchy and
        // none of its copied components wake up while they are being stripped.
        GameObject holder = null;
        try
        {
            holder = new GameObject("Shifter Body Remnant Holder");
            holder.SetActive(false);
            GameObject copy = Instantiate(semibotRoot.gameObject, semibotRoot.position, semibotRoot.rotation, holder.transform);
            copy.name = "Shifter Body Remnant";
            // Runs while the copy still sits under the inactive holder. DestroyImmediate removes
            // the components at once, before the copy leaves the holder and becomes active.
            StripToVisualOnly(copy);
            Transform head = copy.transform.FindDeep("ANIM HEAD BOT");
            if (head != null)
                foreach (Renderer r in head.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = true;
            // Keeps the world pose when unparenting, which also takes the copy out of the holder
            // that the finally block destroys.
            copy.transform.SetParent(null, true);
            // Gives the detached copy the live root's world scale, so a shrunken or stretched body
            // keeps the size it had on screen.
            copy.transform.localScale = semibotRoot.lossyScale;   // コピーはホルダー配下 — スケールを先に切り離す
            // Added after stripping, because StripToVisualOnly destroys every MonoBehaviour, and
            // this component would be one of them.
            copy.AddComponent<ShifterBodyRemnant>().Begin(remaining, _explosionDamage, _enemy);
            ModLog.Debug(() => $"[Shifter] body left behind, explodes in {remaining:F2}s");
        }
        catch (System.Exception e)
        {
            // On failure nothing is left behind. If the copy was still under the holder, it is
            // destroyed with the holder below.
            ModLog.Warn("[Shifter] could not leave the body behind: " + e.Message);
        }
        finally
        {
            if (holder != null)
                Destroy(holder);
        }
    }

    /// <summary>スクリプト・Joint・Collider・物理・Animator・音を引き剥がし、見た目だけにする。</summary>
    static void StripToVisualOnly(GameObject root)
    {
        // Joints are removed before Rigidbodies because Unity does not allow a Rigidbody to be
        // removed while a Joint depends on it.
        DestroyAll<MonoBehaviour>(root);
        DestroyAll<Joint>(root);
        DestroyAll<Collider>(root);
        DestroyAll<Rigidbody>(root);
        DestroyAll<Animator>(root);
        DestroyAll<AudioSource>(root);
    }

    /// <summary>
    /// Includes inactive children, so disabled parts of the copy are stripped too.
    /// </summary>
    static void DestroyAll<T>(GameObject root) where T : Component
    {
        foreach (T c in root.GetComponentsInChildren<T>(true))
            Object.DestroyImmediate(c);
    }

    /// <summary>縮小の基準のスケール。ほぼ 0 なら 1 を使う (0 を掛け続けて見えなくならないように)。</summary>
    static Vector3 SafeRestScale(Vector3 scale, string label)
    {
        // If any axis is near zero, the whole vector is replaced by one. For example, (1, 0.005,
        // 1) becomes (1, 1, 1), so a collapsed prefab still starts visible.
        if (scale.x < 0.01f || scale.y < 0.01f || scale.z < 0.01f)
        {
            ModLog.WarnOnce("shifter.restScale:" + label, $"[Shifter] {label} rest scale was near zero ({scale}): using 1");
            return Vector3.one;
        }
        return scale;
    }

    // 見た目のスケールが潰れきったか
    public bool IsCollapsed => semibotRoot != null && semibotRoot.localScale.x < _semibotRestScale.x * 0.05f;

    /// <summary>見た目のスケールをすぐに全快へ戻す。</summary>
    public void ForceFullPresence()
    {
        // Sets the scales directly and does not go through SetPresence's equality check, so it
        // restores them even when _presence already reads 1.
        _presence = 1f;
        if (semibotRoot != null)
            semibotRoot.localScale = _semibotRestScale;
        if (droneVisualRoot != null)
            droneVisualRoot.transform.localScale = _droneRootRestScale;
    }

    /// <summary>エネルギー進捗による見た目の縮退: 1=通常、0=潰れきった。</summary>
    public void SetPresence(float amount)
    {
        // Example: an amount of 0.5 gives drop 0.5, width 0.75 and height 1.4. An amount of 0
        // gives width 0.0001 and height 1.8. The visual thins quadratically while it grows
        // linearly taller.
        amount = Mathf.Clamp01(amount);
        if (Mathf.Approximately(amount, _presence)) return;
        _presence = amount;
        float drop = 1f - amount;
        // The floor keeps the scale from reaching exactly zero at an amount of 0.
        float width = Mathf.Max(0.0001f, 1f - drop * drop);   // 横 1 → 0
        Vector3 factor = new Vector3(width, 1f + drop * 0.8f, width);   // 縦は 1 → 1.8 に伸びる
        if (semibotRoot != null)
            semibotRoot.localScale = Vector3.Scale(_semibotRestScale, factor);
        if (droneVisualRoot != null)
            droneVisualRoot.transform.localScale = Vector3.Scale(_droneRootRestScale, factor);
    }

    /// <summary>
    /// Skips entries whose renderers have been destroyed.
    /// </summary>
    void SetHeadHidden(bool hidden)
    {
        foreach (Renderer r in _headRenderers)
            if (r != null)
                r.forceRenderingOff = hidden;
    }

    PlayerAvatarRightArm _rightArm;
    PlayerAvatarLeftArm _leftArm;
    MapToolController _map;
    Transform _body;
    EnemyRigidbody _enemyBody;
    Enemy _enemy;
    ShifterFootstepReceiver _footsteps;
    Transform _enemyRoot;
    bool _ready;

    /// <summary>
    /// Length of the window over which horizontal speed is measured, so jitter from frame to frame
    /// does not flip the walking state.
    /// </summary>
    const float SpeedSampleSeconds = 0.15f;
    float _sampleTimer;
    Vector3 _samplePos;
    float _sampledSpeed;
    Vector3 _lastBodyPos;
    float _lastYaw;
    float _speed;
    float _speed3D;
    float _angularSpeed;
    float _yawSpeed;
    /// <summary>
    /// Remembers that the sprint trigger was already fired, so it fires only once per sprint. The
    /// tumble trigger also waits while this is set.
    /// </summary>
    bool _sprintingAnim;
    bool _hasGround;
    float _groundY;
    /// <summary>
    /// Smoothed height of the semibot root, eased toward _groundY.
    /// </summary>
    float _visualY;
    bool _tumbling;
    bool _tumbleAnim;
    float _attachTimer;
    bool _wasAttached;
    Vector3 _rightPoseNew;
    Vector3 _rightPoseOld;
    Vector3 _rightPoseCurrent;
    /// <summary>
    /// _mapOpen is the caller's request, and _mapActive is the state UpdateMap has actually
    /// switched to.
    /// </summary>
    bool _mapOpen;
    bool _mapActive;
    float _mapHideScale;
    /// <summary>
    /// Set only after SetupMapForOthers has finished without an exception. Until then no map sound
    /// is played.
    /// </summary>
    bool _mapSoundsReady;

    /// <summary>
    /// The body and enemy references are refreshed on every call. Setup of the animator, arms and
    /// map runs only on the first call, and Update does nothing before it.
    /// </summary>
    public void Bind(Transform body)
    {
        _body = body;
        _enemyBody = body != null ? body.GetComponent<EnemyRigidbody>() : null;
        EnemyParent ep = GetComponentInParent<EnemyParent>();
        // Falls back to the top of the hierarchy when there is no EnemyParent. This root is also
        // passed to the ground raycast.
        _enemyRoot = ep != null ? ep.transform : transform.root;
        _enemy = _enemyRoot.GetComponentInChildren<Enemy>(true);
        if (_ready)
            return;
        _ready = true;

        if (semibotRoot != null)
        {
            if (animator == null)
                animator = semibotRoot.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Reuses an existing receiver so that calling Bind on a prefab that already has
                // one does not add a second.
                _footsteps = animator.GetComponent<ShifterFootstepReceiver>();
                if (_footsteps == null)
                    _footsteps = animator.gameObject.AddComponent<ShifterFootstepReceiver>();
            }
            // The arm and map components are found before DisableLeftoverPlayerScripts disables
            // them. This class still reads their poses, springs and transforms as plain data.
            _rightArm = semibotRoot.GetComponentInChildren<PlayerAvatarRightArm>(true);
            _leftArm = semibotRoot.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            // コピーに残ったプレイヤー用のスクリプトを止める (動かさないコピーをプレイヤーの処理に混ぜない)
            DisableLeftoverPlayerScripts(semibotRoot);
        }
        if (mapToolRoot != null)
        {
            _map = mapToolRoot.GetComponentInChildren<MapToolController>(true);
            DisableLeftoverPlayerScripts(mapToolRoot);
            SetupMapForOthers();
        }

        if (_rightArm != null)
        {
            // All three poses start equal, so no blend runs until the map state changes the
            // target.
            _rightPoseNew = _rightPoseOld = _rightPoseCurrent = _rightArm.basePose;
            // バックパックのグラブを掴む構え: セミボットには掴んでいるものがないので畳んだままにする
            if (_rightArm.grabberClawParent != null)
                _rightArm.grabberClawParent.gameObject.SetActive(false);
        }
        if (_leftArm != null && _leftArm.leftArmTransform != null)
            _leftArm.leftArmTransform.localEulerAngles = _leftArm.basePose;

        ModLog.Debug(() =>
            "[Shifter] semibot visual: animator=" + (animator != null ? animator.name : "none") + " " +
            $"rightArm={_rightArm != null} leftArm={_leftArm != null} map={_map != null}");
    }

    /// <summary>
    /// 奪取/復帰の切り替え時: マップを降ろして見た目の動きをリセットする
    /// (別の場所や物に移ったとき、前の場所での運動の測定で変な動きにならないように)。
    /// </summary>
    public void ResetVisual()
    {
        // Closes the map at once, without an outro. _mapHideLerp = 1 marks it fully hidden, so the
        // next open starts from scratch.
        _mapOpen = false;
        _mapActive = false;
        _mapHideLerp = 1f;
        _mapHideScale = 0f;
        if (_map != null && _map.VisualTransform != null)
            _map.VisualTransform.gameObject.SetActive(false);
        if (mapToolRoot != null)
            mapToolRoot.localScale = Vector3.zero;

        ResetMotionMeasurement();
        // With no ground known, the next ray hit sets _visualY directly instead of easing from the
        // old location.
        _hasGround = false;
        _tumbling = false;
        _attachTimer = 0f;
        _wasAttached = false;
        _standSettled = false;
        // Forces the curled mesh center to be measured again at the new location.
        _curledCenterReady = false;
        _sampleTimer = 0f;
        ClearTransformState();   // 飛ばされて戻ったとき、演出の途中状態を持ち帰らない
        ResetAnimatorToStanding();
        // Faces the semibot along the body's yaw at once, so no slow turn follows a relocation.
        if (semibotRoot != null && _body != null)
            semibotRoot.rotation = Quaternion.Euler(0f, _body.eulerAngles.y, 0f);
    }

    /// <summary>運動の測定を始め直す (新しい根元をいきなり測ると、離れた分をテレポートした運動にしてしまう)。</summary>
    void ResetMotionMeasurement()
    {
        // Each reference point is set to the body's current state, so the next MeasureMotion sees
        // zero change instead of the jump to the new location.
        if (_body != null)
        {
            _lastBodyPos = _body.position;
            _samplePos = _body.position;
            _sampledSpeed = 0f;
            _lastYaw = _body.eulerAngles.y;
            _lastBodyRot = _body.rotation;
        }
        _speed = 0f;
        _speed3D = 0f;
        _angularSpeed = 0f;
        _yawSpeed = 0f;
    }

    /// <summary>変身演出と爆発の待ちの途中状態を全て片づける。</summary>
    void ClearTransformState()
    {
        // Leaves the form and the visibility of both roots unchanged. Callers set those
        // themselves.
        _transforming = false;
        _interrupted = false;
        _poseLocked = false;
        SetHeadHidden(false);
        _drone?.ClearTransform();
    }

    /// <summary>
    /// 変身が中断されたあとドローン形態へ切り替えるとき: 演出の状態を片づけ、
    /// セミボットは隠したままドローンの見た目にする。
    /// </summary>
    void FinishTransformAsDrone()
    {
        // The drone root is switched off while it copies the semibot's looks and then switched
        // back on, with the semibot left hidden.
        ClearTransformState();
        _semibotForm = false;
        if (droneVisualRoot != null)
            droneVisualRoot.SetActive(false);
        if (_drone != null && semibotRoot != null)
            _drone.CopyLooksFrom(semibotRoot);
        if (semibotRoot != null)
            semibotRoot.gameObject.SetActive(false);
        if (droneVisualRoot != null)
            droneVisualRoot.SetActive(true);
        ModLog.Debug(() => "[Shifter] interrupted transform finished as drone");
    }

    /// <summary>
    /// 形態の切り替え。セミボットへ戻るときは演出の状態と運動の測定をならす。
    /// </summary>
    public void SetSemibotForm(bool semibot)
    {
        // 変身演出が中断されていたときはセミボットに戻さず、ドローンの見た目に閉じる
        if (!semibot && _interrupted)
        {
            // Does not record the semibot form at all. The interrupt flag is cleared inside
            // FinishTransformAsDrone, so this path runs once per interrupt.
            FinishTransformAsDrone();
            return;
        }
        _semibotForm = semibot;
        if (semibot)
        {
            ClearTransformState();   // 中断のあとの次の変身を、壊れた状態で始めない
            ResetMotionMeasurement();   // 復帰した場所への移動で、歩く/走る判定が発動しないように
        }
        else if (_drone != null && semibotRoot != null)
            _drone.CopyLooksFrom(semibotRoot);   // ドローン形態へ移るときはセミボットの見た目を写す
        if (semibotRoot != null)
            semibotRoot.gameObject.SetActive(semibot);
        if (droneVisualRoot != null)
            droneVisualRoot.SetActive(!semibot);
    }

    /// <summary>
    /// Only a request. UpdateMap opens the map only when the semibot is not tumbling and is below
    /// sprint speed, and only after any running close has finished.
    /// </summary>
    public void SetMapOpen(bool open) => _mapOpen = open;

    /// <summary>セミボットの色 (MetaManager.colors のインデックス)。範囲外なら最初の色。</summary>
    public void SetColor(int colorIndex)
    {
        // Returns with nothing changed when there is no semibot or there are no colors. An index
        // outside the list falls back to 0, the first color.
        if (semibotRoot == null || MetaManager.instance == null
            || MetaManager.instance.colors == null || MetaManager.instance.colors.Count == 0)
            return;
        if (colorIndex < 0 || colorIndex >= MetaManager.instance.colors.Count)
            colorIndex = 0;   // 既定は No.1 (最初の色)
        int albedo = Shader.PropertyToID("_AlbedoColor");
        int emission = Shader.PropertyToID("_EmissionColor");
        int fresnel = Shader.PropertyToID("_FresnelColor");
        int n = 0;
        // Each part is set inside its own try block, so a failing part is logged and the rest are
        // still colored. The parts counted are only those reached without an exception.
        foreach (PlayerMaterial pm in semibotRoot.GetComponentsInChildren<PlayerMaterial>(true))
        {
            try
            {
                // PlayerMaterial is a game class. Setup is called before ColorSet on every part
                // that has a Renderer.
                if (pm.GetComponent<Renderer>() == null)
                    continue;   // Renderer の無い PlayerMaterial は飛ばす
                pm.Setup();
                pm.ColorSet(albedo, emission, fresnel, colorIndex);
                n++;
            }
            catch (System.Exception e)
            {
                ModLog.Warn("[Shifter] color set failed on " + pm.name + ": " + e.Message);
            }
        }
        ModLog.Debug(() => $"[Shifter] semibot color = {colorIndex} ({n} parts)");
    }

    /// <summary>
    /// The order matters. Motion is measured first, then the tumble and attach state. UpdateMap
    /// sets _mapActive before UpdateAnimator reads it, and the arms are posed last.
    /// </summary>
    void Update()
    {
        if (!_ready || !_semibotForm)
            return;
        float dt = Time.deltaTime;
        MeasureMotion(dt);
        UpdateTumble(dt);
        if (_footsteps != null)
            _footsteps.Active = !_tumbling && _attachTimer <= 0f;   // タンブル中・掴まれている最中は歩き音を鳴らさない
        UpdateMap(dt);
        UpdateAnimator();
        UpdateRightArm(dt);
        UpdateLeftArm();
    }

    /// <summary>
    /// Placement runs after Update and animation, so the root ends each frame on the body's latest
    /// position.
    /// </summary>
    void LateUpdate()
    {
        if (!_ready || !_semibotForm) return;
        PlaceOnBody();
    }

    /// <summary>
    /// Keeps three smoothed estimates: the 3D speed from the change in each frame, the horizontal
    /// speed from 0.15 s windows, and the yaw and full-rotation speeds. Each estimate eases toward
    /// its raw value by Lerp with a factor of k·dt, clamped at 1, so at 60 fps and k = 10 it moves
    /// about 17% per frame.
    /// </summary>
    void MeasureMotion(float dt)
    {
        if (_body == null || dt <= 0f) return;
        Vector3 pos = _body.position;
        // 3D の速さ (今フレームの変化で見る)
        _speed3D = Mathf.Lerp(_speed3D, (pos - _lastBodyPos).magnitude / dt, 10f * dt);
        _lastBodyPos = pos;
        _sampleTimer += dt;
        // Example: 0.45 m of horizontal travel in a 0.15 s window gives 3 m/s, above the 2.9 m/s
        // sprint threshold. Height change is removed first, so falling alone never counts as
        // walking.
        if (_sampleTimer >= SpeedSampleSeconds)
        {
            Vector3 d = pos - _samplePos;
            d.y = 0f;
            _sampledSpeed = d.magnitude / _sampleTimer;
            _samplePos = pos;
            _sampleTimer = 0f;
        }
        _speed = Mathf.Lerp(_speed, _sampledSpeed, 8f * dt);
        float yaw = _body.eulerAngles.y;
        // DeltaAngle takes the short way around, so going from 350° to 10° counts as 20° and not
        // 340°.
        _yawSpeed = Mathf.Lerp(_yawSpeed, Mathf.Abs(Mathf.DeltaAngle(_lastYaw, yaw)) / dt, 10f * dt);
        _lastYaw = yaw;
        // 全回転の速さ (その場で転がるだけだと 3D の速さは 0 のままになる)
        Quaternion rot = _body.rotation;
        // Quaternion.Angle covers every axis, so a body spinning in place registers motion even
        // though its position does not change.
        float angle = Quaternion.Angle(_lastBodyRot, rot) * Mathf.Deg2Rad;   // 度 → ラジアン (rad/秒)
        _angularSpeed = Mathf.Lerp(_angularSpeed, angle / dt, 10f * dt);
        _lastBodyRot = rot;
    }

    const float MaxGroundBelowBody = 3f;
    bool _standSettled;

    /// <summary>
    /// Goes through the cases in priority order: a locked pose, then attachment to the body, then
    /// standing on the ground with a fallback height. At the end it marks the semibot settled once
    /// the eased height is within 0.05 m of the ground and the yaw is within 3°.
    /// </summary>
    void PlaceOnBody()
    {
        if (_body == null || semibotRoot == null)
            return;
        float dt = Time.deltaTime;
        Vector3 pos = _body.position;

        // 変身シーケンスの間: 見た目は変身開始時の場所・向きに固定する
        if (_poseLocked)
        {
            // Applies the pose captured in BeginTransform every frame, ignoring the body
            // completely.
            semibotRoot.SetPositionAndRotation(_lockedPos, _lockedRot);
            return;
        }

        // タンブル中 / 掴まれている最中 / 放された直後は本体にくっつけておく
        if (_tumbling || _attachTimer > 0f)
        {
            // _standSettled is cleared so that IsSettled stays false while attached.
            PlaceAttached(pos, dt);
            _wasAttached = true;
            _standSettled = false;
            return;
        }

        // くっついた状態から戻るときは、戻る前の高さから始める (下からスナップして上がる演出にしない)
        if (_wasAttached)
        {
            // Starting from the current root height makes the return to the ground ease down from
            // where the attached pose left it.
            _wasAttached = false;
            _visualY = semibotRoot.position.y;
        }

        // 床を探して立たせる (本体が浮いていても足を床に付ける。スナップさせない)
        if (snapToGround)
        {
            // When the ray misses, _groundY keeps its previous value, so the visual keeps easing
            // toward the last ground it found.
            if (TryFindGround(pos, out float found))
            {
                // The first hit after ResetVisual sets the height directly, and later hits are
                // eased.
                _groundY = found;
                if (!_hasGround)
                    _visualY = found;
                _hasGround = true;
            }
            if (_hasGround)
            {
                // 1 − e^(−15·dt) is independent of frame rate. At 60 fps it closes about 22% of
                // the remaining gap each frame.
                _visualY = Mathf.Lerp(_visualY, _groundY, 1f - Mathf.Exp(-15f * dt));
                pos.y = _visualY;
            }
        }
        // 保険: 床が遠すぎる / 本体より上すぎる / NaN なら、最後に良かった高さを使う
        float below = _body.position.y - pos.y;   // 本体の下にある床までの距離
        // Rejects ground more than 3 m below the body, ground more than 0.5 m above it, or a NaN
        // height. Example: with the body at y = 10 and the ground at 6, below is 4, so the root
        // goes to 10 − _lastStandDrop.
        if (float.IsNaN(pos.y) || below > MaxGroundBelowBody || below < -0.5f)
        {
            LogVisualProblem($"ground too far ({below:F2}m below body) -> use last good height ({_lastStandDrop:F2}m)");
            // _visualY and _groundY are overwritten too, so the easing continues from the fallback
            // height and not from the rejected ground.
            pos.y = _body.position.y - _lastStandDrop;
            _visualY = pos.y;
            _groundY = pos.y;
        }
        else if (_hasGround)
            _lastStandDrop = below;   // 次に床が見つからないとき、この高さを使う
        semibotRoot.position = pos;
        // 本体の傾きには合わせず、向き (yaw) だけ合わせて直立に保つ
        Quaternion desired = Quaternion.Euler(0f, _body.eulerAngles.y, 0f);
        // Within 1° the rotation snaps to the target exactly, so the slerp does not creep forever
        // and the settle check can pass.
        semibotRoot.rotation = Quaternion.Angle(semibotRoot.rotation, desired) > 1f
            ? Quaternion.Slerp(semibotRoot.rotation, desired, 1f - Mathf.Exp(-12f * dt))
            : desired;

        // 床まで下ろし終わり、向きもそろって立っている状態
        _standSettled = _hasGround
            && Mathf.Abs(_visualY - _groundY) < 0.05f
            && Quaternion.Angle(semibotRoot.rotation, desired) < 3f;
    }

    /// <summary>
    /// 本体の当たり判定 (名前が "Collider" の CapsuleCollider)。探すのは 1 回だけ。
    /// </summary>
    CapsuleCollider BodyCapsule
    {
        // The search runs once, on first use. If no CapsuleCollider named "Collider" is found, the
        // property returns null from then on without searching again.
        get
        {
            if (!_bodyCapsuleSearched && _body != null)
            {
                _bodyCapsuleSearched = true;
                foreach (CapsuleCollider c in _body.GetComponentsInChildren<CapsuleCollider>(true))
                    if (c.name == "Collider")
                    {
                        _bodyCapsule = c;
                        break;
                    }
            }
            return _bodyCapsule;
        }
    }

    CapsuleCollider _bodyCapsule;
    bool _bodyCapsuleSearched;

    /// <summary>
    /// 本体にくっつけて置く (タンブル中・掴まれている最中・放された直後)。<br/>
    /// 当たり判定が無いとき: 姿勢を本体に合わせ、本体の中心から既定の距離だけ下げて置く。<br/>
    /// 直立: 当たり判定の底面 = 見た目の根元。<br/>
    /// タンブル中: 見えているメッシュの中心を当たり判定の中心に合わせる (測れない間は <see cref="tumbleCenterOffset"/>)。
    /// </summary>
    void PlaceAttached(Vector3 bodyPos, float dt)
    {
        // Matches the body's full rotation, tilt included, unlike standing placement, which keeps
        // only the yaw.
        if (_body == null || semibotRoot == null)
            return;
        Quaternion bodyRot = _body.rotation;
        CapsuleCollider capsule = BodyCapsule;
        // Without a capsule, the root is pushed down along the body's up axis, by
        // tumbleCenterOffset while tumbling and by the last standing drop otherwise.
        if (capsule == null)
        {
            // 測れないときは姿勢だけ本体に合わせ、既定のずらしで置く
            float fallback = _tumbling ? tumbleCenterOffset : _lastStandDrop;
            semibotRoot.SetPositionAndRotation(bodyPos - (bodyRot * Vector3.up) * fallback, bodyRot);
            return;
        }
        Vector3 center = capsule.transform.TransformPoint(capsule.center);
        if (!_tumbling)
        {
            // 直立姿勢: 根元は当たり判定の底面
            float bottom = capsule.height * 0.5f * Mathf.Abs(capsule.transform.lossyScale.y);
            semibotRoot.SetPositionAndRotation(center - capsule.transform.up * bottom, bodyRot);
            _curledCenterReady = false;   // 丸まり直したときに測り直す
            return;
        }
        // The rotation is set first, so InverseTransformPoint below converts through the pose
        // being placed and not the pose from the last frame.
        semibotRoot.rotation = bodyRot;
        if (TryGetMeshCenter(out Vector3 worldCenter))
        {
            // 測った中心は滑らかにする (揺れを回転に乗せない)
            Vector3 localCenter = semibotRoot.InverseTransformPoint(worldCenter);
            // Stored in root-local space, so the smoothing follows the mesh's own shift and not
            // the body's spin. It is scaled back by lossyScale because InverseTransformPoint
            // removes the scale.
            _curledCenterLocal = _curledCenterReady
                ? Vector3.Lerp(_curledCenterLocal, localCenter, 1f - Mathf.Exp(-15f * dt))
                : localCenter;
            _curledCenterReady = true;
        }
        // Until the first measurement the offset is tumbleCenterOffset straight up along the body.
        // After that the measured center lines up with the collider center.
        Vector3 worldOffset = _curledCenterReady
            ? bodyRot * Vector3.Scale(_curledCenterLocal, semibotRoot.lossyScale)
            : bodyRot * Vector3.up * tumbleCenterOffset;
        semibotRoot.position = center - worldOffset;   // 丸まっている最中: メッシュの中心を当たり判定の中心に合わせる
    }

    bool _curledCenterReady;
    Vector3 _curledCenterLocal;
    /// <summary>
    /// Collected once, on first use. Renderers added under the semibot later are not picked up.
    /// </summary>
    Renderer[] _meshRenderers;
    /// <summary>
    /// 見えているメッシュ (MeshRenderer / SkinnedMeshRenderer) の bounds を結合した中心。
    /// 見えているものが無ければ false。
    /// </summary>
    bool TryGetMeshCenter(out Vector3 center)
    {
        // The flag marks whether any renderer was found, since a default Bounds would report a
        // center at the origin.
        center = default;
        if (semibotRoot == null)
            return false;
        if (_meshRenderers == null)
            _meshRenderers = semibotRoot.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        Bounds bounds = default;
        foreach (Renderer r in _meshRenderers)
        {
            if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy)
                continue;
            if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                continue;   // パーティクル等は結合しない
            if (!any)
            {
                bounds = r.bounds;
                any = true;
            }
            else
                bounds.Encapsulate(r.bounds);
        }
        center = bounds.center;
        return any;
    }

    /// <summary>
    /// Only writes anything when verbose logging is on, and at most once per second.
    /// </summary>
    void LogVisualProblem(string message)
    {
        // 詳細ログのときだけ、1 秒に 1 回まで (溢れさせない)
        if (ModLog.Verbose && Time.time - _visualLogTime > 1f)
        {
            _visualLogTime = Time.time;
            ModLog.Debug($"[Shifter] semibot visual: {message} (tumbling={_tumbling}, active={semibotRoot != null && semibotRoot.gameObject.activeInHierarchy})");
        }
    }

    /// <summary>
    /// Only the Y of the hit point is used. A miss leaves groundY at 0, and callers ignore that
    /// value because the method returns false.
    /// </summary>
    bool TryFindGround(Vector3 from, out float groundY)
    {
        groundY = 0f;
        if (!ShifterPhysics.Raycast(from + Vector3.up * 0.1f, Vector3.down, groundRayLength,
                ShifterPhysics.SolidLayers, _enemyRoot, false, out var hit))
            return false;
        groundY = hit.point.y;
        return true;
    }

    void UpdateTumble(float dt)
    {
        // Clearing the attach timer too means the locked pose is never placed through
        // PlaceAttached.
        if (_transforming)   // 変身シーケンスは固定の起立見た目。タンブルしない
        {
            _tumbling = false;
            _attachTimer = 0f;
            return;
        }
        bool tumble = tumbleWhenStunned && _enemy != null && _enemy.IsStunned();
        if (tumble != _tumbling)
        {
            _tumbling = tumble;
        }
        // 掴まれている最中、および放されたあと動き続けている間は見た目を本体にくっつけたままにする
        // (動きが止まってから thrownAttachSeconds で離す)
        bool held = _enemyBody != null && _enemyBody.grabbed;
        // The timer is refilled by motion only while it is already running, so motion alone after
        // a grab keeps it running but never starts it. Example: with 0.5 s, the visual detaches
        // 0.5 s after the body stops moving.
        if (held || (_attachTimer > 0f && TumbleMoving))
            _attachTimer = thrownAttachSeconds;
        else
            _attachTimer = Mathf.Max(0f, _attachTimer - dt);
    }

    /// <summary>
    /// Uses 1 m/s of travel or 1 rad/s of rotation, so rolling in place also counts as moving.
    /// </summary>
    bool TumbleMoving => _speed3D > 1f || _angularSpeed > 1f;

    void UpdateAnimator()
    {
        if (animator == null || _transforming)
            return;
        if (_tumbling)
        {
            // 丸まる初動でだけトリガーを当てる
            if (!_sprintingAnim && !_tumbleAnim)
            {
                // Fires once each time tumbling starts. If the sprint flag was still set, the
                // tumble branch clears it and the trigger fires on the next frame.
                animator.SetTrigger("TumblingImpulse");
                _tumbleAnim = true;
            }
            bool moving = TumbleMoving;   // 動いているときは転がる姿勢 / 止まったら丸まったまま止める
            animator.SetBool("Tumbling", true);
            animator.SetBool("TumblingMove", moving);
            // タンブル中は他の動きを止める (歩く/走る/マップの構えを重ねると姿勢が跳ねる)
            animator.SetBool("Crouching", true);
            animator.SetBool("Crawling", true);
            animator.SetBool("Grabbing", false);
            animator.SetBool("Moving", false);
            animator.SetBool("Turning", false);
            animator.SetBool("Sprinting", false);
            _sprintingAnim = false;
            // Example: with a 3D speed of 3 m/s and 1 rad/s of rotation, the larger value 3 × 0.5
            // = 1.5 is clamped to 1.25.
            animator.speed = moving ? Mathf.Clamp(Mathf.Max(_speed3D, _angularSpeed) * 0.5f, 0.5f, 1.25f) : 1f;
            return;
        }
        if (_tumbleAnim)
        {
            animator.SetBool("Tumbling", false);
            animator.SetBool("TumblingMove", false);
            _tumbleAnim = false;
        }
        // An attached body never counts as walking, whatever its speed.
        bool onFoot = _attachTimer <= 0f
            && _speed >= moveSpeedThreshold;
        bool sprinting = onFoot && !_mapActive && _speed >= sprintSpeedThreshold;
        // マップの起動中は走らず、捧げ持つ構えで歩く
        animator.SetBool("Grabbing", _mapActive);
        animator.SetBool("Crouching", false);
        animator.SetBool("Crawling", false);
        animator.SetBool("Moving", onFoot);
        animator.SetBool("Turning", !onFoot && _yawSpeed >= turnSpeedThreshold);
        if (sprinting)
        {
            // 走り始めの瞬間にだけトリガーを当てる (その後は維持して繰り返さない)
            if (!_sprintingAnim)
            {
                animator.SetTrigger("SprintingImpulse");
                _sprintingAnim = true;
            }
            animator.SetBool("Sprinting", true);
        }
        else
        {
            animator.SetBool("Sprinting", false);
            _sprintingAnim = false;
        }
        // Playback is halved only while walking with the map. Standing with the map plays at full
        // speed.
        animator.speed = onFoot && _mapActive ? 0.5f : 1f;   // マップを持って歩く間だけ遅くする
    }

    /// <summary>
    /// Animator を立ち姿勢に戻す (Rebind でパラメータも初期化してから、動きのフラグを全て下ろす)。
    /// </summary>
    void ResetAnimatorToStanding()
    {
        // The flags are cleared even when the animator is missing or inactive, so the next use of
        // the animator starts clean.
        _tumbleAnim = false;
        _sprintingAnim = false;   // 次の走り始めの初動を取りこぼさない
        if (animator == null || !animator.isActiveAndEnabled)
            return;
        // Rebind resets the parameters and state. Update(0) evaluates that reset before the flags
        // are set again explicitly.
        animator.Rebind();   // 歩く途中で止められても、次の起動の初動を取りこぼさない
        animator.Update(0f);   // 当て直してからパラメータを整える
        animator.SetBool("Tumbling", false);
        animator.SetBool("TumblingMove", false);
        animator.SetBool("Crouching", false);
        animator.SetBool("Crawling", false);
        animator.SetBool("Moving", false);
        animator.SetBool("Sprinting", false);
        animator.SetBool("Turning", false);
        animator.SetBool("Grabbing", false);
        animator.speed = 1f;
    }

    void UpdateRightArm(float dt)
    {
        // The target pose is the map pose while the map is active and not tumbling, and the base
        // pose otherwise.
        if (_rightArm == null || _rightArm.rightArmTransform == null)
            return;
        // マップの起動中 (タンブル中でないとき) は右腕をマップの構えに
        Vector3 target = _mapActive && !_tumbling ? _rightArm.mapPose : _rightArm.basePose;
        // When the target changes in the middle of a blend, the new blend starts from the pose
        // currently shown, so the arm never jumps.
        if (_rightPoseNew != target)
        {
            _rightPoseOld = _rightPoseCurrent;
            _rightPoseNew = target;
            _rightPoseLerp = 0f;
        }
        if (_rightPoseLerp < 1f)
        {
            // The arm's poseSpeed sets the blend time. For example, 4 gives 0.25 s. LerpUnclamped
            // lets a pose curve overshoot the target.
            _rightPoseLerp += _rightArm.poseSpeed * dt;
            float c = _rightArm.poseCurve != null ? _rightArm.poseCurve.Evaluate(_rightPoseLerp) : Mathf.Clamp01(_rightPoseLerp);
            _rightPoseCurrent = Vector3.LerpUnclamped(_rightPoseOld, _rightPoseNew, c);
        }
        _rightArm.rightArmTransform.localEulerAngles = _rightPoseCurrent;
        // バックパックのグラブを掴む構えのメッシュ (セミボットには掴んでいるものがないので、おおよそ起動しない)
        if (_rightArm.grabberTransform != null && _rightArm.grabberTransformTarget != null)
        {
            // Position and scale follow the target directly. Rotation goes through the claw spring
            // when there is one.
            _rightArm.grabberTransform.position = _rightArm.grabberTransformTarget.position;
            _rightArm.grabberTransform.localScale = _rightArm.grabberTransformTarget.localScale;
            _rightArm.grabberTransform.rotation = _rightArm.grabberClawSpring != null
                ? SemiFunc.SpringQuaternionGet(_rightArm.grabberClawSpring, _rightArm.grabberTransformTarget.rotation, dt)
                : _rightArm.grabberTransformTarget.rotation;
        }
    }

    void UpdateLeftArm()
    {
        if (_leftArm == null || _leftArm.leftArmTransform == null)
            return;
        // 基本の構えへばねで戻す
        Transform t = _leftArm.leftArmTransform;
        // Writes the base pose for a moment to read its world rotation, then restores the live
        // rotation, so the spring eases from the pose now shown toward the base pose.
        Quaternion liveRot = t.rotation;
        t.localEulerAngles = _leftArm.basePose;
        Quaternion targetRot = t.rotation;
        t.rotation = liveRot;
        t.rotation = _leftArm.poseSpring != null
            ? SemiFunc.SpringQuaternionGet(_leftArm.poseSpring, targetRot, -1f)
            : targetRot;
    }

    void SetupMapForOthers()
    {
        if (_map == null)
            return;
        try
        {
            // ディスプレイには他のプレイヤーから見たとき用のマテリアルを使う
            if (_map.DisplayMesh != null && _map.DisplayMaterialClient != null)
                _map.DisplayMesh.material = _map.DisplayMaterialClient;
            // マップの見た目を Triggers レイヤーに入れ直し、使うまでは非アクティブにしておく
            if (_map.VisualTransform != null)
            {
                // Every transform under the map visual is moved to the "Triggers" layer. The whole
                // setup sits in one try block, so a failure leaves the map sounds switched off.
                int triggers = LayerMask.NameToLayer("Triggers");
                foreach (Transform t in _map.VisualTransform.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = triggers;
                _map.VisualTransform.gameObject.SetActive(false);
            }
            // マップの音をセミボットの位置で鳴る 3D の音にする
            SetupMapSound(_map.SoundStart);
            SetupMapSound(_map.SoundStop);
            SetupMapSound(_map.SoundLoop);
            _mapSoundsReady = true;
        }
        catch (System.Exception e)
        {
            ModLog.Warn($"[Shifter] map setup failed: {e}");
        }
    }

    static void SetupMapSound(Sound sound)
    {
        if (sound == null)
            return;
        // StoreDefault is called before the default values are copied into the live volume values.
        sound.StoreDefault(false);   // 既定値を保存する
        sound.Volume = sound.VolumeDefault;
        sound.VolumeRandom = sound.VolumeRandomDefault;
        // A spatial blend of 1 makes the map sounds fully 3D, so they sound from where they are
        // played.
        sound.SpatialBlend = 1f;   // 3D にする
    }

    void UpdateMap(float dt)
    {
        // The map opens only when requested, not tumbling and below sprint speed. A change of
        // state takes effect only after the current intro or outro has finished.
        if (_map == null || mapToolRoot == null)
            return;
        // マップは開く指示があり、タンブル中でなく、走っていないときだけ開く
        bool open = _mapOpen && !_tumbling && _speed < sprintSpeedThreshold;
        if (open)
        {
            // 閉じきってから開く
            if (_mapHideLerp >= 1f)
                SetMapActive(true);
        }
        else
        {
            if (_mapHideLerp <= 0f)
                SetMapActive(false);
        }
        if (_mapActive)
        {
            // Progress falls at twice IntroSpeed per second. For example, an IntroSpeed of 1 takes
            // 0.5 s from hidden to shown.
            if (_mapHideLerp > 0f)
                _mapHideLerp -= dt * _map.IntroSpeed * 2f;
            // The scale is 1 minus the curve value. With the default linear curve, progress 1
            // gives scale 0 and progress 0 gives scale 1.
            _mapHideScale = Mathf.LerpUnclamped(1f, 0f, Evaluate(_map.IntroCurve, _mapHideLerp));
            if (_map.HideTransform != null)
                _map.HideTransform.localRotation = Quaternion.identity;
        }
        else
        {
            if (_mapHideLerp < 1f)
            {
                // The visual is deactivated on the frame progress passes 1, which also lets the
                // next open switch the map on.
                _mapHideLerp += dt * _map.OutroSpeed * 2f;
                if (_mapHideLerp > 1f && _map.VisualTransform != null)
                    _map.VisualTransform.gameObject.SetActive(false);
            }
            _mapHideScale = Mathf.LerpUnclamped(1f, 0f, Evaluate(_map.OutroCurve, _mapHideLerp));
        }

        if (_map.mainSpringTransform != null && _map.mainSpringTransformTarget != null && _map.mainSpring != null)
            _map.mainSpringTransform.rotation = SemiFunc.SpringQuaternionGet(_map.mainSpring, _map.mainSpringTransformTarget.rotation);
        // The root scale eases toward the target scale at 20·dt per frame, so even an instant
        // change of _mapHideScale shows as a short scale tween.
        mapToolRoot.localScale = Vector3.Lerp(mapToolRoot.localScale, Vector3.one * _mapHideScale, dt * 20f);
        if (_map.displaySpringTransform != null && _map.displaySpringTransformTarget != null && _map.displaySpring != null)
            _map.displaySpringTransform.rotation = SemiFunc.SpringQuaternionGet(_map.displaySpring, _map.displaySpringTransformTarget.rotation);

        // 起動中ずっと鳴るループ音 (開閉の音は SetMapActive で鳴らす)
        if (_mapSoundsReady && _map.SoundLoop != null)
            _map.SoundLoop.PlayLoop(_mapActive, 5f, 5f, 1f, 1f);
    }

    void SetMapActive(bool active)
    {
        // Acts only on a real change of state, so each open or close plays its sound once.
        if (_mapActive == active || _map == null)
            return;
        _mapActive = active;
        if (active)
        {
            if (_map.VisualTransform != null)
                _map.VisualTransform.gameObject.SetActive(true);
            if (_mapSoundsReady)
                _map.SoundStart?.Play((mapToolRoot != null ? mapToolRoot.position : transform.position));
        }
        else
        {
            if (_mapSoundsReady)
                _map.SoundStop?.Play((mapToolRoot != null ? mapToolRoot.position : transform.position));
        }
    }

    /// <summary>
    /// A null or empty curve falls back to a linear ramp clamped to 0..1.
    /// </summary>
    static float Evaluate(AnimationCurve curve, float t)
        => curve != null && curve.length > 0 ? curve.Evaluate(t) : Mathf.Clamp01(t);

    /// <summary>
    /// 見た目のコピーに混じった、プレイヤー用のスクリプトを止める (ゲーム本体のアセンブリのもの・腕・マップ・PhotonView)。
    /// 材質の切り替え (PlayerMaterial) と音の低域処理 (AudioLowPassLogic) は動かしたままにする。
    /// </summary>
    static void DisableLeftoverPlayerScripts(Transform root)
    {
        // Components that are already disabled are skipped, so calling this again logs nothing
        // new.
        foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (m == null || !m.enabled || m is PlayerMaterial || m is AudioLowPassLogic)
                continue;   // 材質の切り替え / 音の低域処理は止めない
            // Disables the arm and map controllers, PhotonView, and any component from the game's
            // own assembly. The check uses the assembly of PlayerAvatar.
            if (m is PlayerAvatarRightArm || m is PlayerAvatarLeftArm || m is MapToolController
                || m is Photon.Pun.PhotonView
                || m.GetType().Assembly == typeof(PlayerAvatar).Assembly)
            {
                m.enabled = false;
                ModLog.Warn($"[Shifter] disabled leftover player script {m.GetType().Name} on '{m.name}' (remove or uncheck it in the prefab)");
            }
        }
    }
}
