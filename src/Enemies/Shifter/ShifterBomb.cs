/*
 * Simulates a thrown Shifter bomb that has no collider or rigidbody and is moved by hand in
 * Update. Launch builds the object with its look (copied grenade meshes, or a dark sphere when
 * none can be copied), a red point light and an optional looping 3D tick. Each frame gravity is
 * added and a sphere cast along the step finds surfaces, where the velocity is split into a damped
 * bounce and a slowed slide. When the fuse ends, Explode spawns the explosion, hides the bomb and
 * records the local player's health; half a second later Update calls onLocalHit if that health
 * dropped, then destroys the object.
 */
using System;
using System.Collections.Generic;
using RallaNix.Game;
using UnityEngine;

namespace RallaNix.Enemies.Shifter
{
    /// <summary>
    /// Embedded Shifter bomb. The grenade model is copied as sibling renderers
    /// so its internal spin animator never touches the bomb root.
    /// </summary>
    internal sealed class ShifterBomb : MonoBehaviour
    {
        /// <summary>
        /// Used for the sphere cast and for the stand-off from surfaces.
        /// </summary>
        private const float Radius = 0.1f;
        private const float Gravity = 9.8f;
        /// <summary>
        /// Applied once per contact: hitting a floor at 4 units/s leaves 1.4 units/s away from it,
        /// and 2 units/s along it becomes 1.4 units/s.
        /// </summary>
        private const float Bounce = 0.35f;
        private const float Friction = 0.7f;

        private Vector3 _velocity;
        private float _fuse;
        private float _age;
        private int _damage;
        private float _size;
        private float _force;
        private Transform _ignoreRoot;
        private Enemy _owner;
        private Light _light;
        private bool _done;
        private AudioSource _tick;
        private Action _onLocalHit;
        /// <summary>
        /// Local player's health at the explosion, or -1 when none could be read, which skips the
        /// hit check.
        /// </summary>
        private int _localHealthBefore = -1;
        private float _hitCheckTimer;
        private const float HitCheckSeconds = 0.5f;

        /// <summary>
        /// Creates the bomb already moving; a fuse of zero or less explodes on its first Update. No
        /// collider is added, so motion comes only from Update, and ignoreRoot is handed to every
        /// sphere cast.
        /// </summary>
        internal static ShifterBomb Launch(Vector3 position, Vector3 velocity, float fuseSeconds,
            int damage, float size, float force, Transform ignoreRoot, Enemy owner,
            AudioClip tick, Action onLocalHit)
        {
            GameObject go = new GameObject("Shifter Bomb");
            go.transform.position = position;
            ShifterBomb bomb = go.AddComponent<ShifterBomb>();
            bomb._velocity = velocity;
            bomb._fuse = fuseSeconds;
            bomb._damage = damage;
            bomb._size = size;
            bomb._force = force;
            bomb._ignoreRoot = ignoreRoot;
            bomb._owner = owner;
            bomb._onLocalHit = onLocalHit;
            bomb.BuildVisual();
            bomb.StartTick(tick);
            return bomb;
        }

        private void StartTick(AudioClip clip)
        {
            if (clip == null) return;
            _tick = gameObject.AddComponent<AudioSource>();
            _tick.clip = clip;
            _tick.loop = true;
            _tick.playOnAwake = false;
            _tick.spatialBlend = 1f;
            _tick.rolloffMode = AudioRolloffMode.Linear;
            _tick.minDistance = 2f;
            _tick.maxDistance = 20f;
            _tick.volume = 0.6f;
            _tick.Play();
        }

