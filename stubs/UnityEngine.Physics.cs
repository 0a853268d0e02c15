// Stand-in for UnityEngine's physics: colliders as world axis-aligned boxes, queries against
// them (rays, sphere casts, overlaps) with layer masks and trigger rules, ignored pairs,
// Rigidbody integration with gravity and a plain push-out from static colliders, and HingeJoint
// motors, limits and breaking. Stepped by PlayerLoop every 0.02 s.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        /// <summary>
        /// Only the built-in layers 0 to 5 have names here. Layers that a Unity project names in
        /// its settings, up to 31, are unknown, so NameToLayer gives -1 for them and GetMask leaves
        /// them out.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int i = NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The world box of the shape.</summary>
        public Bounds bounds => Physics.WorldBox(transform, LocalBox);

        internal abstract Bounds LocalBox { get; }

        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy && !gameObject.isAsset;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = new Vector3(0.1f, 0.1f, 0.1f);
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Bodies never sleep here, so this has nothing to wake; in Unity, slow bodies go to sleep
        /// and this call wakes them.
        /// </summary>
        public void WakeUp() { }

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>
        /// Velocity changes at once here, so reading linearVelocity right after the call already
        /// shows the force; Unity gathers forces and applies them only in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += mode switch
            {
                ForceMode.Force => force * (Time.fixedDeltaTime / Mathf.Max(mass, 1e-4f)),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / Mathf.Max(mass, 1e-4f),
                _ => force,
            };
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // A scalar inertia: the mean of the principal moments.
            float inertia = Mathf.Max((inertiaTensor.x + inertiaTensor.y + inertiaTensor.z) / 3f, 1e-4f);
            angularVelocity += mode switch
            {
                ForceMode.Force => torque * (Time.fixedDeltaTime / inertia),
                ForceMode.Acceleration => torque * Time.fixedDeltaTime,
                ForceMode.Impulse => torque / inertia,
                _ => torque,
            };
        }
    }

    public struct JointMotor
    {
        public float targetVelocity;
        public float force;
        public bool freeSpin;
    }

    public struct JointLimits
    {
        public float min;
        public float max;
    }

    public sealed class HingeJoint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.up;
        public bool useMotor { get; set; }
        public JointMotor motor { get; set; }
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        /// <summary>Degrees turned from where the joint was made.</summary>
        public float angle { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The step is hooked in only when some code first reaches a member of Physics
        /// (Collider.bounds does), because C# runs a static constructor only then. Until that
        /// happens, bodies here do not move at all, whereas Unity simulates from the start.
        /// </summary>
        static Physics() { PlayerLoop.PhysicsStep += Simulate; }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { _ignored.Add((a, b)); _ignored.Add((b, a)); }
            else { _ignored.Remove((a, b)); _ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => _ignored.Contains((a, b));

        /// <summary>The axis-aligned world box around a local box seen through a transform.</summary>
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds? box = null;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 w = t.TransformPoint(corner);
                if (box == null) box = new Bounds(w, Vector3.zero);
                else { Bounds b = box.Value; b.Encapsulate(w); box = b; }
            }
            return box.Value;
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        // Slab test of a ray against a box; a ray starting inside the box does not hit it.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo || o[i] > hi) return false;
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
            }
            if (axis < 0 || tmin > tmax || tmin < 0f || tmin > maxDistance) return false;
            distance = tmin;
            normal[axis] = sign;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.Length > 0 ? all.OrderBy(h => h.distance).First() : default;
            return all.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), results);

        // A sphere cast is a ray against each box grown by the radius.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds b = c.bounds;
                b.Expand(radius * 2f);
                if (!RayBox(origin, d, b, maxDistance, out float distance, out Vector3 normal)) continue;
                Vector3 centre = origin + d * distance;
                hits.Add(new RaycastHit { point = centre - normal * radius, normal = normal, distance = distance, collider = c });
            }
            return hits.ToArray();
        }

        private static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, q).Length > 0;

        /// <summary>
        /// Bodies are pushed only out of static or kinematic colliders, never out of one another,
        /// and no OnCollision or OnTrigger messages are sent; Unity resolves contacts between
        /// dynamic bodies and sends those messages. A body with a HingeJoint skips this integration
        /// and is moved by StepJoint alone.
        /// </summary>
        private static void Simulate()
        {
            float dt = Time.fixedDeltaTime;
            foreach (HingeJoint joint in Object.FindObjectsByType<HingeJoint>(FindObjectsSortMode.None))
                StepJoint(joint, dt);

            Collider[] statics = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.Live && !c.isTrigger && (c.attachedRigidbody == null || c.attachedRigidbody.isKinematic)).ToArray();
            foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (rb.isKinematic || rb.GetComponent<HingeJoint>() != null) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                rb.linearVelocity *= 1f / (1f + rb.linearDamping * dt);
                rb.position += rb.linearVelocity * dt;
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 1e-10f)
                    rb.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.rotation;
                rb.angularVelocity = w * (1f / (1f + rb.angularDamping * dt));
                PushOut(rb, statics);
            }
        }

        // The body's own boxes are pushed out of static boxes along the shallowest axis, and the
        // velocity into the surface is dropped; resting on a floor slows the body down.
        private static void PushOut(Rigidbody rb, Collider[] statics)
        {
            Collider[] own = rb.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).ToArray();
            foreach (Collider mine in own)
            {
                foreach (Collider other in statics)
                {
                    if (other.transform.IsChildOf(rb.transform) || GetIgnoreCollision(mine, other)) continue;
                    Bounds a = mine.bounds, b = other.bounds;
                    if (!a.Intersects(b)) continue;
                    Vector3 push = Vector3.zero;
                    float best = float.PositiveInfinity;
                    for (int i = 0; i < 3; i++)
                    {
                        float up = b.max[i] - a.min[i], down = a.max[i] - b.min[i];
                        if (up < best) { best = up; push = Vector3.zero; push[i] = up; }
                        if (down < best) { best = down; push = Vector3.zero; push[i] = -down; }
                    }
                    rb.position += push;
                    Vector3 n = push.normalized;
                    float into = Vector3.Dot(rb.linearVelocity, n);
                    if (into < 0f) rb.linearVelocity -= n * into;
                    if (n.y > 0.5f)
                    {
                        Vector3 v = rb.linearVelocity;
                        rb.linearVelocity = new Vector3(v.x * 0.8f, v.y, v.z * 0.8f);
                        rb.angularVelocity *= 0.8f;
                    }
                }
            }
        }

        // A motor turns the joint at its target speed, within its limits; zero thresholds break it.
        private static void StepJoint(HingeJoint joint, float dt)
        {
            // Only a joint whose two thresholds are both zero breaks, and it breaks at once;
            // finite nonzero thresholds are never weighed against any load. Unity breaks a joint
            // when the force or torque on it exceeds either threshold. The joint is also destroyed
            // before OnJointBreak goes out here, and the message carries 0 rather than the
            // breaking force.
            if (joint.breakForce == 0f && joint.breakTorque == 0f)
            {
                GameObject go = joint.gameObject;
                Object.DestroyImmediate(joint);
                foreach (MonoBehaviour mb in go.GetComponentsInParent<MonoBehaviour>())
                    mb.SendMessage("OnJointBreak", 0f);
                return;
            }
            Rigidbody body = joint.GetComponent<Rigidbody>();
            float target = joint.angle;
            // The motor reaches its target speed at once, because motor.force and freeSpin are not
            // read; Unity's motor can only apply up to its force.
            if (joint.useMotor) target += joint.motor.targetVelocity * dt;
            if (joint.useLimits) target = Mathf.Clamp(target, joint.limits.min, joint.limits.max);
            float delta = target - joint.angle;
            Vector3 axis = joint.transform.TransformDirection(joint.axis).normalized;
            if (body != null) body.angularVelocity = axis * (delta / dt * Mathf.Deg2Rad);
            if (Mathf.Abs(delta) < 1e-6f) return;
            Vector3 pivot = joint.transform.TransformPoint(joint.anchor);
            Quaternion turn = Quaternion.AngleAxis(delta, axis);
            Transform t = joint.transform;
            t.position = pivot + turn * (t.position - pivot);
            t.rotation = turn * t.rotation;
            joint.angle = target;
        }
    }
}
