/*
 * Drives an orb that orbits and spins around Raigoma and hurts players it touches. Show and Hide
 * only set a wanted state; OnTick grows or shrinks _size toward it, scales the orb, enables the
 * hurt collider only near full size and fades the loop sound, while LateUpdate places and rotates
 * the orb around the spinning visual's axis. Engage shows the orb unless stunned, disengage and
 * stun let it shrink, and defeat and respawn hide it at once through HideNow. The host sends its
 * damage value by RPC so every machine's collider uses it.
 */
using System;
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Game;
using Photon.Pun;
using UnityEngine;
using RallaNix.Template.Logic;
using Vec3 = RallaNix.Template.Logic.Vec3;

namespace RallaNix.Enemies.Beyblade;

/// <summary>
/// ライゴマ (RaigomaBey) が見せる、くるくる回るプラズマ球。
///
/// 見た目だけの球ではない。本当に当たり判定があり、
/// 球がプレイヤーに触れると、プレイヤーがダメージを受ける。
///
/// 動き
///  - 本体のまわりを周回しながら自転する
///
/// 見た目・音・ダメージ
///  - 登場 / 退場 : 0 から拡大 / 縮小する (退場は小さくなって消える)
///  - 音とパーティクル: 登場時の効果音 / 出ている間のループ音 / 球に付いているパーティクル
///  - ダメージ
///    当たり判定は球が十分に出ているときだけ有効にする。
///    同じプレイヤーへのダメージには間隔を置く (多重ダメージ防止)
/// </summary>
public sealed class RaigomaPlasmaOrbAbility : BeybladeAbility
{
    private const string DefaultOrbName = "PlasmaOrb";

    /// <summary>当たり判定を有効にする球の大きさ。この大きさ以上でいるときだけ有効。</summary>
    private const float DamageEnableSize = 0.7f;

    /// <summary>ループ音のフェードの速さ。</summary>
    private const float LoopFadeSpeed = 5f;

    [Header("Plasma Orb")]
    [Tooltip("回るプラズマ球。空なら Controller の子の \"PlasmaOrb\" を探す。")]
    public Transform? orb;

    [Tooltip("本体の中心から球までの距離 (m)。")]
    public float orbitRadius = 1.3f;

    [Tooltip("軌道の高さ。本体の中心の高さから、見た目のコマの縦軸方向へずらす量 (m)。マイナスで下。")]
    public float orbitHeight = -0.3f;

    [Tooltip("周回の速さ (度/秒)。")]
    public float orbitSpeed = 240f;

    [Tooltip("球そのものの自転の速さ (度/秒)。")]
    public float selfSpinSpeed = 360f;

    [Tooltip("現れるまでの時間 (秒)。0 から大きくなる。")]
    public float deployTime = 0.3f;

    [Tooltip("消えるまでの時間 (秒)。小さくなって消える。")]
    public float retractTime = 0.25f;

    [Tooltip("同じプレイヤーへダメージを与える間隔 (秒)。")]
    public float damageCooldown = 1f;

    [Header("SE")]
    [Tooltip("現れたときの音 (単発)。Source は空のまま。")]
    public Sound deploySound = new();

    [Tooltip("出ている間のループ音。Source は球の Audio Source (空なら球の中から探す)。")]
    public Sound loopSound = new();

    /// <summary>球のダメージ。設定の値は OnEngage で全員に送られる。</summary>
    private int _damage;

    /// <summary>
    /// Full size read from the orb in OnBind; OnTick multiplies it by _size, so 0.5 shows the orb
    /// at half scale.
    /// </summary>
    private Vector3 _baseScale = Vector3.one;

    /// <summary>出ている度合い (0 = 消えている, 1 = 出きっている)。</summary>
    private float _size;

    private bool _wantShown;

    /// <summary>球そのものの自転の角度 (度)。</summary>
    private float _spin;

    /// <summary>球の中にある当たり判定。出ているときだけ有効にする。</summary>
    private Behaviour? _hurt;

    /// <summary>球の中にある、くるくる回る光のパーティクル。</summary>
    private ParticleSystem[] _particles = new ParticleSystem[0];

    protected override void OnBind()
    {
        if (orb == null) orb = TransformSearch.FindDeep(transform, DefaultOrbName);
        if (orb == null)
        {
            ModLog.Warn("[Raigoma] Plasma orb not found. Place a child named \"PlasmaOrb\" under the Controller, or assign the orb field.");
            // Leaving orb null makes OnTick and LateUpdate return early, so the ability does
            // nothing.
            return;
        }

        _baseScale = orb.localScale;
        _damage = RallaNixPlugin.RaigomaAbilities?.OrbDamage ?? RaigomaDefaults.OrbDamage;
        _hurt = Owner.GameBridge.SetupPlayerHurtCollider(Owner, orb.gameObject, _damage, damageCooldown);

        if (loopSound != null && loopSound.Source == null)
        {
            // Passing true also finds components on inactive children.
            loopSound.Source = orb.GetComponentInChildren<AudioSource>(true);
        }

        _particles = orb.GetComponentsInChildren<ParticleSystem>(true);

        HideNow();

        ModLog.Debug(() => $"[Raigoma] Plasma orb ready (damage={_damage}, hurt={(_hurt != null ? "ok" : "none")}, " +
            $"particles={_particles.Length}, " +
            $"loop source={(loopSound?.Source != null ? loopSound.Source.name : "none")})");
    }