        private void BuildVisual()
        {
            if (!CopyGrenadeLook())
            {
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
                sphere.transform.SetParent(transform, false);
                // The sphere primitive has diameter 1, so a scale of 0.2 gives radius 0.1, the
                // same as Radius.
                sphere.transform.localScale = Vector3.one * 0.2f;
                Renderer renderer = sphere.GetComponent<Renderer>();
                Material material = ShifterEffects.GlowMaterial(
                    new Color(0.08f, 0.08f, 0.08f), 0f, renderer.sharedMaterial);
                if (material != null) renderer.material = material;
            }

            GameObject lightObject = new GameObject("Light");
            lightObject.transform.SetParent(transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Color.red;
            _light.range = 1.5f;
            _light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Rebuilds the cached grenade parts as children holding only a MeshFilter and MeshRenderer
        /// that share the grenade's mesh and materials, so no grenade script or animator comes
        /// along. Returns false when no parts are available or a step throws, and BuildVisual then
        /// adds the sphere.
        /// </summary>
        private bool CopyGrenadeLook()
        {
            try
            {
                List<LookPart> parts = GrenadeLook();
                if (parts == null) return false;
                foreach (LookPart part in parts)
                {
                    GameObject child = new GameObject(part.Name);
                    child.transform.SetParent(transform, false);
                    child.transform.localPosition = part.LocalPosition;
                    child.transform.localRotation = part.LocalRotation;
                    child.transform.localScale = part.LocalScale;
                    var filter = child.AddComponent<MeshFilter>();
                    filter.sharedMesh = part.Mesh;
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = part.Materials;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                return true;
            }
            catch (Exception ex)
            {
                ModLog.WarnThrottled("shifter.grenadeLook",
                    "[Shifter] grenade look copy failed: " + ex.Message, 30f);
                return false;
            }
        }

        /// <summary>
        /// Rejects the cache when any mesh or material has become a destroyed Unity object, which
        /// compares equal to null, or when the list is empty.
        /// </summary>
        private static bool LookIsValid(List<LookPart> parts)
        {
            foreach (LookPart part in parts)
            {
                if (part.Mesh == null) return false;
                foreach (Material material in part.Materials)
                    if (material == null) return false;
            }
            return parts.Count > 0;
        }
        private static List<LookPart> _lookParts;
        private static float _lookRetryAt;
        private const float LookRetrySeconds = 5f;

        private static List<LookPart> GrenadeLook()
        {
            if (_lookParts != null)
            {
                if (LookIsValid(_lookParts)) return _lookParts;
                _lookParts = null;
            }
            // The retry time is stamped before searching, so a cache invalidated 2 s after a
            // lookup leaves bombs on the fallback sphere for about 3 more seconds.
            if (Time.realtimeSinceStartup < _lookRetryAt) return null;
            _lookRetryAt = Time.realtimeSinceStartup + LookRetrySeconds;

            // The borrowed prefab is tried first; only if it yields no parts are all loaded
            // grenades scanned, inactive ones and assets included, and the first with parts is
            // kept.
            var assetGrenade =
                BorrowedAssets.GrenadePrefab()?.GetComponent<ItemGrenadeExplosive>();
            List<LookPart> result =
                assetGrenade != null ? BuildLook(assetGrenade) : null;
            if (result != null)
            {
                _lookParts = result;
                return result;
            }

            foreach (ItemGrenadeExplosive grenade in
                Resources.FindObjectsOfTypeAll<ItemGrenadeExplosive>())
            {
                if (grenade == null) continue;
                result = BuildLook(grenade);
                if (result != null)
                {
                    _lookParts = result;
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every MeshRenderer with a mesh under the grenade, inactive ones included:
        /// position in the root's local space, rotation relative to the root, scale as the
        /// renderer's world scale. Returns null rather than an empty list so callers treat it like
        /// a missing grenade.
        /// </summary>
        private static List<LookPart> BuildLook(ItemGrenadeExplosive grenade)
        {
            Transform root = grenade.transform;
            var parts = new List<LookPart>();
            foreach (MeshRenderer renderer in
                root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                parts.Add(new LookPart
                {
                    Name = renderer.name,
                    Mesh = filter.sharedMesh,
                    Materials = renderer.sharedMaterials,
                    LocalPosition = root.InverseTransformPoint(renderer.transform.position),
                    LocalRotation = Quaternion.Inverse(root.rotation)
                                    * renderer.transform.rotation,
                    LocalScale = renderer.transform.lossyScale,
                });
            }
            return parts.Count > 0 ? parts : null;
        }

        private void Update()
        {
            if (_done)
            {
                _hitCheckTimer -= Time.deltaTime;
                if (_hitCheckTimer > 0f) return;
                PlayerAvatar player = PlayerAvatar.instance;
                // Any drop of the local player's health within that half second counts as a hit;
                // nothing is checked when health was recorded as -1.
                if (_localHealthBefore >= 0 && player != null &&
                    player.playerHealth != null && player.playerHealth.health <
                        _localHealthBefore)
                    _onLocalHit?.Invoke();
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            _age += dt;
            if (_light != null)
            {
                // Blink rate goes from 4 at launch to 16 near the end. With fuse 3 and age 1.5, t
                // = 0.5 and rate = 10. Max(0.1, _fuse) avoids dividing by a zero fuse.
                float timeLeft = Mathf.Max(0.05f, _fuse - _age);
                float rate = Mathf.Lerp(16f, 4f, Mathf.Clamp01(timeLeft / Mathf.Max(0.1f, _fuse)));
                // The sign of the sine makes a square wave, so with rate 10 each bright or dim
                // phase lasts about 0.31 s.
                _light.intensity = Mathf.Sin(_age * rate) > 0f ? 2.5f : 0.2f;
            }
            if (_age >= _fuse)
            {
                Explode();
                return;
            }

            // Gravity is added before the step is taken, so this frame's move already uses it; at
            // dt 0.02 that adds 0.196 units/s downward.
            _velocity += Vector3.down * (Gravity * dt);
            Vector3 translation = _velocity * dt;
            float distance = translation.magnitude;
            if (distance > 0.00001f &&
                TryHit(transform.position, translation / distance, distance, out RaycastHit hit))
            {
                Vector3 normal = hit.normal;
                // Example: velocity (3, -4, 0) on a floor with normal (0, 1, 0) splits into normal
                // (0, -4, 0) and tangent (3, 0, 0), giving (2.1, 1.4, 0).
                Vector3 normalVelocity = Vector3.Project(_velocity, normal);
                Vector3 tangentVelocity = _velocity - normalVelocity;
                _velocity = tangentVelocity * Friction - normalVelocity * Bounce;
                // Parked Radius plus 0.01 out from the hit point along the normal, so the next
                // cast starts with the sphere clear of that surface; the rest of this frame's step
                // is dropped.
                transform.position = hit.point + normal * (Radius + 0.01f);
            }
            else
            {
                transform.position += translation;
            }
            transform.Rotate(_velocity * (dt * 200f), Space.World);
        }

        private bool TryHit(Vector3 from, Vector3 dir, float length, out RaycastHit nearest)
        {
            // ShifterPhysics.HitLayers excludes Unity's built-in Ignore Raycast layer.
            return ShifterPhysics.SphereCast(from, Radius, dir, length,
                ShifterPhysics.HitLayers, _ignoreRoot, false, true, out nearest);
        }

        /// <summary>
        /// Runs once: _done sends later frames to the hit-check branch. Health is read just before
        /// the explosion spawns, and is -1 with no local player, no health component, or a disabled
        /// player. Renderers, light and tick are switched off rather than destroying the object,
        /// which must live on for the check.
        /// </summary>
        private void Explode()
        {
            _done = true;
            PlayerAvatar player = PlayerAvatar.instance;
            _localHealthBefore = player != null && player.playerHealth != null && !player.isDisabled
                ? player.playerHealth.health
                : -1;
            _hitCheckTimer = HitCheckSeconds;
            ShifterEffects.SpawnExplosion(transform.position, _size, _damage, _owner, _force);
            if (_tick != null) _tick.Stop();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
                renderer.enabled = false;
            if (_light != null) _light.enabled = false;
        }

        private sealed class LookPart
        {
            internal Mesh Mesh;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
            internal string Name = "";
            internal Material[] Materials = Array.Empty<Material>();
        }
    }
}
