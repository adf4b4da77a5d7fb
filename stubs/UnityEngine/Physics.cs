// Stand-in for the Unity engine: colliders, Rigidbody, LayerMask and Physics queries computed against the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicMaterialCombine frictionCombine, bounceCombine;
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table, whereas Unity reads them from the project's
            // layer settings. A layer named only in those settings gives -1 from NameToLayer and
            // an empty name here.
            string[] fixedNames =
            {
                "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
                "Player", "PhysGrabObject", "Enemy", "NavmeshOnly", "PlayerOnlyCollision", "RoomVolume", "Triggers", "StaticGrabObject",
                "PlayerVisuals", "CollisionCheck", "LightVolume", "PlayerTriggers", "EnemyTriggers"
            };
            for (int i = 0; i < 32; i++) Names[i] = i < fixedNames.Length ? fixedNames[i] : "";
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex => -1;
        public Vector2 textureCoord => Vector2.zero;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get; set; }
        public Rigidbody body => rigidbody;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public ContactPoint[] contacts => m_Contacts;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public int GetContacts(ContactPoint[] contacts) { int n = Math.Min(contacts.Length, m_Contacts.Length); Array.Copy(m_Contacts, contacts, n); return n; }
        public int GetContacts(List<ContactPoint> contacts) { contacts.Clear(); contacts.AddRange(m_Contacts); return m_Contacts.Length; }
    }

    // ---------------- colliders ----------------
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Unity's material getter returns a copy used by this collider alone. Here it returns the
        /// shared material itself, creating one when none is set, so edits reach every collider
        /// that shares it.
        /// </summary>
        public PhysicMaterial material { get => sharedMaterial ??= new PhysicMaterial(); set => sharedMaterial = value; }
        public bool providesContacts { get; set; }

        internal override void OnRegistered() { base.OnRegistered(); Physics.Colliders.Add(this); }
        internal override void OnUnregistered() { base.OnUnregistered(); Physics.Colliders.Remove(this); }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                    foreach (var c in t._gameObject._components)
                        if (c is Rigidbody rb && !rb._destroyed) return rb;
                return null;
            }
        }

        public Bounds bounds => WorldBounds();
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RayHit(ray.origin, ray.direction, maxDistance, out float t, out var n)) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }

        internal bool Usable => !_destroyed && enabled && _gameObject != null && _gameObject.activeInHierarchy;

        // Geometry in world space; Closest returns the point itself when it lies inside.
        internal abstract Vector3 Closest(Vector3 p);
        internal abstract Bounds WorldBounds();
        internal abstract bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal);

        // Sweeps a sphere of radius r along d; t = 0 when it overlaps at the start.
        internal virtual bool SphereHit(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f;
            for (int i = 0; i < 256; i++)
            {
                var p = o + d * t;
                var q = Closest(p);
                float dist = (p - q).magnitude - r;
                if (dist <= 1e-4f)
                {
                    point = q;
                    var n = p - q;
                    normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
                    return true;
                }
                t += dist;
                if (t > max) break;
            }
            point = normal = default; t = 0f;
            return false;
        }

        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float rad, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            var q0 = Physics.ClosestOnSegment(o, a, b);
            if ((o - q0).sqrMagnitude <= rad * rad) return false; // starts inside
            float best = float.PositiveInfinity;
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - rad * rad * baba;
                float h = B * B - A * C;
                if (A > 1e-9f && h >= 0f)
                {
                    float tt = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tt * bard;
                    if (tt >= 0f && y > 0f && y < baba) best = tt;
                }
            }
            foreach (var c in new[] { a, b })
            {
                var oc = o - c;
                float B2 = Vector3.Dot(d, oc), C2 = Vector3.Dot(oc, oc) - rad * rad, h2 = B2 * B2 - C2;
                if (h2 < 0f) continue;
                float tt = -B2 - (float)Math.Sqrt(h2);
                if (tt >= 0f && tt < best) best = tt;
            }
            if (best > max || float.IsInfinity(best)) return false;
            t = best;
            var p = o + d * t;
            normal = (p - Physics.ClosestOnSegment(p, a, b)).normalized;
            return true;
        }

        internal static Vector3 ClosestOnCapsule(Vector3 p, Vector3 a, Vector3 b, float rad)
        {
            var q = Physics.ClosestOnSegment(p, a, b);
            var v = p - q;
            return v.sqrMagnitude <= rad * rad ? p : q + v.normalized * rad;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal void World(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            var t = transform; var s = t.lossyScale;
            c = t.TransformPoint(center); r = t.rotation;
            h = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            World(out var c, out var r, out var h);
            var l = Quaternion.Inverse(r) * (p - c);
            var cl = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return cl == l ? p : c + r * cl;
        }
        internal override Bounds WorldBounds()
        {
            World(out var c, out var r, out var h);
            var ax = r * Vector3.right * h.x; var ay = r * Vector3.up * h.y; var az = r * Vector3.forward * h.z;
            var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, e * 2f);
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            World(out var c, out var r, out var h);
            var inv = Quaternion.Inverse(r);
            var lo = inv * (o - c); var ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > max) return false; // no hit, or the origin is inside
            var n = Vector3.zero; n[axis] = ld[axis] > 0 ? -1f : 1f;
            t = tmin; normal = r * n;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void World(out Vector3 c, out float r)
        {
            var t = transform; var s = t.lossyScale;
            c = t.TransformPoint(center);
            r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        internal override Vector3 Closest(Vector3 p) { World(out var c, out var r); return ClosestOnCapsule(p, c, c, r); }
        internal override Bounds WorldBounds() { World(out var c, out var r); return new Bounds(c, Vector3.one * (2f * r)); }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            World(out var c, out var r); return RayCapsule(o, d, c, c, r, max, out t, out normal);
        }
        internal override bool SphereHit(Vector3 o, Vector3 d, float rs, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            World(out var c, out var r);
            if ((o - c).magnitude <= r + rs) { t = 0f; point = Closest(o); normal = (o - c).sqrMagnitude > 1e-12f ? (o - c).normalized : -d; return true; }
            bool hit = RayCapsule(o, d, c, c, r + rs, max, out t, out normal);
            point = hit ? c + normal * r : default;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform; var s = t.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sa = Math.Abs(s[direction]);
            float so = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            r = Math.Abs(radius) * so;
            float half = Math.Max(0f, height * 0.5f * sa - r);
            var c = t.TransformPoint(center); var dir = t.rotation * axis;
            a = c - dir * half; b = c + dir * half;
        }
        internal override Vector3 Closest(Vector3 p) { World(out var a, out var b, out var r); return ClosestOnCapsule(p, a, b, r); }
        internal override Bounds WorldBounds()
        {
            World(out var a, out var b, out var r);
            var bo = new Bounds(a, Vector3.zero); bo.Encapsulate(b); bo.Expand(2f * r);
            return bo;
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            World(out var a, out var b, out var r); return RayCapsule(o, d, a, b, r, max, out t, out normal);
        }
        internal override bool SphereHit(Vector3 o, Vector3 d, float rs, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            World(out var a, out var b, out var r);
            var q = Physics.ClosestOnSegment(o, a, b);
            if ((o - q).magnitude <= r + rs) { t = 0f; point = Closest(o); normal = (o - q).sqrMagnitude > 1e-12f ? (o - q).normalized : -d; return true; }
            bool hit = RayCapsule(o, d, a, b, r + rs, max, out t, out normal);
            point = hit ? Physics.ClosestOnSegment(o + d * t, a, b) + normal * r : default;
            return hit;
        }
    }

    // ---------------- rigidbody ----------------
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDrag { get; set; } = 0.05f;
        public float angularDamping { get => angularDrag; set => angularDrag = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Interpolation and the collision detection mode are stored only. StepBody always splits
        /// the move into at most 16 sub-steps, whatever the mode.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;

        internal Vector3 _accel, _deltaV, _torqueAccel, _deltaW;
        internal bool _sleeping;
        internal HashSet<Collider> _contacts = new HashSet<Collider>();

        internal override void OnRegistered() { base.OnRegistered(); Physics.Bodies.Add(this); }
        internal override void OnUnregistered() { base.OnUnregistered(); Physics.Bodies.Remove(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            _sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: _accel += force / Math.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: _accel += force; break;
                case ForceMode.Impulse: _deltaV += force / Math.Max(mass, 1e-6f); break;
                default: _deltaV += force; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            _sleeping = false;
            switch (mode)
            {
                // Torque is divided by mass, not by the inertia tensor as in Unity, so
                // inertiaTensor does not change how fast a body spins here.
                case ForceMode.Force: _torqueAccel += torque / Math.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: _torqueAccel += torque; break;
                case ForceMode.Impulse: _deltaW += torque / Math.Max(mass, 1e-6f); break;
                default: _deltaW += torque; break;
            }
        }
        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var center = worldCenterOfMass;
            var origin = explosionPosition - Vector3.up * upwardsModifier;
            var dir = center - origin; float dist = dir.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((dist > 1e-5f ? dir / dist : Vector3.up) * explosionForce * scale, mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));
        /// <summary>
        /// The transform jumps at once, whereas Unity moves the body to the target during the next
        /// physics step rather than at the call.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void Sleep() { _sleeping = true; velocity = angularVelocity = Vector3.zero; }
        public void WakeUp() => _sleeping = false;
        public bool IsSleeping() => _sleeping;
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        /// <summary>
        /// Empty here, whereas Unity recomputes the tensor from the attached colliders. Nothing in
        /// this file reads inertiaTensor.
        /// </summary>
        public void ResetInertiaTensor() { }
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var b = Physics.BodyBounds(this, out bool any);
            return any ? b.ClosestPoint(position) : transform.position;
        }
    }

    /// <summary>
    /// Joint settings are stored only and Simulate never reads them. Connected bodies therefore
    /// move independently and never break apart, unlike Unity's joints.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
    }

    // ---------------- queries and simulation ----------------
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static bool autoSimulation { get; set; } = true;
        public static float defaultContactOffset { get; set; } = 0.01f;
        /// <summary>
        /// bounceThreshold and sleepThreshold are stored, but Simulate never reads them. A body
        /// sleeps here only after Sleep is called, while Unity puts slow bodies to sleep by itself.
        /// </summary>
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;

        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        private static readonly HashSet<(int, int)> IgnoredLayers = new HashSet<(int, int)>();

        internal static void ResetWorld()
        {
            Colliders.Clear(); Bodies.Clear(); Ignored.Clear(); IgnoredLayers.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        private static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Usable || (mask & (1 << c._gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) return false;
            return true;
        }

        // ---- rays ----
        private static List<RaycastHit> RayAll(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f || max < 0f) return hits;
            var d = dir / len;
            foreach (var c in Colliders.ToArray())
            {
                if (!Passes(c, mask, q)) continue;
                if (c.RayHit(o, d, max, out float t, out var n))
                    hits.Add(new RaycastHit { m_Collider = c, point = o + d * t, normal = n, distance = t });
            }
            return hits;
        }
        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }
        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- sphere casts (overlaps at the start are reported at distance 0 by the All/NonAlloc forms) ----
        private static List<RaycastHit> SphereAll(Vector3 o, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f || max < 0f) return hits;
            var d = dir / len;
            foreach (var c in Colliders.ToArray())
            {
                if (!Passes(c, mask, q)) continue;
                if (c.SphereHit(o, d, radius, max, out float t, out var p, out var n))
                    hits.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = t });
            }
            return hits;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SphereAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hits.RemoveAll(h => h.distance <= 0f);
            return Nearest(hits, out hitInfo);
        }
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SphereAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // A capsule cast is approximated by sphere casts from both ends and the middle.
        private static List<RaycastHit> CapsuleAll(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            foreach (var o in new[] { p1, (p1 + p2) * 0.5f, p2 })
                foreach (var h in SphereAll(o, radius, dir, max, mask, q))
                    if (!best.TryGetValue(h.collider, out var b) || h.distance < b.distance) best[h.collider] = h;
            return best.Values.ToList();
        }
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CapsuleAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hits.RemoveAll(h => h.distance <= 0f);
            return Nearest(hits, out hitInfo);
        }
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps ----
        private static List<Collider> OverlapWith(Func<Collider, bool> touches, int mask, QueryTriggerInteraction q)
        {
            var result = new List<Collider>();
            foreach (var c in Colliders.ToArray()) if (Passes(c, mask, q) && touches(c)) result.Add(c);
            return result;
        }
        private static bool SphereTouches(Collider c, Vector3 p, float r) => (c.Closest(p) - p).sqrMagnitude <= r * r;
        /// <summary>
        /// Overlap tests alternate closest-point projections between the collider and the shape for
        /// at most eight rounds. A touch that needs more rounds to show up goes unreported, where
        /// Unity tests overlap exactly.
        /// </summary>
        private static bool CapsuleTouches(Collider c, Vector3 a, Vector3 b, float r)
        {
            var s = (a + b) * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                var q = c.Closest(s);
                var ns = ClosestOnSegment(q, a, b);
                if ((q - ns).sqrMagnitude <= r * r) return true;
                if ((ns - s).sqrMagnitude < 1e-10f) break;
                s = ns;
            }
            return false;
        }
        private static bool BoxTouches(Collider c, Vector3 center, Vector3 half, Quaternion rot)
        {
            var inv = Quaternion.Inverse(rot);
            var p = center;
            for (int i = 0; i < 8; i++)
            {
                var q = c.Closest(p);
                var l = inv * (q - center);
                var cl = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                if ((cl - l).sqrMagnitude < 1e-8f) return true;
                var np = center + rot * cl;
                if ((np - p).sqrMagnitude < 1e-10f) break;
                p = np;
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapWith(c => SphereTouches(c, position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            FillColliders(OverlapWith(c => SphereTouches(c, position, radius), layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapWith(c => SphereTouches(c, position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapWith(c => CapsuleTouches(c, point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            FillColliders(OverlapWith(c => CapsuleTouches(c, point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapWith(c => CapsuleTouches(c, start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var rot = orientation.Equals(default(Quaternion)) ? Quaternion.identity : orientation;
            return OverlapWith(c => BoxTouches(c, center, halfExtents, rot), layerMask, queryTriggerInteraction).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction);
            return FillColliders(found.ToList(), results);
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;
        private static int FillColliders(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- ignore pairs ----
        private static (int, int) Key(Object a, Object b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) Ignored.Add(Key(collider1, collider2)); else Ignored.Remove(Key(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && Ignored.Contains(Key(collider1, collider2));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var k = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore) IgnoredLayers.Add(k); else IgnoredLayers.Remove(k);
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers.Contains(layer1 < layer2 ? (layer1, layer2) : (layer2, layer1));
        /// <summary>
        /// The body is empty because every query reads the transforms directly. Unity uses this
        /// call to push pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- simulation ----
        internal static Bounds BodyBounds(Rigidbody rb, out bool any)
        {
            any = false; var b = new Bounds();
            foreach (var c in OwnColliders(rb))
            {
                var cb = c.WorldBounds();
                if (!any) { b = cb; any = true; } else b.Encapsulate(cb);
            }
            return b;
        }
        private static IEnumerable<Collider> OwnColliders(Rigidbody rb)
        {
            foreach (var c in rb._gameObject.ComponentsInChildren(typeof(Collider), false))
            {
                var col = (Collider)c;
                if (col.Usable && !col.isTrigger && col.attachedRigidbody == rb) yield return col;
            }
        }

        // Velocity is the body's velocity into the surface when they met (Collision.relativeVelocity reports
        // this impact speed, without the sliding part).
        private struct Contact { public Collider Other; public Vector3 Normal, Point, Velocity; }

        // One fixed step: each non-kinematic body integrates forces, gravity and velocity, and is pushed out of
        // static colliders (colliders without a non-kinematic body) by their world bounds.
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            foreach (var rb in Bodies.ToArray())
            {
                if (rb._destroyed || rb._gameObject == null || !rb._gameObject.activeInHierarchy) continue;
                if (rb.isKinematic) { rb._accel = rb._deltaV = rb._torqueAccel = rb._deltaW = Vector3.zero; continue; }
                StepBody(rb, step);
            }
        }

        private static void StepBody(Rigidbody rb, float dt)
        {
            var v = rb.velocity + rb._accel * dt + rb._deltaV;
            var w = rb.angularVelocity + rb._torqueAccel * dt + rb._deltaW;
            rb._accel = rb._deltaV = rb._torqueAccel = rb._deltaW = Vector3.zero;
            if (rb._sleeping && v.sqrMagnitude < 1e-8f && w.sqrMagnitude < 1e-8f) return;
            rb._sleeping = false;
            if (rb.useGravity) v += gravity * dt;
            v *= 1f / (1f + rb.drag * dt);
            w *= 1f / (1f + rb.angularDrag * dt);
            if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
            var cons = rb.constraints;
            if ((cons & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((cons & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((cons & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((cons & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((cons & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((cons & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;

            var t = rb.transform;
            float wm = w.magnitude;
            if (wm > 1e-6f) t.rotation = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * t.rotation;

            var contacts = new List<Contact>();
            var own = OwnColliders(rb).ToList();
            if (own.Count == 0 || !rb.detectCollisions) { t.position += v * dt; }
            else
            {
                var statics = new List<Collider>();
                foreach (var c in Colliders)
                {
                    if (!c.Usable || c.isTrigger || own.Contains(c)) continue;
                    var other = c.attachedRigidbody;
                    // Only static and kinematic colliders block a moving body. Two non-kinematic
                    // bodies pass through each other here, whereas Unity makes them collide.
                    if (other != null && !other.isKinematic) continue;
                    if (other == rb) continue;
                    bool ignored = false;
                    foreach (var o in own)
                        if (Ignored.Contains(Key(o, c)) || IgnoredLayers.Contains(o._gameObject.layer < c._gameObject.layer ? (o._gameObject.layer, c._gameObject.layer) : (c._gameObject.layer, o._gameObject.layer))) { ignored = true; break; }
                    if (!ignored) statics.Add(c);
                }
                var body = BodyBounds(rb, out _);
                var delta = v * dt;
                float minExtent = Math.Max(0.01f, Math.Min(body.extents.x, Math.Min(body.extents.y, body.extents.z)));
                int steps = Math.Min(16, Math.Max(1, (int)Math.Ceiling(delta.magnitude / minExtent)));
                var offset = t.position - body.center;
                var center = body.center; var ext = body.extents;
                for (int s = 0; s < steps; s++)
                {
                    center += delta / steps;
                    foreach (var c in statics)
                    {
                        var sb = c.WorldBounds();
                        var bmin = center - ext; var bmax = center + ext; var smin = sb.min; var smax = sb.max;
                        float px = Math.Min(bmax.x - smin.x, smax.x - bmin.x);
                        float py = Math.Min(bmax.y - smin.y, smax.y - bmin.y);
                        float pz = Math.Min(bmax.z - smin.z, smax.z - bmin.z);
                        if (px <= 0f || py <= 0f || pz <= 0f) continue;
                        // Prefer resolving vertically for shallow contacts so bodies slide over seams.
                        var n = Vector3.zero; float depth;
                        if (py - 0.05f <= px && py - 0.05f <= pz) { n.y = center.y >= sb.center.y ? 1f : -1f; depth = py; }
                        else if (px <= pz) { n.x = center.x >= sb.center.x ? 1f : -1f; depth = px; }
                        else { n.z = center.z >= sb.center.z ? 1f : -1f; depth = pz; }
                        // The body is moved out by the full depth at once, without the
                        // maxDepenetrationVelocity limit that Unity applies. No bounce is added,
                        // since PhysicMaterial bounciness is never read.
                        center += n * depth;
                        float into = Vector3.Dot(v, n);
                        var before = v;
                        if (into < 0f) v -= n * into;
                        contacts.Add(new Contact { Other = c, Normal = n, Point = sb.ClosestPoint(center - n * ext[Math.Abs(n.x) > 0 ? 0 : Math.Abs(n.y) > 0 ? 1 : 2]), Velocity = n * Math.Min(0f, Vector3.Dot(before, n)) });
                    }
                    delta = v * dt;
                }
                t.position = center + offset;
                // Simple ground friction.
                foreach (var ct in contacts)
                    if (ct.Normal.y > 0.7f)
                    {
                        var h = new Vector3(v.x, 0, v.z);
                        // Friction uses a fixed 0.6 coefficient, and only on contacts whose normal
                        // points mostly up. The colliders' PhysicMaterial friction values, which
                        // Unity combines per contact, are ignored, and walls give no friction.
                        float hm = h.magnitude, dec = 0.6f * gravity.magnitude * dt;
                        h = hm <= dec ? Vector3.zero : h * ((hm - dec) / hm);
                        v = new Vector3(h.x, v.y, h.z);
                        w *= 0.98f;
                        break;
                    }
            }
            rb.velocity = v; rb.angularVelocity = w;
            ReportContacts(rb, own, contacts);
        }

        private static void ReportContacts(Rigidbody rb, List<Collider> own, List<Contact> contacts)
        {
            var now = new HashSet<Collider>();
            // Every report names the body's first own collider as thisCollider, even when another
            // of its colliders made the contact. Unity instead reports the collider that actually
            // touched.
            var ownCol = own.Count > 0 ? own[0] : null;
            foreach (var ct in contacts)
            {
                if (!now.Add(ct.Other)) continue;
                string msg = rb._contacts.Contains(ct.Other) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(rb, ownCol, ct.Other, msg, ct.Normal, ct.Point, ct.Velocity);
            }
            foreach (var old in rb._contacts)
                if (!now.Contains(old) && !old._destroyed) Send(rb, ownCol, old, "OnCollisionExit", Vector3.up, old.transform.position, Vector3.zero);
            rb._contacts = now;
        }

        private static void Send(Rigidbody rb, Collider ownCol, Collider other, string msg, Vector3 normal, Vector3 point, Vector3 vel)
        {
            var toBody = new Collision { collider = other, rigidbody = other.attachedRigidbody, relativeVelocity = -vel, impulse = normal * (rb.mass * Math.Max(0f, -Vector3.Dot(vel, normal))) };
            toBody.m_Contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = ownCol, otherCollider = other } };
            var toOther = new Collision { collider = ownCol, rigidbody = rb, relativeVelocity = vel, impulse = -toBody.impulse };
            toOther.m_Contacts = new[] { new ContactPoint { point = point, normal = -normal, thisCollider = other, otherCollider = ownCol } };
            foreach (var c in rb._gameObject._components.ToArray()) if (!c._destroyed) EngineLoop.CallWith(c, msg, toBody);
            if (!other._destroyed && other._gameObject.activeInHierarchy)
                foreach (var c in other._gameObject._components.ToArray()) if (!c._destroyed) EngineLoop.CallWith(c, msg, toOther);
        }
    }
}
