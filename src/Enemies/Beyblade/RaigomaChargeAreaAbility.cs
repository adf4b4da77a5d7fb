/*
 * Spawns a short-lived battery-charging zone at Raigoma's position, decided on the host and shown
 * on every machine. OnDefeated and OnWallImpact return early on non-hosts, then TryStart rolls the
 * configured percentage, picks a random lifetime and sends it through an RPC, spawning locally
 * instead when SendRpc reports failure. Spawn clones the particle template if one is set, attaches
 * a RaigomaChargeArea and hands it the bridge, lifetime, radius and multiplier. That component
 * charges batteries each frame until its timer runs out, then stops emitting and destroys its own
 * object.
 */
using System;
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Game;
using Photon.Pun;
using UnityEngine;
using RallaNix.Template;
using RallaNix.Template.Logic;
using Vec3 = RallaNix.Template.Logic.Vec3;

namespace RallaNix.Enemies.Beyblade;

/// <summary>
/// ライゴマ専用。ゲーム標準の結晶の "Charging Area" と同種の見た目のエリアを、
/// 敵のいる場所に一時的に生成する。
///
///  - 発生判定はホストだけ。全員に RPC で通知 → 全プレイヤーの画面に出る
///  - エリアの中にあるバッテリーは、通常の何倍もの速さで充電される
///  - エリアは 1〜2 秒で消える
///  - 倒されたとき / 強い激突のときに、設定の確率で発生する
/// </summary>
public sealed class RaigomaChargeAreaAbility : BeybladeAbility
{
    /// <summary>
    /// When this is null, Spawn builds an empty object instead, so charging still works with no
    /// visuals and null particles are passed to the area.
    /// </summary>
    [Header("Charge Area")]
    [Tooltip("エリアの見た目 (結晶の \"Charging Particles\" をコピーしたもの)。発生時に複製して使う。")]
    public ParticleSystem? chargeParticles;

    [Tooltip("充電できる半径 (m)。ゲーム標準の結晶は 3。")]
    public float radius = 3f;

    [Tooltip("エリアが続く時間の最小 (秒)。ゲーム標準の結晶は 1。")]
    public float durationMin = 1f;

    [Tooltip("エリアが続く時間の最大 (秒)。ゲーム標準の結晶は 2。")]
    public float durationMax = 2f;

    [Tooltip("充電の速さの倍率。ゲーム標準の結晶は 3。")]
    public float chargeMultiplier = 3f;

    [Tooltip("この強さ以上の激突で発生判定する (1 = 弱, 2 = 中, 3 = 強)。")]
    public int minWallImpactLevel = 2;

    [Tooltip("壁への激突で発生したあと、次の判定までの間隔 (秒)。連続発生を防ぐ。")]
    public float wallImpactCooldown = 3f;

    [Header("SE")]
    [Tooltip("エリアが出たときの音。Source は空のまま。")]
    public Sound chargeSound = new();

    /// <summary>
    /// Starts far in the past so the first qualifying impact clears the cooldown; it is set only
    /// when an area actually starts.
    /// </summary>
    private float _lastWallAreaTime = -999f;

    protected override void OnBind()
    {
        ModLog.Debug(() => $"[Raigoma] Charge area ready (particles={(chargeParticles != null ? chargeParticles.name : "none")})");
    }

    public override void OnDefeated(Vector3 position)
    {
        // 倒されると消滅処理で見えなくなるので、倒された位置で発生させる
        if (!Owner.GameBridge.IsHost()) return;
        var chance = RallaNixPlugin.RaigomaAbilities?.ChargeAreaOnDefeatChance ?? RaigomaDefaults.ChargeAreaOnDefeatChance;
        TryStart(position, chance, "defeated");
    }

    public override void OnWallImpact(int level)
    {
        if (!Owner.GameBridge.IsHost()) return;
        if (level < minWallImpactLevel) return;
        // With a 3 s cooldown and an area started at time 10, an impact at 12 is skipped and one
        // at 13 rolls again; a failed roll leaves the timer unchanged.
        if (Time.time - _lastWallAreaTime < wallImpactCooldown) return;
        var chance = RallaNixPlugin.RaigomaAbilities?.ChargeAreaOnWallImpactChance ?? RaigomaDefaults.ChargeAreaOnWallImpactChance;
        if (TryStart(Owner.BodyPosition.ToUnity(), chance, $"wall impact (level {level})"))
        {
            _lastWallAreaTime = Time.time;
        }
    }

