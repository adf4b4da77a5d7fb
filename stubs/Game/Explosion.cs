// Stand-in for the game's explosions: ExplosionPreset, ParticleScriptExplosion (spawner) and ParticlePrefabExplosion.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Spawn uses its own prefab or, when that is null, the first loaded ParticleScriptExplosion's
/// prefab, plays the preset's small, medium or big sound (size below 0.5, below 1, else), then
/// fills the new ParticlePrefabExplosion. Its Start widens the HurtCollider sphere to size × 2.5,
/// scales its forces, arms it for 0.2 s and schedules destruction.
/// </summary>
public class ExplosionPreset : ScriptableObject
{
    public float explosionForceMultiplier = 1f;
    public Gradient lightColor = new Gradient();
    public Gradient explosionColors = new Gradient();
    public Gradient smokeColors = new Gradient();
    public Sound explosionSoundSmall = new Sound();
    public Sound explosionSoundSmallGlobal = new Sound();
    public Sound explosionSoundMedium = new Sound();
    public Sound explosionSoundMediumGlobal = new Sound();
    public Sound explosionSoundBig = new Sound();
    public Sound explosionSoundBigGlobal = new Sound();
}

// Spawns the explosion prefab (a loaded one, e.g. the grenade's, when none is set).
public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    public GameObject explosionPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f)
    {
        if (explosionPrefab == null)
            foreach (var source in Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>())
                if (source != null && source.explosionPrefab != null)
                {
                    explosionPrefab = source.explosionPrefab;
                    if (explosionPreset == null) explosionPreset = source.explosionPreset;
                    break;
                }
        if (explosionPrefab == null) return null;
        if (explosionPreset != null)
        {
            var sound = size < 0.5f ? explosionPreset.explosionSoundSmall : size < 1f ? explosionPreset.explosionSoundMedium : explosionPreset.explosionSoundBig;
            sound?.Play(position);
        }
        var explosion = Instantiate(explosionPrefab, position, Quaternion.identity).GetComponent<ParticlePrefabExplosion>();
        explosion.explosionSize = size;
        explosion.explosionDamage = damage;
        explosion.explosionDamageEnemy = enemyDamage;
        explosion.forceMultiplier = forceMulti * (explosionPreset != null ? explosionPreset.explosionForceMultiplier : 1f);
        return explosion;
    }
}

// One explosion: on its first frame its hurt collider reaches explosionSize * 2.5 m and hurts
// players (explosionDamage) and enemies (explosionDamageEnemy) for a moment.
public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize = 1f;
    public int explosionDamage;
    public int explosionDamageEnemy;
    public float forceMultiplier = 1f;
    public HurtCollider HurtCollider;
    public Gradient lightColorOverTime = new Gradient();
    public ParticleSystem particleFire;
    public ParticleSystem particleSmoke;
    public Light light;
    public float lifetime = 2f;

    private void Start()
    {
        GameLog.Write($"Explosion at {GameLog.Pos(transform.position)} (size {explosionSize:F1}, damage {explosionDamage}/{explosionDamageEnemy})");
        if (HurtCollider != null)
        {
            var sphere = HurtCollider.GetComponent<SphereCollider>();
            if (sphere != null) sphere.radius = explosionSize * 2.5f;
            HurtCollider.playerDamage = explosionDamage;
            HurtCollider.enemyDamage = explosionDamageEnemy;
            HurtCollider.playerTumbleForce *= forceMultiplier;
            HurtCollider.playerHitForce *= forceMultiplier;
            HurtCollider.hasTimer = true;
            HurtCollider.timer = 0.2f;
            HurtCollider.enabled = true;
        }
        Destroy(gameObject, lifetime);
    }
}