    public override void OnEngage(ITarget target)
    {
        // ゲームと同じように、ダメージ値は全員に送る
        if (Owner.GameBridge.IsHost())
        {
            Owner.GameBridge.SendRpc(this, nameof(DalvirenOrbDamageRPC),
                false, _damage);
        }

        // A stunned engage still sends the damage but leaves the orb hidden.
        if (!Owner.IsStunnedNow) Show();
    }

    public override void OnDisengage(string reason)
    {
        Hide();
    }

    public override void OnStunned()
    {
        Hide();
    }

    public override void OnDefeated(Vector3 position)
    {
        HideNow();
    }

    public override void OnRespawned()
    {
        HideNow();
    }

    [PunRPC]
    public void DalvirenOrbDamageRPC(int damage, PhotonMessageInfo info = default)
    {
        if (!IsBound || !SemiFunc.MasterOnlyRPC(info)) return;
        _damage = damage;
        // Also updates the collider's damage, since it was built with the local value in OnBind.
        if (_hurt != null) Owner.GameBridge.SetPlayerHurtDamage(_hurt, damage);
    }

    public override void OnTick(float dt)
    {
        if (orb == null) return;

        var targetSize = _wantShown ? 1f : 0f;
        var progressRate = _wantShown
            ? 1f / Mathf.Max(0.01f, deployTime)
            : 1f / Mathf.Max(0.01f, retractTime);
        // Rates are fractions of full size per second with 0.01 s as the floor: deployTime 0.3
        // gives about 3.33 per second, so the orb grows from 0 to 1 in 0.3 s, and a retractTime of
        // 0 would give 100 per second.
        _size = Mathf.MoveTowards(_size, targetSize, progressRate * dt);

        // Once fully shrunk, the orb is deactivated and the scale, collider and sound steps are
        // skipped.
        if (!_wantShown && _size <= 0f)
        {
            if (orb.gameObject.activeSelf) orb.gameObject.SetActive(false);
            return;
        }

        if (!orb.gameObject.activeSelf) orb.gameObject.SetActive(true);
        orb.localScale = _baseScale * _size;

        if (_hurt != null)
        {
            // Hiding turns damage off at once even while the orb is still shrinking; when
            // deploying over 0.3 s, damage starts after about 0.21 s, at size 0.7.
            _hurt.enabled = _wantShown && _size >= DamageEnableSize;
        }

        UpdateLoopSound();
    }

    private void LateUpdate()
    {
        if (!IsBound || orb == null || !orb.gameObject.activeSelf) return;

        var dt = Time.deltaTime;

        var body = Owner.GameBridge.GetBodyTransform(Owner);
        var visual = Owner.GameBridge.GetSpinVisualTransform(Owner);

        Vector3 center;
        Vector3 up;
        if (body != null && visual != null)
        {
            // 球は本体の中心の近くを回る (コマの回転軸は visual に付いているため)
            var centerHeight = Vector3.Dot(body.position - visual.position, body.up);
            up = visual.up;
            center = visual.position + up * (centerHeight + orbitHeight);
        }
        else
        {
            up = Vector3.up;
            center = (body != null ? body.position : transform.position) + up * orbitHeight;
        }

        // Repeat keeps the angle within 0 to 360; at 240 degrees per second and dt 0.02 it
        // advances 4.8 degrees.
        _orbitAngle = Mathf.Repeat(_orbitAngle + orbitSpeed * dt, 360f);
        // World forward flattened onto the orbit plane gives the direction the orbit angle is
        // measured from.
        var flat = Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
        orb.position = center + Quaternion.AngleAxis(_orbitAngle, up) * flat * orbitRadius;

        _spin = Mathf.Repeat(_spin + selfSpinSpeed * dt, 360f);

        // 自転する軸は、コマの自転する軸と同じにする (別の方向に回すとおかしく見える)
        orb.rotation = Quaternion.AngleAxis(_spin, up);
    }

    private float _orbitAngle;

    private void Show()
    {
        // The guard makes activation, particles and the deploy sound fire only on a change from
        // hidden to shown, not on every engage.
        if (orb == null || _wantShown) return;
        _wantShown = true;

        orb.gameObject.SetActive(true);
        SetParticles(true);
        SoundUtil.PlaySafe(deploySound, orb.position, 1f, "[Raigoma] orb deploy");
    }

    private void Hide()
    {
        // Particles are stopped only when the orb was wanted; the shrink itself happens in OnTick.
        if (_wantShown) SetParticles(false);
        _wantShown = false;
    }

    private void SetParticles(bool play)
    {
        foreach (var ps in _particles)
        {
            if (ps == null) continue;
            if (play) ps.Play(false);
            else ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>縮小せずに、すぐに消す。</summary>
    private void HideNow()
    {
        // Unlike Hide, this zeroes size and scale and clears live particles, so nothing shrinks on
        // screen.
        _wantShown = false;
        _size = 0f;
        if (_hurt != null) _hurt.enabled = false;
        foreach (var ps in _particles)
        {
            if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (orb != null)
        {
            orb.localScale = Vector3.zero;
            orb.gameObject.SetActive(false);
        }
    }

    private void UpdateLoopSound()
    {
        try
        {
            if (!SoundUtil.HasClips(loopSound) || loopSound.Source == null) return;
            // 出ている間は鳴らし、消えるときはフェードして止める
            loopSound.PlayLoop(_wantShown, LoopFadeSpeed, LoopFadeSpeed, 1f, 1f);
        }
        catch (Exception e)
        {
            ModLog.WarnThrottled("Raigoma.OrbLoopSound", $"[Raigoma] Orb loop sound failed: {e.Message}");
            // Clearing Source makes later calls return at the check above instead of failing every
            // tick.
            loopSound.Source = null;
        }
    }
}
