/*
 * Builds the Shifter enemy's one-shot effects: full explosions and smaller shot explosions made
 * from a borrowed explosion prefab, an expanding green energy shell, wind streaks with a floor
 * ring, a warp flash with a fading light, and emissive glow materials. The prefab, the explosion
 * preset and the soft particle material are cached in static fields that every caller shares. The
 * preset and material lookups rate-limit repeated misses with a retry time measured in real
 * seconds since startup. Each particle effect gets a fresh GameObject whose ParticleSystem is
 * stopped and cleared before it is set up, then plays a single burst and is destroyed on a timer.
 */
using RallaNix.Game;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    /// <summary>Marks an explosion's hurt collider with the Shifter enemy that caused it.</summary>
    internal sealed class ShifterHurtOwner : MonoBehaviour
    {
        /// <summary>
        /// Set by MarkOwner to the enemy passed to an explosion spawn. It stays null on a marker
        /// that is added without going through MarkOwner.
        /// </summary>
        internal Enemy Owner;
    }

    /// <summary>Explosion and warp effects borrowed from the game and shaped by Shifter intent.</summary>
    internal static class ShifterEffects
    {
        /// <summary>Enemy energy green, shared by the warp, the energy shell, and the shot explosion light.</summary>
        internal static readonly Color EnergyColor = new Color(0.35f, 1f, 0.45f);
        /// <summary>
        /// Cached prefab. ExplosionPrefab refetches it whenever this compares equal to null, which
        /// includes a destroyed Unity object.
        /// </summary>
        private static GameObject _explosionPrefab;
        /// <summary>
        /// Filled by FindPreset. It stays null while no preset has been found.
        /// </summary>
        private static ExplosionPreset _explosionPreset;
        /// <summary>
        /// Becomes true on the first real search in FindPreset. It only decides whether that
        /// search's result is written to the debug log.
        /// </summary>
        private static bool _presetSearched;
        /// <summary>
        /// Real time before which FindPreset won't search again after a miss. For example, a miss
        /// at 12.0 s blocks searches until 17.0 s.
        /// </summary>
        private static float _presetRetryAt;
        /// <summary>
        /// Same retry gate as _presetRetryAt, used by SoftParticleMaterial.
        /// </summary>
        private static float _materialRetryAt;
        private static Material _softParticleMaterial;
        private const float MissRetrySeconds = 5f;

        /// <summary>Shot-explosion energy shell radius.</summary>
        private const float ShotShellRadius = 0.7f;
        /// <summary>Energy shell particle lifetime.</summary>
        private const float ShellSeconds = 0.3f;

        /// <summary>
        /// Has no retry limit: every call asks BorrowedAssets again for as long as the cache is
        /// null.
        /// </summary>
        private static GameObject ExplosionPrefab()
        {
            if (_explosionPrefab == null) _explosionPrefab = BorrowedAssets.ExplosionEffectPrefab();
            return _explosionPrefab;
        }

        /// <summary>
        /// size picks the sound tier and is handed to the explosion component. playerDamage fills
        /// both the player and the enemy damage fields. forceMultiplier scales the preset's
        /// multiplier: a preset value of 1.5 with forceMultiplier 2 gives 3, and with no preset the
        /// result is 1 × 2 = 2.
        /// </summary>
        internal static void SpawnExplosion(Vector3 position, float size, int playerDamage, Enemy owner, float forceMultiplier = 1f)
        {
            // Any exception is caught and logged, so a failed explosion never reaches the caller.
            // Steps already done, such as sounds, shakes or the instantiated object, are not
            // undone.
            try
            {
                GameObject prefab = ExplosionPrefab();
                // Returns before the sounds and shakes, so a missing prefab produces nothing at
                // all.
                if (prefab == null) { ModLog.WarnOnce("shifter.explosionPrefab", "[Shifter] explosion prefab not found"); return; }

                ExplosionPreset preset = FindPreset();
                if (preset != null)
                {
                    // below size 0.5 the medium sounds, from 0.5 on the big ones
                    if (size < 0.5f)
                    {
                        // The ?. skips any sound entry the preset leaves null.
                        preset.explosionSoundMedium?.Play(position);
                        preset.explosionSoundMediumGlobal?.Play(position);
                    }
                    else
                    {
                        preset.explosionSoundBig?.Play(position);
                        preset.explosionSoundBigGlobal?.Play(position);
                    }
                }
                // Without a GameDirector instance the camera shakes are skipped, but the explosion
                // is still spawned.
                if (GameDirector.instance != null)
                {
                    // Both shakes are centred on the blast position.
                    GameDirector.instance.CameraImpact.ShakeDistance(8f, 6f, 12f, position, 0.2f);
                    GameDirector.instance.CameraShake.ShakeDistance(5f, 6f, 12f, position, 0.5f);
                }

                // The game's explosion prefab: force comes from the component, damage from its
                // hurt collider (enemies and player).
                GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
                // The result isn't null-checked. If the prefab lacks this component, the next line
                // throws into the catch after the instance already exists.
                ParticlePrefabExplosion explosion = instance.GetComponent<ParticlePrefabExplosion>();
                explosion.forceMultiplier = (preset != null ? preset.explosionForceMultiplier : 1f) * forceMultiplier;
                explosion.explosionSize = size;
                explosion.explosionDamage = playerDamage;
                // Enemies take the same damage as the player.
                explosion.explosionDamageEnemy = playerDamage;
                // Tags the hurt collider before the particles and light start.
                MarkOwner(explosion, owner);
                if (preset != null)
                {
                    // Preset colours replace the prefab's own light, fire and smoke colours.
                    // Without a preset, the prefab's colours stay.
                    explosion.lightColorOverTime = preset.lightColor;
                    // The module is a struct handle, so assigning to this local copy still writes
                    // into the particle system.
                    var fire = explosion.particleFire.colorOverLifetime;
                    fire.color = preset.explosionColors;
                    var smoke = explosion.particleSmoke.colorOverLifetime;
                    smoke.color = preset.smokeColors;
                }
                // Starts the fire and smoke and switches on the light after all settings are in
                // place.
                explosion.particleFire.Play();
                explosion.particleSmoke.Play();
                explosion.light.enabled = true;
            }
            catch (System.Exception e)
            {
                ModLog.Warn("[Shifter] explosion failed: " + e.Message);
            }
        }

        /// <summary>Tags the explosion's hurt collider with its Shifter owner (killer tracking).</summary>
        private static void MarkOwner(ParticlePrefabExplosion explosion, Enemy owner)
        {
            // With no owner or no hurt collider, the explosion is left untagged.
            if (owner == null || explosion.HurtCollider == null) return;
            ShifterHurtOwner marker = explosion.HurtCollider.gameObject.AddComponent<ShifterHurtOwner>();
            marker.Owner = owner;
        }

        /// <summary>Shot explosion: small blast sounds, a light camera impact, no player tumble,
        /// optional knockback, a green flash light with hidden fire and smoke, and an expanding
        /// energy shell.</summary>
        internal static void SpawnShotExplosion(Vector3 position, float size, int playerDamage, bool knockback, Enemy owner)
        {
            try
            {
                GameObject prefab = ExplosionPrefab();
                // Returns silently, unlike SpawnExplosion, which logs the missing prefab.
                if (prefab == null) return;
                ExplosionPreset preset = FindPreset();
                // the preset's small sounds
                if (preset != null)
                {
                    preset.explosionSoundSmall?.Play(position);
                    preset.explosionSoundSmallGlobal?.Play(position);
                }
                // Only the impact shake is used here, with smaller values than a full explosion
                // and no second shake.
                if (GameDirector.instance != null)
                    GameDirector.instance.CameraImpact.ShakeDistance(2f, 2f, 5f, position, 0.15f);

                GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
                ParticlePrefabExplosion explosion = instance.GetComponent<ParticlePrefabExplosion>();
                // With knockback false, the force is zero and the blast only damages.
                explosion.forceMultiplier = knockback ? 1f : 0f;
                explosion.explosionSize = size;
                explosion.explosionDamage = playerDamage;
                explosion.explosionDamageEnemy = playerDamage;
                MarkOwner(explosion, owner);
                // Zeroing tumble time, force, torque and hit force lets the shot damage the player
                // without knocking them over. This is skipped when there is no hurt collider.
                if (explosion.HurtCollider != null)
                {
                    explosion.HurtCollider.playerTumbleTime = 0f;
                    explosion.HurtCollider.playerTumbleForce = 0f;
                    explosion.HurtCollider.playerTumbleTorque = 0f;
                    explosion.HurtCollider.playerHitForce = 0f;
                }
                // light color over the explosion's lifetime
                Gradient lightColors = new Gradient();
                // The light starts white, turns green by 30% of its lifetime and ends at 40%
                // green. Its alpha goes from 1, to 0.8 at 40%, to 0 at the end.
                lightColors.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(EnergyColor, 0.3f), new GradientColorKey(EnergyColor * 0.4f, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
                explosion.lightColorOverTime = lightColors;
                explosion.light.enabled = true;
                // Only the fire and smoke renderers are disabled, so whatever they emit stays
                // invisible and only the light and the shell show.
                HideParticles(explosion.particleFire);
                HideParticles(explosion.particleSmoke);
                // The shell radius is fixed at ShotShellRadius whatever the explosion size.
                SpawnEnergyShell(position, ShotShellRadius);
            }
            catch (System.Exception e)
            {
                // Throttled with a 30-second value, because shots can fail repeatedly in a short
                // time.
                ModLog.WarnThrottled("shifter.shotExplosion", "[Shifter] shot explosion failed: " + e.Message, 30f);
            }
        }

        /// <summary>Hides a particle system's renderer.</summary>
        private static void HideParticles(ParticleSystem ps)
        {
            // Accepts a null system and a system without a renderer, and does nothing in either
            // case.
            var renderer = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
            if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// Expanding energy shell: a burst of billboards flying outward plus a single bright
        /// core billboard. Visuals only; shared soft-particle material.
        /// </summary>
        internal static void SpawnEnergyShell(Vector3 position, float radius)
        {
            // Unlike the wind and warp effects, the shell is skipped entirely rather than drawn
            // with the default material.
            Material material = SoftParticleMaterial();
            if (material == null) return;

            // wrapper object carries the shell and parents the core, destroyed after both finish
            GameObject wrapper = new GameObject("Shifter Energy Shell");
            wrapper.transform.position = position;

            ParticleSystem shell = wrapper.AddComponent<ParticleSystem>();
            // A new ParticleSystem may start playing as soon as it is added. It is stopped and
            // cleared first, because Unity refuses to change settings such as duration while a
            // system plays.
            shell.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var shellMain = shell.main;
            // The duration only needs to contain the burst at time 0.
            shellMain.duration = 0.2f;
            shellMain.loop = false;
            shellMain.playOnAwake = false;
            shellMain.startLifetime = ShellSeconds;
            // Speed is radius divided by lifetime, so particles travel about one radius. For
            // radius 0.7, that is 0.7 / 0.3 ≈ 2.33 m/s.
            shellMain.startSpeed = radius / ShellSeconds;
            // For radius 0.7 the start size is 0.245, which shrinks to 40% over the lifetime.
            shellMain.startSize = radius * 0.35f;
            shellMain.startColor = new Color(EnergyColor.r, EnergyColor.g, EnergyColor.b, 0.6f);
            shellMain.gravityModifier = 0f;
            shellMain.simulationSpace = ParticleSystemSimulationSpace.World;
            // The cap of 200 is above the burst of 160, so the whole burst is emitted.
            shellMain.maxParticles = 200;
            var emission = shell.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 160) });
            var shape = shell.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            // A thickness of 0 emits from the surface of the tiny sphere, so particles fly out
            // radially.
            shape.radiusThickness = 0f;
            var shellColor = shell.colorOverLifetime;
            shellColor.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(EnergyColor, 0.35f), new GradientColorKey(EnergyColor, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            shellColor.color = fade;
            var shellSize = shell.sizeOverLifetime;
            shellSize.enabled = true;
            shellSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f));
            var shellRenderer = wrapper.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial assigns the cached material itself, with no per-effect copy.
            shellRenderer.sharedMaterial = material;
            shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;

            GameObject coreObject = new GameObject("Core");
            // Passing false keeps the core's local position at zero, so the core sits exactly at
            // the wrapper's position.
            coreObject.transform.SetParent(wrapper.transform, false);
            ParticleSystem core = coreObject.AddComponent<ParticleSystem>();
            core.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var coreMain = core.main;
            coreMain.duration = 0.1f;
            coreMain.loop = false;
            coreMain.playOnAwake = false;
            coreMain.startLifetime = 0.18f;
            coreMain.startSpeed = 0f;
            // The core is much larger than the shell particles: 1.12 for radius 0.7.
            coreMain.startSize = radius * 1.6f;
            // The core colour is EnergyColor moved 60% of the way toward white.
            coreMain.startColor = Color.Lerp(EnergyColor, Color.white, 0.6f);
            coreMain.simulationSpace = ParticleSystemSimulationSpace.World;
            coreMain.maxParticles = 1;
            var coreEmission = core.emission;
            coreEmission.rateOverTime = 0f;
            coreEmission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 1) });
            var coreShape = core.shape;
            // With the shape disabled and a start speed of 0, the single core particle stays at
            // the origin.
            coreShape.enabled = false;
            var coreColor = core.colorOverLifetime;
            coreColor.enabled = true;
            Gradient coreFade = new Gradient();
            coreFade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            coreColor.color = coreFade;
            var coreSize = core.sizeOverLifetime;
            coreSize.enabled = true;
            coreSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var coreRenderer = coreObject.GetComponent<ParticleSystemRenderer>();
            coreRenderer.sharedMaterial = material;
            coreRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            coreRenderer.receiveShadows = false;

            // Play(true) also plays the child, so the core starts together with the shell.
            shell.Play(true);
            // The 0.8 s timer outlasts the shell's 0.3 s lifetime and the core's 0.18 s lifetime.
            Object.Destroy(wrapper, 0.8f);
        }

        /// <summary>
        /// Soft particle material shared by the effects, taken from the explosion prefab's fire
        /// renderer. A miss is retried every MissRetrySeconds and logged once.
        /// </summary>
        internal static Material SoftParticleMaterial()
        {
            if (_softParticleMaterial != null) return _softParticleMaterial;
            // Inside the retry window a miss returns null without searching.
            if (Time.realtimeSinceStartup < _materialRetryAt) return null;
            // The timer is set before the lookup, so any failure waits 5 s. After a success, the
            // cached value returns early and the timer no longer matters.
            _materialRetryAt = Time.realtimeSinceStartup + MissRetrySeconds;

            GameObject prefab = ExplosionPrefab();
            ParticlePrefabExplosion explosion = prefab != null ? prefab.GetComponent<ParticlePrefabExplosion>() : null;
            ParticleSystemRenderer fire = explosion != null && explosion.particleFire != null
                ? explosion.particleFire.GetComponent<ParticleSystemRenderer>()
                : null;
            // This is the prefab's own material asset, not a copy, so changes to it would also
            // show on the prefab's fire.
            _softParticleMaterial = fire != null ? fire.sharedMaterial : null;

            // A local copy for the logging lambda.
            Material found = _softParticleMaterial;
            if (found != null) ModLog.Debug(() => "[Shifter] soft particle material: " + found.name + " / " + found.shader.name);
            else ModLog.WarnOnce("shifter.softParticleMaterial", "[Shifter] soft particle material not found (effects drawn with the default material)");
            return _softParticleMaterial;
        }

        /// <summary>
        /// Busy-state glow: an emissive Standard-shader material, or a copy of the fallback
        /// when the Standard shader isn't found.
        /// </summary>
        internal static Material GlowMaterial(Color color, float intensity, Material fallback)
        {
            // When the shader isn't found, this stays null and the search repeats on every call.
            if (_standardShader == null) _standardShader = Shader.Find("Standard");
            // Each call creates a new Material, which belongs to the caller.
            Material result = _standardShader != null
                ? new Material(_standardShader)
                : (fallback != null ? new Material(fallback) : null);
            // Returns null when the Standard shader is missing and no fallback is given.
            if (result == null) return null;
            SetGlow(result, color, intensity);
            return result;
        }

        private static Shader _standardShader;

        internal static void SetGlow(Material m, Color color, float intensity)
        {
            // Each property is set only if the shader has it, since a copy of the fallback may
            // lack either one.
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_EmissionColor"))
            {
                // The keyword turns on the Standard shader's emission. GI flags of None keep the
                // emission out of global illumination, so it only brightens the material itself.
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                // Emission can exceed 1: EnergyColor × 2 gives (0.7, 2, 0.9).
                m.SetColor("_EmissionColor", color * intensity);
            }
        }

        /// <summary>
        /// Wind visuals: a cone of streaks blown down toward the floor, widened to cover the
        /// radius, and a delayed flat ring spreading out at floor level. Visuals only.
        /// </summary>
        internal static void SpawnWindGust(Vector3 origin, float floorDistance, float radius)
        {
            // Clamps the floor distance to at least 0.5, which keeps the angle and speed below
            // finite.
            float distance = Mathf.Max(0.5f, floorDistance);
            // Half-angle in degrees, clamped to 10–45. Radius 2 over distance 2 gives 45°. Radius
            // 1 over distance 4 gives about 14°.
            float coneAngle = Mathf.Clamp(Mathf.Atan2(radius, distance) * Mathf.Rad2Deg, 10f, 45f);
            // Speed is distance divided by the 0.2 s lifetime, so the fastest streaks reach the
            // floor. A distance of 3 gives 15 m/s.
            SpawnWindStreaks("Shifter Wind Down",
                origin, Quaternion.LookRotation(Vector3.down), distance / 0.2f, 0.2f,
                ParticleSystemShapeType.Cone, coneAngle, 0.3f, 0f, 80);
            // The ring sits 0.15 above the floor point.
            Vector3 floor = origin + Vector3.down * (distance - 0.15f);
            // The ring is turned 90° about X to lie flat. Its speed of radius × 2.5 / 0.5 makes
            // streaks spread about 2.5 radii: radius 2 gives 10 m/s. It is delayed 0.14 s after
            // the downward streaks.
            SpawnWindStreaks("Shifter Wind Ring",
                floor, Quaternion.Euler(90f, 0f, 0f), radius * 2.5f / 0.5f, 0.5f,
                ParticleSystemShapeType.Circle, 0f, 0.3f, 0.14f, 90);
        }

        /// <summary>One soft material burst of stretched wind streaks.</summary>
        private static void SpawnWindStreaks(string name, Vector3 position, Quaternion rotation, float speed, float lifetimeSeconds, ParticleSystemShapeType shapeType, float coneAngle, float shapeRadius, float delaySeconds, short count)
        {
            try
            {
                GameObject wrapper = new GameObject(name);
                wrapper.transform.SetPositionAndRotation(position, rotation);
                ParticleSystem ps = wrapper.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // The duration extends past delaySeconds so the delayed burst still falls inside
                // the system's run.
                main.duration = delaySeconds + 0.1f;
                main.loop = false;
                main.playOnAwake = false;
                // Lifetime and speed each vary randomly between 60–70% and 100% of the given
                // values.
                main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeSeconds * 0.6f, lifetimeSeconds);
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.7f, speed);
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.45f), new Color(0.75f, 0.85f, 0.9f, 0.3f));
                main.gravityModifier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // The cap equals the burst count, so the whole burst fits.
                main.maxParticles = count;
                // a single burst, no continuous emission
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(delaySeconds, count) });
                var shape = ps.shape;
                shape.shapeType = shapeType;
                // The angle only matters for the cone shape, and the ring passes 0.
                shape.angle = coneAngle;
                shape.radius = shapeRadius;
                var colorOverLifetime = ps.colorOverLifetime;
                colorOverLifetime.enabled = true;
                Gradient fade = new Gradient();
                fade.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
                colorOverLifetime.color = fade;
                var renderer = wrapper.GetComponent<ParticleSystemRenderer>();
                // Stretch mode lengthens each streak with its speed, so faster particles draw
                // longer lines.
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.05f;
                renderer.lengthScale = 2f;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Material material = SoftParticleMaterial();
                // With no material, the renderer keeps its default material.
                if (material != null) renderer.sharedMaterial = material;
                ps.Play();
                Object.Destroy(wrapper, 1.5f);
            }
            catch (System.Exception e)
            {
                ModLog.Warn("[Shifter] wind gust failed: " + e.Message);
            }
        }

        /// <summary>
        /// Warp visuals: a short green flash light plus a particle burst using the shared
        /// soft-particle material.
        /// </summary>
        internal static void SpawnWarpFlash(Vector3 position)
        {
            try
            {
                // The light starts at intensity 0, and WarpFlash drives it afterwards.
                GameObject flash = new GameObject("Shifter Warp Flash");
                flash.transform.position = position;
                Light light = flash.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = EnergyColor;
                light.range = 5f;
                light.intensity = 0f;
                ParticleSystem ps = flash.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.duration = 0.5f;
                main.loop = false;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
                main.startColor = new ParticleSystem.MinMaxGradient(Color.white, EnergyColor);
                main.gravityModifier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 60;
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                // A single burst of 40 particles stays under the cap of 60.
                emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 40) });
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.4f;
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Particles shrink to nothing by the end of their lifetime.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
                Material material = SoftParticleMaterial();
                if (material != null)
                    flash.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
                ps.Play();
                // WarpFlash is added last. It owns both the light animation and the destruction of
                // the flash object.
                flash.AddComponent<WarpFlash>().Light = light;
            }
            catch (System.Exception e)
            {
                ModLog.Warn("[Shifter] warp flash failed: " + e.Message);
            }
        }

        /// <summary>
        /// Animates the warp light from elapsed frame time and destroys its GameObject, including
        /// the particle system, when done.
        /// </summary>
        private sealed class WarpFlash : MonoBehaviour
        {
            private const float Seconds = 0.6f;
            private const float PeakIntensity = 4f;
            internal Light Light;
            private float _time;

            private void Update()
            {
                _time += Time.deltaTime;
                // t runs from 0 to 1 over 0.6 s and then stays at 1.
                float t = Mathf.Clamp01(_time / Seconds);
                // Intensity ramps up to 4 at t = 0.15 (0.09 s), then falls linearly to 0 at t = 1.
                // At 0.3 s, t = 0.5 and the intensity is 4 × (1 − 0.35 / 0.85) ≈ 2.35.
                if (Light != null) Light.intensity = PeakIntensity * (t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f);
                // Destruction at 0.9 s outlasts the longest particle lifetime of 0.6 s.
                if (_time >= Seconds + 0.3f) Destroy(gameObject);
            }
        }

        private static ExplosionPreset FindPreset()
        {
            if (_explosionPreset != null) return _explosionPreset;
            // Inside the retry window the cached null is returned as a miss.
            if (Time.realtimeSinceStartup < _presetRetryAt) return _explosionPreset; // null here = miss
            _presetRetryAt = Time.realtimeSinceStartup + MissRetrySeconds;
            // Records whether this is the first real search, before the flag is set.
            bool firstSearch = !_presetSearched;
            _presetSearched = true;
            // the game's grenade explosion preset, otherwise any loaded preset
            _explosionPreset = BorrowedAssets.GrenadeExplosionPreset();
            if (_explosionPreset == null)
            {
                // FindObjectsOfTypeAll also returns loaded assets that aren't in a scene. The
                // first non-null preset is taken.
                foreach (ExplosionPreset preset in Resources.FindObjectsOfTypeAll<ExplosionPreset>())
                {
                    if (preset != null) { _explosionPreset = preset; break; }
                }
            }
            if (_explosionPreset == null)
                ModLog.WarnOnce("shifter.explosionPreset", "[Shifter] explosion preset not found (tried Resources 'items/Item Grenade Explosive' and loaded presets): explosions have no sound");
            // Logs the result on the first search and on every later success. Later misses are not
            // logged here.
            if (firstSearch || _explosionPreset != null)
                ModLog.Debug(() => "[Shifter] explosion preset: " + (_explosionPreset != null ? _explosionPreset.name : "none (no sound)"));
            return _explosionPreset;
        }
    }
}
