// Stand-in for UnityEngine's physics (PhysicsModule): rigidbodies stepped on each fixed step,
// sphere colliders, overlap and ray queries, and OnCollisionEnter. No physics engine: plain
// integration and sphere contact tests. A body held by a HingeJoint follows its parent instead.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only VelocityChange exists here. Unity also defines Force, Acceleration and Impulse, which
    /// take mass or the time step into account.
    /// </summary>
    public enum ForceMode { VelocityChange }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64
    }

    public class Rigidbody : Component
    {
        internal int touching;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>
        /// Simulate never reads constraints or mass, so frozen axes still move. Unity's solver
        /// honours these constraint flags.
        /// </summary>
        public RigidbodyConstraints constraints { get; set; }
        public Quaternion rotation => transform.rotation;
        public Vector3 worldCenterOfMass => transform.position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>VelocityChange, the one mode the plugin uses, changes the velocity at once.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force;
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque;
    }

    /// <summary>
    /// Every collider in this stub is a sphere, with radius on the base class. In Unity, Collider
    /// is an abstract base and radius belongs to SphereCollider.
    /// </summary>
    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool enabled { get; set; } = true;
        internal float WorldRadius => radius * Mathf.Max(0.01f, transform.lossyScale.x);
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy && !gameObject.isPrefab;

        public Vector3 ClosestPoint(Vector3 position)
        {
            var center = transform.position;
            var d = position - center;
            float m = d.magnitude, r = WorldRadius;
            return m <= r ? position : center + d / m * r;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public class Collision
    {
        private readonly ContactPoint _contact;
        internal Collision(Collider other, Vector3 point) { transform = other.transform; _contact = new ContactPoint { point = point }; }
        public Transform transform { get; }
        /// <summary>
        /// The index is ignored and the single contact is always returned. Unity returns the
        /// index-th contact of the collision.
        /// </summary>
        public ContactPoint GetContact(int index) => _contact;
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public class HingeJoint : Component
    {
        public JointSpring spring { get; set; }
        public bool useMotor { get; set; }
        public bool useSpring { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is a fixed downward constant here. Unity's Physics.gravity is a settable
        /// Vector3.
        /// </summary>
        public const float Gravity = -9.81f;
        private static readonly HashSet<(int, int)> Contacts = new HashSet<(int, int)>();

        private static IEnumerable<Collider> Colliders(int layerMask) =>
            EngineLoop.objects.Where(g => g && g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.Live);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Colliders(layerMask).Where(c => Vector3.Distance(position, c.transform.position) <= radius + c.WorldRadius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = float.MaxValue;
            foreach (var c in Colliders(layerMask))
            {
                var oc = origin - c.transform.position;
                float b = Vector3.Dot(oc, dir), q = oc.sqrMagnitude - c.WorldRadius * c.WorldRadius, disc = b * b - q;
                if (disc < 0f) continue;
                float t = -b - Mathf.Sqrt(disc);
                // An origin inside a sphere gives a hit at distance 0. Unity's Raycast does not
                // detect colliders that contain the ray's origin.
                if (t < 0f) t = q <= 0f ? 0f : -b + Mathf.Sqrt(disc);
                if (t < 0f || t > maxDistance || t >= best) continue;
                best = t;
                hitInfo = new RaycastHit { distance = t };
            }
            return best < float.MaxValue;
        }

        private static bool Attached(Transform t, Transform root)
        {
            for (; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        /// <summary>One fixed step: integrate every free body, then report new contacts.</summary>
        internal static void Simulate(float dt)
        {
            var bodies = EngineLoop.objects.Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Rigidbody>()).Where(r => !r.destroyed).ToList();
            foreach (var rb in bodies)
            {
                if (rb.isKinematic || rb.GetComponent<HingeJoint>() != null) continue;
                var v = rb.linearVelocity;
                if (rb.useGravity) v += new Vector3(0f, Gravity * dt, 0f);
                v *= 1f / (1f + rb.linearDamping * dt);
                rb.linearVelocity = v;
                rb.transform.position += v * dt;
                var w = rb.angularVelocity * (1f / (1f + rb.angularDamping * dt));
                rb.angularVelocity = w;
                if (w.sqrMagnitude > 1e-8f)
                    rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.transform.rotation;
            }
            var all = Colliders(~0).ToList();
            var seen = new HashSet<(int, int)>();
            foreach (var rb in bodies)
            {
                rb.touching = 0;
                if (rb.isKinematic) continue;
                foreach (var own in rb.GetComponentsInChildren<Collider>(false).Where(c => c.Live))
                {
                    foreach (var other in all)
                    {
                        if (Attached(other.transform, rb.transform)) continue;
                        var delta = other.transform.position - own.transform.position;
                        if (delta.magnitude > own.WorldRadius + other.WorldRadius) continue;
                        rb.touching++;
                        var key = (rb.instanceId, other.instanceId);
                        seen.Add(key);
                        if (Contacts.Contains(key) || rb.linearVelocity.sqrMagnitude < 1e-6f) continue;
                        var point = own.transform.position + delta.normalized * own.WorldRadius;
                        EngineLoop.SendToObject(rb.gameObject, "OnCollisionEnter", new Collision(other, point));
                    }
                }
            }
            Contacts.Clear();
            Contacts.UnionWith(seen);
        }
    }
}
