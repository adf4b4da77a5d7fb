// Stand-in for the Unity engine: UnityEngine.AI (NavMesh made of the tops of floor boxes, straight paths, NavMeshAgent).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] _corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])_corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, n);
            return n;
        }
        public void ClearCorners() { _corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<BoxCollider> Surfaces = new List<BoxCollider>();
        private const float OnMeshTolerance = 0.6f;

        // Host-facing: the top of this box is walkable.
        public static void AddSurface(BoxCollider box) { if (box != null && !Surfaces.Contains(box)) Surfaces.Add(box); }
        public static void ClearSurfaces() => Surfaces.Clear();

        // Nearest point on any surface top (the box's world bounds) to p.
        private static bool Nearest(Vector3 p, out Vector3 best, out float bestDist)
        {
            best = p; bestDist = float.PositiveInfinity;
            foreach (var box in Surfaces)
            {
                if (Object.IsNull(box) || !box.gameObject.activeInHierarchy || !box.enabled) continue;
                var b = box.bounds; var mn = b.min; var mx = b.max;
                var q = new Vector3(Mathf.Clamp(p.x, mn.x, mx.x), mx.y, Mathf.Clamp(p.z, mn.z, mx.z));
                float d = (q - p).magnitude;
                if (d < bestDist) { bestDist = d; best = q; }
            }
            return !float.IsInfinity(bestDist);
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            // The areaMask argument is ignored here, so every surface counts, while Unity filters
            // by area.
            if (!Nearest(sourcePosition, out var q, out float d) || d > maxDistance) return false;
            hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, mask = 1, hit = true };
            return true;
        }

        private static bool OnMesh(Vector3 p, out Vector3 q) => Nearest(p, out q, out float d) && d <= OnMeshTolerance;

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!OnMesh(sourcePosition, out var start)) return false;
            if (OnMesh(targetPosition, out var end))
            {
                // The path always has just two corners joined by a straight line. Unity returns a
                // polyline of corners that goes around gaps between surfaces.
                path._corners = new[] { start, end };
                path.status = NavMeshPathStatus.PathComplete;
            }
            else
            {
                Nearest(targetPosition, out end, out _);
                path._corners = new[] { start, end };
                path.status = NavMeshPathStatus.PathPartial;
            }
            return true;
        }

        // True when the straight line from source to target leaves the walkable surface; hit is the last point on it.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!OnMesh(sourcePosition, out var last)) { hit = new NavMeshHit { position = sourcePosition, hit = true }; return true; }
            var start = last;
            var flat = new Vector3(targetPosition.x - start.x, 0, targetPosition.z - start.z);
            float len = flat.magnitude; int n = Math.Max(1, (int)Math.Ceiling(len / 0.1f));
            for (int i = 1; i <= n; i++)
            {
                var p = start + flat * ((float)i / n);
                p.y = last.y;
                if (!Nearest(p, out var q, out float d) || new Vector2(q.x - p.x, q.z - p.z).magnitude > 0.01f || Math.Abs(q.y - last.y) > 0.5f)
                {
                    hit = new NavMeshHit { position = last, normal = -flat.normalized, distance = (last - sourcePosition).magnitude, mask = 1, hit = true };
                    return true;
                }
                last = q;
            }
            hit = new NavMeshHit { position = last, distance = (last - sourcePosition).magnitude, mask = 1 };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!OnMesh(sourcePosition, out var q)) return false;
            float best = float.PositiveInfinity; Vector3 bestP = q, bestN = Vector3.zero;
            foreach (var box in Surfaces)
            {
                if (Object.IsNull(box) || !box.gameObject.activeInHierarchy) continue;
                var b = box.bounds; var mn = b.min; var mx = b.max;
                if (q.x < mn.x - 0.01f || q.x > mx.x + 0.01f || q.z < mn.z - 0.01f || q.z > mx.z + 0.01f) continue;
                void Try(float d, Vector3 p, Vector3 n) { if (d < best) { best = d; bestP = p; bestN = n; } }
                Try(q.x - mn.x, new Vector3(mn.x, mx.y, q.z), Vector3.left);
                Try(mx.x - q.x, new Vector3(mx.x, mx.y, q.z), Vector3.right);
                Try(q.z - mn.z, new Vector3(q.x, mx.y, mn.z), Vector3.back);
                Try(mx.z - q.z, new Vector3(q.x, mx.y, mx.z), Vector3.forward);
            }
            hit = new NavMeshHit { position = bestP, normal = bestN, distance = best, mask = 1, hit = true };
            return true;
        }

        /// <summary>
        /// Only "Walkable" is known here. Unity also gives indexes for its other built-in areas,
        /// such as 1 for "Not Walkable" and 2 for "Jump", where this returns -1.
        /// </summary>
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : -1;
    }

    public class NavMeshAgent : Behaviour
    {
        private NavMeshPath _path = new NavMeshPath();
        private bool _hasPath;
        private Vector3 _destination;
        private Vector3 _velocity;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        /// <summary>
        /// This is always false because paths here are made at once in SetDestination. In Unity it
        /// can be true for some frames while a path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => _hasPath;
        public bool isPathStale => false;
        public bool isOnOffMeshLink => false;
        public NavMeshPathStatus pathStatus => _hasPath ? _path.status : NavMeshPathStatus.PathInvalid;
        public Vector3 destination { get => _hasPath ? _destination : transform.position; set => SetDestination(value); }
        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 desiredVelocity => _hasPath && !isStopped ? Flat(_destination - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { if (updatePosition) transform.position = value; } }
        public Vector3 steeringTarget => _hasPath ? _destination : transform.position;
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position - Vector3.up * baseOffset, out _, 0.6f, areaMask);
        public float remainingDistance => _hasPath ? Flat(_destination - transform.position).magnitude : 0f;
        public NavMeshPath path
        {
            get { var p = new NavMeshPath { _corners = _hasPath ? new[] { transform.position, _destination } : new Vector3[0] }; p.status = pathStatus; return p; }
            set => SetPath(value);
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!enabled || !isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            var p = new NavMeshPath();
            // The path is computed synchronously within the call, where Unity may finish it over
            // later frames.
            if (!NavMesh.CalculatePath(transform.position - Vector3.up * baseOffset, target, areaMask, p)) { _hasPath = false; return false; }
            return SetPath(p);
        }
        public bool SetPath(NavMeshPath p)
        {
            if (p == null || p._corners.Length == 0 || p.status == NavMeshPathStatus.PathInvalid) { _hasPath = false; return false; }
            _path = p; _destination = p._corners[p._corners.Length - 1]; _hasPath = true;
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) =>
            NavMesh.CalculatePath(transform.position - Vector3.up * baseOffset, targetPosition, areaMask, p);
        public void ResetPath() { _hasPath = false; _path = new NavMeshPath(); }
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, 1f, areaMask)) return false;
            transform.position = hit.position + Vector3.up * baseOffset;
            ResetPath(); _velocity = Vector3.zero;
            return true;
        }
        public void Move(Vector3 offset)
        {
            var p = transform.position + offset;
            if (NavMesh.SamplePosition(p - Vector3.up * baseOffset, out var hit, 1f, areaMask)) p = hit.position + Vector3.up * baseOffset;
            transform.position = p;
        }
        public void Stop() => isStopped = true;
        public void Resume() => isStopped = false;
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) => NavMesh.Raycast(transform.position - Vector3.up * baseOffset, targetPosition, out hit, areaMask);
        public bool FindClosestEdge(out NavMeshHit hit) => NavMesh.FindClosestEdge(transform.position - Vector3.up * baseOffset, out hit, areaMask);
        /// <summary>
        /// This samples only the agent's own position. Unity's method samples points along the
        /// current path up to maxDistance.
        /// </summary>
        public bool SamplePathPosition(int mask, float maxDistance, out NavMeshHit hit) =>
            NavMesh.SamplePosition(transform.position, out hit, maxDistance, mask);

        // Walks straight toward the destination at speed (accelerating), on the surface height.
        private void Update()
        {
            // The agent walks straight at the final destination. It ignores intermediate corners,
            // obstacles and other agents, all of which Unity's agent steers around.
            if (!_hasPath || isStopped) { _velocity = Vector3.MoveTowards(_velocity, Vector3.zero, acceleration * Time.deltaTime); return; }
            var pos = transform.position;
            var to = Flat(_destination - pos);
            float dist = to.magnitude;
            if (dist <= Math.Max(stoppingDistance, 0.01f))
            {
                _velocity = Vector3.zero;
                if (stoppingDistance <= 0.01f) { if (updatePosition) transform.position = _destination + Vector3.up * baseOffset; }
                return;
            }
            var dir = to / dist;
            float sp = Mathf.MoveTowards(_velocity.magnitude, speed, acceleration * Time.deltaTime);
            if (autoBraking && acceleration > 0f) sp = Math.Min(sp, (float)Math.Sqrt(2f * acceleration * dist));
            float stepLen = Math.Min(sp * Time.deltaTime, dist);
            _velocity = dir * sp;
            if (updatePosition)
            {
                var next = pos + dir * stepLen;
                if (NavMesh.SamplePosition(next - Vector3.up * baseOffset, out var hit, 1f, areaMask)) next.y = hit.position.y + baseOffset;
                transform.position = next;
            }
            if (updateRotation && angularSpeed > 0f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), angularSpeed * Time.deltaTime);
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }
}
