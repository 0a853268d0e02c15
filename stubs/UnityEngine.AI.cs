// Stand-in for UnityEngine.AI: the walkable area is the floor boxes the level declares
// (NavMesh.AddFloor). SamplePosition finds the nearest floor point within a distance;
// CalculatePath is complete when both ends are on the floor.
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

        private static bool Nearest(Vector3 p, out Vector3 best)
        {
            best = p;
            float bestDistance = float.PositiveInfinity;
            foreach (Bounds f in _floors)
            {
                Vector3 q = new Vector3(Mathf.Clamp(p.x, f.min.x, f.max.x), f.max.y, Mathf.Clamp(p.z, f.min.z, f.max.z));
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

        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            bool ok = Nearest(source, out Vector3 a) && (a - source).magnitude < 1f && OnFloor(target);
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            path.corners = ok ? new[] { a, target } : new Vector3[0];
            return ok;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3? _destination;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool hasPath => _destination.HasValue;
        public Vector3 destination { get => _destination ?? transform.position; set => SetDestination(value); }
        public Vector3 steeringTarget => _destination ?? transform.position;
        public Vector3 velocity { get; internal set; }

        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            return true;
        }

        public void ResetPath() => _destination = null;

        public bool Warp(Vector3 position)
        {
            transform.position = position;
            _destination = null;
            return true;
        }

        /// <summary>Moves towards the destination at its speed; the owner calls it each frame.</summary>
        internal void Advance(float dt)
        {
            velocity = Vector3.zero;
            if (!enabled || isStopped || !_destination.HasValue) return;
            Vector3 to = _destination.Value - transform.position;
            to.y = 0f;
            if (to.magnitude <= Mathf.Max(stoppingDistance, 0.05f)) return;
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
