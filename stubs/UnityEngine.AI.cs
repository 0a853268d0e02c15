// Stand-in for UnityEngine.AI: the walkable area is the floor boxes the level declares
// (NavMesh.AddFloor). SamplePosition finds the nearest floor point within a distance;
// CalculatePath is complete when both ends are on floors joined through touching floors, and goes
// through the middle of each shared edge; the agent walks those corners in turn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Floors as boxes: the walkable surface is each box's top face.
        private static readonly List<Bounds> _floors = new List<Bounds>();

        public static void AddFloor(Bounds floor) => _floors.Add(floor);
        public static void ClearFloors() => _floors.Clear();

        // The point of a floor's top face nearest to p.
        private static Vector3 Top(Bounds f, Vector3 p) =>
            new Vector3(Mathf.Clamp(p.x, f.min.x, f.max.x), f.max.y, Mathf.Clamp(p.z, f.min.z, f.max.z));

        private static bool Nearest(Vector3 p, out Vector3 best)
        {
            best = p;
            float bestDistance = float.PositiveInfinity;
            foreach (Bounds f in _floors)
            {
                Vector3 q = Top(f, p);
                float d = (q - p).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = q; }
            }
            return bestDistance < float.PositiveInfinity;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Nearest(sourcePosition, out Vector3 q) || (q - sourcePosition).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = q, distance = (q - sourcePosition).magnitude, hit = true };
            return true;
        }

        internal static bool OnFloor(Vector3 p) => Nearest(p, out Vector3 q) && (q - p).sqrMagnitude < 0.25f * 0.25f;

        // Floors whose top faces touch or overlap at the same height are joined; the shared part
        // of their tops is the portal. A touching pair gives a flat rectangle, a line on the floor.
        private const float Tolerance = 0.05f;

        private static bool Portal(Bounds a, Bounds b, out Bounds portal)
        {
            portal = default;
            if (Mathf.Abs(a.max.y - b.max.y) > Tolerance) return false;
            Vector3 min = new Vector3(Mathf.Max(a.min.x, b.min.x), a.max.y, Mathf.Max(a.min.z, b.min.z));
            Vector3 max = new Vector3(Mathf.Min(a.max.x, b.max.x), a.max.y, Mathf.Min(a.max.z, b.max.z));
            // Only a shared edge counts, not a shared corner point.
            if (min.x > max.x + Tolerance || min.z > max.z + Tolerance || (max.x - min.x) + (max.z - min.z) < 0.5f) return false;
            portal = new Bounds((min + max) * 0.5f, Vector3.Max(max - min, Vector3.zero));
            return true;
        }

        // The floors a point stands on: those as near to it as the nearest one (it may sit on an edge).
        private static List<int> Under(Vector3 p)
        {
            float Distance(Bounds f) => (Top(f, p) - p).magnitude;
            float best = _floors.Count > 0 ? _floors.Min(Distance) : 0f;
            return Enumerable.Range(0, _floors.Count).Where(i => Distance(_floors[i]) <= best + 0.01f).ToList();
        }

        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Nearest(source, out Vector3 a) || (a - source).magnitude >= 1f || !OnFloor(target)) return false;
            // Breadth first over the floors from those under the start to any under the target.
            List<int> from = Under(a), to = Under(target);
            var previous = new Dictionary<int, int>();
            var queue = new Queue<int>();
            foreach (int i in from) { previous[i] = -1; queue.Enqueue(i); }
            int end = -1;
            while (queue.Count > 0 && end < 0)
            {
                int i = queue.Dequeue();
                if (to.Contains(i)) { end = i; break; }
                for (int j = 0; j < _floors.Count; j++)
                    if (!previous.ContainsKey(j) && Portal(_floors[i], _floors[j], out _)) { previous[j] = i; queue.Enqueue(j); }
            }
            if (end < 0) return false;
            var chain = new List<int>();
            for (int i = end; i >= 0; i = previous[i]) chain.Insert(0, i);
            // Each portal's midpoint lies on both floors it joins, so every leg stays on one floor.
            var corners = new List<Vector3> { a };
            for (int k = 0; k + 1 < chain.Count; k++)
            {
                Portal(_floors[chain[k]], _floors[chain[k + 1]], out Bounds portal);
                corners.Add(portal.center);
            }
            corners.Add(target);
            path.corners = corners.ToArray();
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3? _destination;
        private Vector3[] _corners = new Vector3[0];
        private int _next;
        private bool _placed;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool hasPath => _next < _corners.Length;
        public Vector3 destination { get => _destination ?? transform.position; set => SetDestination(value); }
        public Vector3 steeringTarget => hasPath ? _corners[_next] : transform.position;
        public Vector3 velocity { get; internal set; }

        /// <summary>Paths from where it stands to the floor point nearest the target, as Unity's agent
        /// samples its destination; false, with no path, when the two are not joined.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!_placed) Place();
            _destination = target;
            var path = new NavMeshPath();
            bool ok = NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path);
            _corners = path.corners;
            _next = 1;
            return ok;
        }

        public void ResetPath()
        {
            _destination = null;
            _corners = new Vector3[0];
        }

        public bool Warp(Vector3 position)
        {
            transform.position = position;
            Place();
            ResetPath();
            return true;
        }

        // Unity's agent stands on the nearest navmesh point once placed (instantiated or warped) near it.
        private void Place()
        {
            _placed = true;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas)) transform.position = hit.position;
        }

        /// <summary>Walks its path's corners in turn at its speed; the owner calls it each frame.</summary>
        internal void Advance(float dt)
        {
            velocity = Vector3.zero;
            if (!_placed) Place();
            if (!enabled || isStopped || !hasPath) return;
            Vector3 to = _corners[_next] - transform.position;
            to.y = 0f;
            bool last = _next == _corners.Length - 1;
            if (to.magnitude <= (last ? Mathf.Max(stoppingDistance, 0.05f) : 0.05f))
            {
                // The last corner reached ends the path; a passed corner hands over to the next.
                _next++;
                if (last) return;
                to = _corners[_next] - transform.position;
                to.y = 0f;
            }
            Vector3 step = Vector3.ClampMagnitude(to, speed * dt);
            velocity = step / dt;
            Vector3 next = transform.position + step;
            if (NavMesh.SamplePosition(next, out NavMeshHit hit, 2f, NavMesh.AllAreas)) next.y = hit.position.y;
            transform.position = next;
            // It faces its way of travel by turning at angularSpeed, as Unity's agent does.
            if (step.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(step), angularSpeed * dt);
        }
    }
}
