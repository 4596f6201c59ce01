// Stand-in for Unity's physics: colliders, rigidbodies and joints, queries computed from the
// colliders in the scene, and a plain dynamics step for rigidbodies (gravity, drag, resting
// contact with scenery, sleeping). Joints are kept as data only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Colliders and rigidbodies add themselves to the lists in Physics when attached and drop out
    /// when gone. Each step moves awake, non-kinematic bodies and pushes them out of the scenery.
    /// Queries test every collider through numeric distance searches over its cached world shape
    /// rather than exact intersection formulas.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0 }
    public enum CollisionDetectionMode { Discrete = 0 }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    // A collider in world space: a core (point, segment or solid box) grown by a radius.
    internal struct Shape
    {
        internal bool box;
        internal Vector3 a, b, center, half;
        internal Quaternion rot;
        internal float radius, reach;

        internal Vector3 Closest(Vector3 p)
        {
            if (!box)
            {
                Vector3 ab = b - a;
                float len = ab.sqrMagnitude;
                float t = len < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
                return a + ab * t;
            }
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return center + rot * l;
        }

        // Distance from p to the surface; 0 or less inside.
        internal float Gap(Vector3 p) { return (p - Closest(p)).magnitude - radius; }

        // How deep a sphere at p of radius r sits in the shape, and which way it leaves.
        internal float Depth(Vector3 p, float r, out Vector3 normal)
        {
            Vector3 q = Closest(p), d = p - q;
            float m = d.magnitude;
            if (m > 1e-6f) { normal = d / m; return r + radius - m; }
            float inside = 0f;
            normal = box ? Face(p, out inside) : Vector3.up;
            return r + radius + inside;
        }

        // The face of the box nearest to p, and how far p lies inside it.
        internal Vector3 Face(Vector3 p, out float inside)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            int axis = 0;
            inside = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float d = half[i] - Mathf.Abs(l[i]);
                if (d < inside) { inside = d; axis = i; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = l[axis] < 0f ? -1f : 1f;
            return rot * n;
        }

        internal Vector3 Normal(Vector3 p)
        {
            Vector3 d = p - Closest(p);
            return d.sqrMagnitude > 1e-10f ? d.normalized : box ? Face(p, out float _) : Vector3.up;
        }

        internal Vector3 Mid { get { return box ? center : (a + b) * 0.5f; } }
    }

    public abstract class Collider : Component
    {
        Shape shape;
        int shapeT = -1, shapeV = -1;
        internal int version;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        public Bounds bounds
        {
            get
            {
                Shape s = World();
                var bb = new Bounds(s.box ? s.center : s.a, Vector3.zero);
                if (s.box)
                {
                    Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, s.rot, Vector3.one);
                    bb.extents = new Vector3(
                        Mathf.Abs(m.m00) * s.half.x + Mathf.Abs(m.m01) * s.half.y + Mathf.Abs(m.m02) * s.half.z,
                        Mathf.Abs(m.m10) * s.half.x + Mathf.Abs(m.m11) * s.half.y + Mathf.Abs(m.m12) * s.half.z,
                        Mathf.Abs(m.m20) * s.half.x + Mathf.Abs(m.m21) * s.half.y + Mathf.Abs(m.m22) * s.half.z);
                }
                else
                {
                    bb.Encapsulate(s.b);
                    bb.extents += Vector3.one * s.radius;
                }
                return bb;
            }
        }

        internal override void Attached() { Physics.colliders.Add(this); }

        internal override void Gone()
        {
            Physics.colliders.Remove(this);
            base.Gone();
        }

        // Enabled, on an active object: what queries and contacts see.
        internal bool Live { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }

        internal Shape World()
        {
            if (shapeT == transform.version && shapeV == version) return shape;
            shape = Compute();
            shape.reach = (shape.box ? shape.half.magnitude : (shape.b - shape.a).magnitude * 0.5f) + shape.radius;
            shapeT = transform.version;
            shapeV = version;
            return shape;
        }

        internal abstract Shape Compute();

        internal static float MaxAbs(float x, float y) { return Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)); }
    }

    public sealed class BoxCollider : Collider
    {
        Vector3 c, s = Vector3.one;

        public Vector3 center { get { return c; } set { c = value; version++; } }
        public Vector3 size { get { return s; } set { s = value; version++; } }

        internal override Shape Compute()
        {
            Vector3 ls = transform.lossyScale;
            return new Shape
            {
                box = true, center = transform.TransformPoint(c), rot = transform.rotation,
                half = new Vector3(Mathf.Abs(s.x * ls.x), Mathf.Abs(s.y * ls.y), Mathf.Abs(s.z * ls.z)) * 0.5f
            };
        }
    }

    public sealed class SphereCollider : Collider
    {
        float r = 0.5f;

        public float radius { get { return r; } set { r = value; version++; } }

        internal override Shape Compute()
        {
            Vector3 ls = transform.lossyScale, p = transform.position;
            return new Shape { a = p, b = p, radius = r * Mathf.Max(Mathf.Abs(ls.z), MaxAbs(ls.x, ls.y)) };
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        float r = 0.5f, h = 2f;
        int dir = 1;

        public float radius { get { return r; } set { r = value; version++; } }
        public float height { get { return h; } set { h = value; version++; } }
        public int direction { get { return dir; } set { dir = value; version++; } }

        internal override Shape Compute()
        {
            Vector3 ls = transform.lossyScale, axis = Vector3.zero;
            axis[dir] = 1f;
            float along = Mathf.Abs(ls[dir]), across = MaxAbs(ls[(dir + 1) % 3], ls[(dir + 2) % 3]);
            float radius = r * across, half = Mathf.Max(0f, h * along * 0.5f - radius);
            Vector3 mid = transform.position, w = transform.rotation * axis;
            return new Shape { a = mid - w * half, b = mid + w * half, radius = radius };
        }
    }

    public sealed class Rigidbody : Component
    {
        Vector3 v, w;
        Vector3? movePos;
        Quaternion? moveRot;
        bool kinematic, asleep;
        int still;

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public bool isKinematic
        {
            get { return kinematic; }
            set { kinematic = value; if (value) { v = w = Vector3.zero; } else WakeUp(); }
        }

        public Vector3 velocity { get { return v; } set { v = value; WakeUp(); } }
        public Vector3 angularVelocity { get { return w; } set { w = value; WakeUp(); } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // The move is carried out by the next physics step.
        public void MovePosition(Vector3 p) { movePos = p; }
        public void MoveRotation(Quaternion r) { moveRot = r; }

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            float m = Mathf.Max(1e-6f, mass), dt = Time.fixedDeltaTime;
            // Velocity changes at once here, with Force and Acceleration scaled by one fixed time
            // step. Unity gathers forces and applies them during the next simulation step, so
            // velocity read right after this call differs from Unity's.
            v += mode == ForceMode.Force ? f * dt / m : mode == ForceMode.Acceleration ? f * dt : mode == ForceMode.Impulse ? f / m : f;
            WakeUp();
        }

        public bool IsSleeping() { return asleep; }
        public void WakeUp() { asleep = false; still = 0; }

        internal override void Attached() { Physics.bodies.Add(this); }

        internal override void Gone()
        {
            Physics.bodies.Remove(this);
            base.Gone();
        }

        internal void Step(float dt, List<Collider> scenery)
        {
            if (movePos.HasValue) { transform.position = movePos.Value; movePos = null; }
            if (moveRot.HasValue) { transform.rotation = moveRot.Value; moveRot = null; }
            if (kinematic || asleep || !gameObject.activeInHierarchy) return;
            if (useGravity) v += Physics.gravity * dt;
            v *= Mathf.Clamp01(1f - drag * dt);
            w = Vector3.ClampMagnitude(w * Mathf.Clamp01(1f - angularDrag * dt), maxAngularVelocity);
            transform.position += v * dt;
            if (w.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * transform.rotation;
            if (detectCollisions) Collide(scenery, dt);
            // Bodies that stay calm for a few steps go to sleep.
            still = 0.5f * (v.sqrMagnitude + w.sqrMagnitude) < sleepThreshold ? still + 1 : 0;
            if (still >= 10) { asleep = true; v = w = Vector3.zero; }
        }

        // Pushes the body out of the scenery it overlaps and takes away the speed into it.
        void Collide(List<Collider> scenery, float dt)
        {
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                if (!own.Live || own.isTrigger || own.attachedRigidbody != this) continue;
                foreach (Collider other in scenery)
                {
                    if (!Physics.Touches(own, other)) continue;
                    Vector3 n;
                    float depth = Physics.Depth(own, other, out n);
                    if (depth <= 0f) continue;
                    // The whole overlap is removed in one move and maxDepenetrationVelocity is
                    // ignored. In Unity that property caps how fast a body is pushed out of an
                    // overlap.
                    transform.position += n * depth;
                    float into = Vector3.Dot(v, n);
                    if (into < 0f) v -= n * into;
                    // Friction: sliding and spinning die down while the contact lasts.
                    Vector3 slide = v - n * Vector3.Dot(v, n);
                    v -= slide * Mathf.Clamp01(6f * dt);
                    w *= 1f - Mathf.Clamp01(6f * dt);
                }
            }
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; }
        public bool enablePreprocessing { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public sealed class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; }
        public float projectionAngle { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    public static class Physics
    {
        // Shapes closer than this touch: the searches below work in floats.
        const float Touch = 1e-4f;
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<long> ignored = new HashSet<long>();
        static readonly bool[] layerIgnore = new bool[32 * 32];

        /// <summary>
        /// Fixed at (0, -9.81, 0) in this stub with no setter, unlike Unity, where Physics.gravity
        /// can be assigned.
        /// </summary>
        public static Vector3 gravity { get { return new Vector3(0f, -9.81f, 0f); } }

        internal static void Reset()
        {
            ignored.Clear();
            Array.Clear(layerIgnore, 0, layerIgnore.Length);
        }

        static long Pair(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) ^ (uint)y : (y << 32) ^ (uint)x;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (!a || !b) return;
            if (ignore) ignored.Add(Pair(a, b));
            else ignored.Remove(Pair(a, b));
        }

        /// <summary>
        /// Nothing in this stub sets layerIgnore; Reset only clears it, so every layer pair
        /// collides. In Unity, IgnoreLayerCollision can switch pairs off.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int a, int b) { return layerIgnore[a * 32 + b]; }

        // ---------------------------------------------------------------- dynamics

        internal static void Step(float dt)
        {
            // Scenery: colliders without a body, or on a kinematic body that detects collisions.
            var scenery = colliders.Where(c => c.Live && !c.isTrigger && IsStatic(c.attachedRigidbody)).ToList();
            // Dynamic bodies meet only scenery here and never push one another, whereas Unity also
            // resolves contacts between two non-kinematic bodies.
            foreach (Rigidbody b in bodies.ToArray()) if (b) b.Step(dt, scenery);
        }

        static bool IsStatic(Rigidbody rb) { return rb == null || (rb.isKinematic && rb.detectCollisions); }

        internal static bool Touches(Collider a, Collider b)
        {
            if (a == b || ignored.Contains(Pair(a, b)) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) return false;
            Shape x = a.World(), y = b.World();
            return (x.Mid - y.Mid).magnitude <= x.reach + y.reach;
        }

        // Depth of a in b along the normal that pushes a out.
        internal static float Depth(Collider a, Collider b, out Vector3 normal)
        {
            Shape x = a.World(), y = b.World();
            normal = Vector3.up;
            float best = 0f;
            if (x.box)
            {
                // A box meets the scenery at its corners and centre.
                for (int i = 0; i < 9; i++)
                {
                    Vector3 p = i == 8 ? Vector3.zero : new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    Vector3 n;
                    float d = y.Depth(x.center + x.rot * Vector3.Scale(p, x.half), 0f, out n);
                    if (d > best) { best = d; normal = n; }
                }
                return best;
            }
            Vector3 ab = x.b - x.a;
            float t = Lowest(s => y.Gap(x.a + ab * s), 0f, 1f);
            return y.Depth(x.a + ab * t, x.radius, out normal);
        }

        // Where a convex function of one variable is lowest.
        static float Lowest(Func<float, float> f, float lo, float hi)
        {
            for (int i = 0; i < 40 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2;
                else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        // ---------------------------------------------------------------- queries

        static bool Seen(Collider c, int mask, QueryTriggerInteraction q)
        {
            return c.Live && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        }

        // A sphere of radius r swept from o along d over dist against every collider; a shape that
        // already overlaps the start gives distance 0.
        static List<RaycastHit> Cast(Vector3 o, float r, Vector3 d, float dist, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            d = d.normalized;
            if (d == Vector3.zero) return hits;
            dist = Mathf.Min(dist, 1e5f);
            foreach (Collider c in colliders)
            {
                if (!Seen(c, mask, q)) continue;
                Shape s = c.World();
                // Broad phase: the shape's bounding sphere against the swept segment.
                Vector3 m = s.Mid;
                float along = Mathf.Clamp(Vector3.Dot(m - o, d), 0f, dist);
                if ((o + d * along - m).magnitude > s.reach + r) continue;
                Func<float, float> gap = t => s.Gap(o + d * t) - r;
                // With radius 0 this also reports a hit at distance 0 for a ray whose origin lies
                // inside a collider. Unity's raycasts do not detect colliders that contain their
                // origin; only its sphere casts report such starting overlaps this way.
                if (gap(0f) <= 0f)
                {
                    hits.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = -d, distance = 0f });
                    continue;
                }
                float low = Lowest(gap, 0f, dist);
                if (gap(low) > Touch) continue;
                float lo = 0f, hi = low;
                for (int i = 0; i < 32; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (gap(mid) > Touch) lo = mid;
                    else hi = mid;
                }
                Vector3 at = o + d * hi, n = s.Normal(at);
                hits.Add(new RaycastHit { collider = c, normal = n, distance = hi, point = s.Closest(at) + n * s.radius });
            }
            return hits;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] into)
        {
            int n = Mathf.Min(hits.Count, into.Length);
            for (int i = 0; i < n; i++) into[i] = hits[i];
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, q), results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Fill(Cast(origin, radius, direction, maxDistance, layerMask, q), results);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, q).ToArray();
        }

        static int Overlap(Vector3 p0, Vector3 p1, float r, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            Vector3 ab = p1 - p0;
            foreach (Collider c in colliders)
            {
                if (n >= results.Length) break;
                if (!Seen(c, mask, q)) continue;
                Shape s = c.World();
                float len = ab.magnitude, along = len < 1e-6f ? 0f : Mathf.Clamp(Vector3.Dot(s.Mid - p0, ab / len), 0f, len);
                if ((p0 + (len < 1e-6f ? Vector3.zero : ab / len * along) - s.Mid).magnitude > s.reach + r) continue;
                Func<float, float> gap = t => s.Gap(p0 + ab * t);
                if (gap(Lowest(gap, 0f, 1f)) <= r + Touch) results[n++] = c;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            return Overlap(position, position, radius, results, layerMask, q);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            return Overlap(point0, point1, radius, results, layerMask, q);
        }
    }
}