    /// <summary>確率を調べ、当たったらエリアを出す。</summary>
    private bool TryStart(Vector3 position, float chancePercent, string reason)
    {
        if (chancePercent <= 0f) return false;
        // A roll from 0 to 100 that lands below the percentage wins; with 20, a roll of 7 passes
        // and 35 fails.
        if (UnityEngine.Random.Range(0f, 100f) >= chancePercent) return false;

        // The Max keeps the range ordered: if durationMax is below durationMin the duration is
        // exactly durationMin; the defaults give 1 to 2 s.
        var duration = UnityEngine.Random.Range(durationMin, Mathf.Max(durationMin, durationMax));
        ModLog.Debug(() => $"[Raigoma] Charge area start ({reason}, {duration:F1}s)");
        if (!Owner.GameBridge.SendRpc(this, nameof(DalvirenChargeAreaRPC), true,
                position, duration))
        {
            // RPC が使えないとき (オフライン等) はローカルで直接出す
            Spawn(position, duration);
        }
        return true;
    }

    [PunRPC]
    public void DalvirenChargeAreaRPC(Vector3 position, float duration, PhotonMessageInfo info = default)
    {
        if (!IsBound || !SemiFunc.MasterOnlyRPC(info)) return;
        Spawn(position, duration);
    }

    private void Spawn(Vector3 position, float duration)
    {
        try
        {
            GameObject go;
            ParticleSystem? particles = null;
            if (chargeParticles != null)
            {
                // 結晶のエリアそのものを複製して出す (見た目を揃える)
                go = UnityEngine.Object.Instantiate(chargeParticles.gameObject, position, Quaternion.identity);
                go.SetActive(true);
                particles = go.GetComponent<ParticleSystem>();
            }
            else
            {
                // バンドルが読めなくても、充電はゲームロジックで行う
                go = new GameObject();
                go.transform.position = position;
            }
            go.name = "Raigoma Charge Area";

            var area = go.AddComponent<RaigomaChargeArea>();
            area.Begin(Owner.GameBridge, duration, radius, chargeMultiplier, particles);

            SoundUtil.PlaySafe(chargeSound, position, 1f, "[Raigoma] charge area");
        }
        catch (Exception e)
        {
            // Any exception while spawning or playing the sound is logged and swallowed, so the
            // defeat or impact handler that called in is not interrupted.
            ModLog.Warn($"[Raigoma] Charge area spawn failed: {e.Message}");
        }
    }
}

/// <summary>
/// 充電エリアの実体 (各マシン側で動く)。
/// エリア内のバッテリーを充電し、一定時間たったらエリアを消して自分を破棄する。
/// </summary>
public sealed class RaigomaChargeArea : MonoBehaviour
{
    /// <summary>
    /// Seconds between stopping emission and destroying the object, so particles already emitted
    /// can play out.
    /// </summary>
    private const float DestroyDelay = 3f;

    private IRepoGameBridge? _game;
    private float _timer;
    private float _radius;
    private float _multiplier;
    private ParticleSystem? _particles;
    private bool _ended;

    public void Begin(IRepoGameBridge game, float duration, float radius, float multiplier, ParticleSystem? particles)
    {
        _game = game;
        _timer = duration;
        _radius = radius;
        _multiplier = multiplier;
        _particles = particles;
        if (_particles != null) _particles.Play(true);
    }

    private void Update()
    {
        if (_ended) return;

        // Charging runs in a frame before that frame's time is subtracted, so a duration of 0 or
        // less ends on the first Update without charging; 1.5 s at 60 fps gives about 90 charging
        // frames.
        if (_timer > 0f)
        {
            // エリア内はバッテリー充電だけ。通常の何倍もの速さ
            _game?.ChargeBatteriesInRange(gameObject, transform.position, _radius, _multiplier);
            _timer -= Time.deltaTime;
            return;
        }

        // 時間が来たらエリアを止め、少し待ってから破棄する
        _ended = true;
        if (_particles != null) _particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        UnityEngine.Object.Destroy(gameObject, DestroyDelay);
    }
}
