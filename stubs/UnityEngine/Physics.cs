// Stand-in for the Unity engine's physics (UnityEngine): colliders, rigidbodies, joints and
// queries. No dynamics: bodies keep what is set on them; queries are computed from the shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    public partial class PhysicMaterial : Object { }

    /// <summary>A convex piece of a collider in world space: the hull of its points grown by a radius.</summary>
    internal struct Hull
    {
        public Vector3[] p; public float r;
        public Hull(float r, params Vector3[] p) { this.p = p; this.r = r; }
        /// <summary>Corner i (0-7) of a box with half extents h around the origin.</summary>
        public static Vector3 Corner(int i, Vector3 h) => new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
        public Bounds Box
        {
            get
            {
                Vector3 lo = p[0], hi = p[0];
                foreach (Vector3 v in p) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
                var b = new Bounds(); b.SetMinMax(lo - Vector3.one * r, hi + Vector3.one * r); return b;
            }
        }
        public Vector3 Sup(Vector3 d)
        {
            Vector3 best = p[0]; float bd = Vector3.Dot(best, d);
            for (int i = 1; i < p.Length; i++) { float x = Vector3.Dot(p[i], d); if (x > bd) { bd = x; best = p[i]; } }
            float m = d.magnitude;
            return r > 0 && m > 1e-20f ? best + d * (r / m) : best;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        internal bool Active => Alive && enabled && go != null && go.activeInHierarchy;
        /// <summary>The nearest Rigidbody on this object or up its parent chain.</summary>
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; t != null; t = t.parent) { Rigidbody r = t.gameObject.GetComponent<Rigidbody>(); if (r != null) return r; } return null; }
        }
        /// <summary>World-space box around the shape; empty while disabled or inactive.</summary>
        public Bounds bounds => Active ? WorldBounds(transform.position, transform.rotation) : default;
        /// <summary>The point of the shape nearest to <paramref name="position"/> (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal virtual IEnumerable<Hull> Pieces(Vector3 pos, Quaternion rot) { yield break; }
        internal virtual Bounds WorldBounds(Vector3 pos, Quaternion rot)
        {
            Vector3[] corners = Pieces(pos, rot).Select(h => h.Box).SelectMany(b => new[] { b.min, b.max }).ToArray();
            return corners.Length > 0 ? new Hull(0, corners).Box : new Bounds(pos, Vector3.zero);
        }
        /// <summary>Ray (unit direction) against the shape: entry distance and surface normal; no hit from inside.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0; n = Vector3.zero; return false; }
        internal virtual Vector3 Closest(Vector3 p) => p;
        internal Vector3 W(Vector3 local, Vector3 pos, Quaternion rot) => pos + rot * Vector3.Scale(transform.lossyScale, local);
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r, disc = b * b - cc;
            t = disc < 0 ? -1 : -b - (float)Math.Sqrt(disc);
            return cc > 0 && t >= 0;
        }
        internal static bool RayBox(Vector3 o, Vector3 d, Bounds b)
        {
            float near = 0, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float x = (b.min[i] - o[i]) / d[i], y = (b.max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(x, y)); far = Math.Min(far, Math.Max(x, y));
            }
            return near <= far + 1e-5f;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        void Frame(Vector3 pos, Quaternion rot, out Vector3 c, out Vector3 h) { c = W(center, pos, rot); h = Abs(Vector3.Scale(transform.lossyScale, size)) * 0.5f; }
        internal override IEnumerable<Hull> Pieces(Vector3 pos, Quaternion rot)
        {
            Frame(pos, rot, out Vector3 c, out Vector3 h);
            var p = new Vector3[8];
            for (int i = 0; i < 8; i++) p[i] = c + rot * Hull.Corner(i, h);
            yield return new Hull(0, p);
        }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Frame(transform.position, transform.rotation, out Vector3 c, out Vector3 h);
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1;
            n = Vector3.zero; t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (Math.Abs(lo[i]) > h[i]) return false; continue; }
                float a = (-h[i] - lo[i]) / ld[i], b = (h[i] - lo[i]) / ld[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
            }
            if (axis < 0 || near > far || near < 0) return false;
            Vector3 ln = Vector3.zero; ln[axis] = ld[axis] > 0 ? -1 : 1;
            t = near; n = transform.rotation * ln;
            return true;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Frame(transform.position, transform.rotation, out Vector3 c, out Vector3 h);
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - c);
            if (Math.Abs(l.x) <= h.x && Math.Abs(l.y) <= h.y && Math.Abs(l.z) <= h.z) return p;
            return c + transform.rotation * Vector3.Max(-h, Vector3.Min(h, l));
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float R { get { Vector3 s = Abs(transform.lossyScale); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        internal override IEnumerable<Hull> Pieces(Vector3 pos, Quaternion rot) { yield return new Hull(R, W(center, pos, rot)); }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 c = W(center, transform.position, transform.rotation);
            bool hit = RaySphere(o, d, c, R, out t);
            n = hit ? (o + d * t - c).normalized : Vector3.zero;
            return hit;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = W(center, transform.position, transform.rotation), v = p - c;
            return v.magnitude <= R ? p : c + v.normalized * R;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        void Segment(Vector3 pos, Quaternion rot, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale), e = Vector3.zero; e[direction] = 1;
            r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(height * s[direction] * 0.5f - r, 0);
            Vector3 c = W(center, pos, rot), axis = rot * e * half;
            a = c - axis; b = c + axis;
        }
        internal override IEnumerable<Hull> Pieces(Vector3 pos, Quaternion rot) { Segment(pos, rot, out Vector3 a, out Vector3 b, out float r); yield return new Hull(r, a, b); }
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { Vector3 ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Segment(transform.position, transform.rotation, out Vector3 a, out Vector3 b, out float r);
            t = float.MaxValue; n = Vector3.zero;
            if ((OnSegment(a, b, o) - o).magnitude <= r) return false;
            foreach (Vector3 c in new[] { a, b })
                if (RaySphere(o, d, c, r, out float ts) && ts < t) { t = ts; n = (o + d * ts - c).normalized; }
            Vector3 ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 ax = ab / len, m = o - a, dp = d - ax * Vector3.Dot(d, ax), mp = m - ax * Vector3.Dot(m, ax);
                float A = dp.sqrMagnitude, B = 2 * Vector3.Dot(mp, dp), C = mp.sqrMagnitude - r * r, disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / (2 * A), along = Vector3.Dot(m + d * tc, ax);
                    if (tc >= 0 && tc < t && along >= 0 && along <= len) { t = tc; n = (mp + dp * tc).normalized; }
                }
            }
            return t < float.MaxValue;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(transform.position, transform.rotation, out Vector3 a, out Vector3 b, out float r);
            Vector3 q = OnSegment(a, b, p), v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        // The world-space vertices of the last pose asked for, kept until the pose, scale or the mesh's vertices change.
        Vector3[] source, world = new Vector3[0]; Vector3 lastPos, lastScale; Quaternion lastRot; Bounds box;
        Vector3[] Verts(Vector3 pos, Quaternion rot)
        {
            Vector3[] src = sharedMesh == null ? new Vector3[0] : sharedMesh.Positions; Vector3 s = transform.lossyScale;
            if (src == source && pos.Equals(lastPos) && s.Equals(lastScale) && rot.Equals(lastRot)) return world;
            world = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++) world[i] = pos + rot * Vector3.Scale(s, src[i]);
            source = src; lastPos = pos; lastRot = rot; lastScale = s;
            box = world.Length > 0 ? new Hull(0, world).Box : new Bounds(pos, Vector3.zero);
            return world;
        }
        int[] Tris => sharedMesh == null ? new int[0] : sharedMesh.AllIndices;
        internal override IEnumerable<Hull> Pieces(Vector3 pos, Quaternion rot)
        {
            Vector3[] v = Verts(pos, rot);
            if (v.Length == 0) yield break;
            if (convex) { yield return new Hull(0, v); yield break; }
            int[] t = Tris;
            for (int i = 0; i + 2 < t.Length; i += 3) yield return new Hull(0, v[t[i]], v[t[i + 1]], v[t[i + 2]]);
        }
        internal override Bounds WorldBounds(Vector3 pos, Quaternion rot) { Verts(pos, rot); return box; }
        bool Inside(Vector3 p) => convex && Pieces(transform.position, transform.rotation).Any(h => Physics.Overlaps(new Hull(0, p), h));
        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.zero;
            Vector3[] v = Verts(transform.position, transform.rotation);
            if (v.Length == 0 || !RayBox(o, d, box) || Inside(o)) return false;
            int[] tri = Tris;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 tv = o - a, qv = Vector3.Cross(tv, e1);
                float u = Vector3.Dot(tv, pv) / det, w = Vector3.Dot(d, qv) / det, th = Vector3.Dot(e2, qv) / det;
                if (u < -1e-5f || w < -1e-5f || u + w > 1 + 1e-5f || th < 0 || th >= t) continue;
                t = th; n = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(n, d) > 0) n = -n;
            }
            return t < float.MaxValue;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            if (Inside(p)) return p;
            Vector3[] v = Verts(transform.position, transform.rotation); int[] tri = Tris;
            Vector3 best = p; float bd = float.MaxValue;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 q = OnTriangle(p, v[tri[i]], v[tri[i + 1]], v[tri[i + 2]], out _, out _);
                float dd = (q - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = q; }
            }
            return best;
        }
        /// <summary>Closest point of triangle abc to p, as a + (b - a) wb + (c - a) wc.</summary>
        internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float wb, out float wc)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            wb = wc = 0;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) { wb = 1; return b; }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { wb = d1 / (d1 - d3); return a + ab * wb; }
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) { wc = 1; return c; }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { wc = d2 / (d2 - d6); return a + ac * wc; }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { wc = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wb = 1 - wc; return b + (c - b) * wc; }
            float den = va + vb + vc;
            if (Math.Abs(den) < 1e-30f) return a;
            wb = vb / den; wc = vc / den;
            return a + ab * wb + ac * wc;
        }
    }

    public partial class Rigidbody : Component
    {
        Vector3? com, tensor;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Setting position writes the transform at once. In Unity, setting Rigidbody.position
        /// moves the body right away, but the Transform is only updated after the next physics
        /// simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Local centre of mass; unless set, the centre of the attached solid colliders' box.</summary>
        public Vector3 centerOfMass { get => com ?? Auto().center; set => com = value; }
        /// <summary>Principal moments; unless set, those of a solid box of this mass around the attached colliders.</summary>
        public Vector3 inertiaTensor { get => tensor ?? Tensor(Auto().size); set => tensor = value; }
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
        public void ResetInertiaTensor() { tensor = null; inertiaTensorRotation = Quaternion.identity; }
        /// <summary>
        /// The pose changes immediately here. In Unity, MovePosition and MoveRotation carry the
        /// body to the target during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion q) => rotation = q;
        /// <summary>Nothing simulates, so nothing falls asleep; waking has nothing to do.</summary>
        public void WakeUp() { }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => angularVelocity == Vector3.zero ? linearVelocity : linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // Forces act for one fixed step: they change the velocities, never the pose.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            // The velocity changes during the call. Unity instead applies an added force during
            // the next simulation step, so linearVelocity read right after the call there still
            // holds the old value. For example, Force mode with 10 on a 2 kg body and a
            // fixedDeltaTime of 0.02 adds 0.1 here.
            linearVelocity += mode == ForceMode.Force ? force / mass * dt : mode == ForceMode.Acceleration ? force * dt : mode == ForceMode.Impulse ? force / mass : force;
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            Vector3 dw = mode == ForceMode.Force ? InvInertia(torque) * dt : mode == ForceMode.Acceleration ? torque * dt : mode == ForceMode.Impulse ? InvInertia(torque) : torque;
            angularVelocity = Vector3.ClampMagnitude(angularVelocity + dw, maxAngularVelocity);
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        Vector3 InvInertia(Vector3 torque)
        {
            Quaternion r = rotation * inertiaTensorRotation; Vector3 l = Quaternion.Inverse(r) * torque, i = inertiaTensor;
            return r * new Vector3(i.x > 1e-9f ? l.x / i.x : 0, i.y > 1e-9f ? l.y / i.y : 0, i.z > 1e-9f ? l.z / i.z : 0);
        }
        Vector3 Tensor(Vector3 s) => s == Vector3.zero ? Vector3.one : new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
        Bounds Auto()
        {
            Quaternion inv = Quaternion.Inverse(rotation); Vector3 origin = position;
            Vector3[] local = GetComponentsInChildren<Collider>().Where(c => c.Active && !c.isTrigger && c.attachedRigidbody == this).Select(c => c.bounds)
                .SelectMany(b => Enumerable.Range(0, 8).Select(i => inv * (b.center + Hull.Corner(i, b.extents) - origin))).ToArray();
            return local.Length > 0 ? new Hull(0, local).Box : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public partial struct JointDrive { public float positionSpring, positionDamper, maximumForce; }
    public partial struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public partial struct SoftJointLimitSpring { public float spring, damper; }

    [RequireComponent(typeof(Rigidbody))]
    public partial class Joint : Component
    {
        Rigidbody body; Vector3 anchorField, connected; bool auto = true;
        public Rigidbody connectedBody { get => body; set { body = value; Configure(); } }
        public Vector3 anchor { get => anchorField; set { anchorField = value; Configure(); } }
        public Vector3 connectedAnchor { get => connected; set => connected = value; }
        /// <summary>While on, the connected anchor follows the anchor's current place whenever the joint is set up.</summary>
        public bool autoConfigureConnectedAnchor { get => auto; set { auto = value; Configure(); } }
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        internal override void OnAdded() => Configure();
        void Configure()
        {
            if (!auto || go == null) return;
            Vector3 w = transform.TransformPoint(anchorField);
            connected = body != null ? body.transform.InverseTransformPoint(w) : w;
        }
    }

    public partial class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public partial struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point, normal;
        public float distance;
        public Collider collider => hitCollider;
    }

    /// <summary>What a collision message carries. Nothing simulates, so the host or a test builds one.</summary>
    public partial class Collision
    {
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) => (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));

        /// <summary>No dynamics: a step moves nothing; it only sends the trigger messages (Physics_triggers.cs).</summary>
        internal static void Step(float dt) => StepTriggers();
        /// <summary>Queries read the transforms directly, so there is never anything to sync.</summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => collider1 != null && collider2 != null && ignored.Contains(Pair(collider1, collider2));

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) => Resources.FindObjectsOfTypeAll<Collider>().Where(c =>
            c.Active && (layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { hitCollider = c, point = origin + d * t, normal = n, distance = t });
            // Hits come back sorted nearest first, for both RaycastAll and RaycastNonAlloc. Unity
            // documents the order of these results as undefined, so callers that work against both
            // should not rely on the sorting.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        /// <summary>
        /// Unlike Unity's overload, this one has no defaults and no QueryTriggerInteraction
        /// parameter, and it always uses UseGlobal. When results is shorter than the number of
        /// hits, only the nearest ones are copied and the count returned is capped at
        /// results.Length.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        static Collider[] Overlap(Hull query, int layerMask, QueryTriggerInteraction q)
        {
            Bounds qb = query.Box;
            return Candidates(layerMask, q).Where(c => c.bounds.Intersects(qb) && c.Pieces(c.transform.position, c.transform.rotation).Any(h => h.Box.Intersects(qb) && Overlaps(h, query))).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Hull(radius, position), layerMask, queryTriggerInteraction);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var p = new Vector3[8];
            for (int i = 0; i < 8; i++) p[i] = center + orientation * Hull.Corner(i, halfExtents);
            return Overlap(new Hull(0, p), layerMask, queryTriggerInteraction);
        }

        /// <summary>How far and which way colliderA, posed as given, must move to stop overlapping colliderB.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            if (colliderA == null || colliderB == null) return false;
            var s = new List<Vector3>();
            Hull[] bs = colliderB.Pieces(positionB, rotationB).ToArray();
            foreach (Hull a in colliderA.Pieces(positionA, rotationA))
            {
                Bounds ab = a.Box;
                foreach (Hull b in bs)
                    if (b.Box.Intersects(ab) && Penetrate(a, b, s, out Vector3 n, out float depth) && depth > distance) { distance = depth; direction = -n; }
            }
            return distance > 0;
        }

        // Every piece is a convex core (its points) grown by a radius, so the pieces' difference a - b is the
        // cores' difference grown by both radii: GJK gives the cores' distance, EPA their depth when they meet.
        static Vector3 Sup(Hull a, Hull b, Vector3 d) => a.Sup(d) - b.Sup(-d);
        static Hull Core(Hull h) => new Hull(0, h.p);
        internal static bool Overlaps(Hull a, Hull b) => Distance(Core(a), Core(b), new List<Vector3>(), out _) <= a.r + b.r + 1e-6f;
        /// <summary>Outward normal of a - b at its boundary point nearest the origin, and the origin's depth inside.</summary>
        static bool Penetrate(Hull a, Hull b, List<Vector3> s, out Vector3 n, out float depth)
        {
            Hull ca = Core(a), cb = Core(b); float r = a.r + b.r;
            float dist = Distance(ca, cb, s, out Vector3 v);
            if (dist > 1e-6f) { n = -v / dist; depth = r - dist; return depth > 1e-6f; }
            if (Epa(ca, cb, s, out n, out depth)) { depth += r; return depth > 1e-6f; }
            if (r <= 0) return false;
            // The cores meet in something flat (points, segments): across it they overlap by nothing, so by r in all.
            var e = a.p.Select(p => p - a.p[0]).Concat(b.p.Select(p => p - b.p[0])).Where(x => x.sqrMagnitude > 1e-10f).ToList();
            Vector3 u = e.FirstOrDefault(), w = e.Select(x => Vector3.Cross(u, x)).FirstOrDefault(x => x.sqrMagnitude > 1e-10f);
            Vector3 between = a.p.Aggregate(Vector3.zero, (x, y) => x + y) / a.p.Length - b.p.Aggregate(Vector3.zero, (x, y) => x + y) / b.p.Length;
            n = w != Vector3.zero ? w : u != Vector3.zero ? Vector3.Cross(u, Math.Abs(u.x) < 0.6f * u.magnitude ? Vector3.right : Vector3.up) : between != Vector3.zero ? between : Vector3.up;
            n = n.normalized; if (Vector3.Dot(n, between) > 0) n = -n;
            depth = r; return true;
        }
        /// <summary>GJK: distance from the origin to a - b; on overlap (0) the simplex s encloses the origin.</summary>
        internal static float Distance(Hull a, Hull b, List<Vector3> s, out Vector3 v)
        {
            v = a.p[0] - b.p[0]; s.Clear(); s.Add(v);
            for (int it = 0; it < 64; it++)
            {
                float vv = v.sqrMagnitude;
                if (vv < 1e-12f) return 0;
                Vector3 p = Sup(a, b, -v);
                if (vv - Vector3.Dot(v, p) <= 1e-6f * vv || s.Any(q => (q - p).sqrMagnitude < 1e-12f)) break;
                s.Add(p);
                if (Nearest(s, out v)) return 0;
            }
            return v.magnitude;
        }
        /// <summary>Closest point v to the origin on the simplex s, keeping only the points it needs; true when s holds the origin.</summary>
        static bool Nearest(List<Vector3> s, out Vector3 v)
        {
            if (s.Count == 4)
            {
                if (Math.Abs(Vector3.Dot(Vector3.Cross(s[1] - s[0], s[2] - s[0]), s[3] - s[0])) < 1e-12f) s.RemoveAt(3);
                else
                {
                    float best = float.MaxValue; Vector3[] keep = null; v = Vector3.zero;
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 a = s[i], b = s[(i + 1) % 4], c = s[(i + 2) % 4], o = s[(i + 3) % 4], n = Vector3.Cross(b - a, c - a);
                        if (Vector3.Dot(n, -a) * Vector3.Dot(n, o - a) >= 0) continue;
                        Vector3 q = MeshCollider.OnTriangle(Vector3.zero, a, b, c, out float wb, out float wc);
                        if (q.sqrMagnitude < best) { best = q.sqrMagnitude; v = q; keep = Keep(a, b, c, wb, wc); }
                    }
                    if (keep == null) return true;
                    s.Clear(); s.AddRange(keep); return false;
                }
            }
            if (s.Count == 3)
            {
                v = MeshCollider.OnTriangle(Vector3.zero, s[0], s[1], s[2], out float wb, out float wc);
                Vector3[] keep = Keep(s[0], s[1], s[2], wb, wc); s.Clear(); s.AddRange(keep);
                return false;
            }
            if (s.Count == 2)
            {
                Vector3 ab = s[1] - s[0]; float t = Mathf.Clamp01(Vector3.Dot(-s[0], ab) / Math.Max(ab.sqrMagnitude, 1e-20f));
                v = s[0] + ab * t;
                if (t <= 0) s.RemoveAt(1); else if (t >= 1) s.RemoveAt(0);
                return false;
            }
            v = s[0]; return false;
        }
        static Vector3[] Keep(Vector3 a, Vector3 b, Vector3 c, float wb, float wc)
        {
            var k = new List<Vector3>();
            if (1 - wb - wc > 1e-7f) k.Add(a);
            if (wb > 1e-7f) k.Add(b);
            if (wc > 1e-7f) k.Add(c);
            return k.Count > 0 ? k.ToArray() : new[] { a };
        }

        // EPA: grows the simplex into the difference's boundary and finds the face nearest the origin.
        static bool Epa(Hull a, Hull b, List<Vector3> v, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero; depth = 0;
            foreach (Vector3 dir in new[] { Vector3.right, Vector3.left, Vector3.up })
                if (v.Count == 1) { Vector3 p = Sup(a, b, dir); if ((p - v[0]).sqrMagnitude > 1e-10f) v.Add(p); }
            if (v.Count == 2)
            {
                Vector3 ab = v[1] - v[0], perp = Vector3.Cross(ab, Math.Abs(ab.x) < 0.6f * ab.magnitude ? Vector3.right : Vector3.up);
                Vector3 p = Sup(a, b, perp);
                v.Add(Vector3.Dot(p - v[0], perp) > 1e-6f * perp.magnitude ? p : Sup(a, b, -perp));
            }
            if (v.Count == 3)
            {
                Vector3 n = Vector3.Cross(v[1] - v[0], v[2] - v[0]), p = Sup(a, b, n);
                v.Add(Vector3.Dot(p - v[0], n) > 1e-6f * n.magnitude ? p : Sup(a, b, -n));
            }
            if (v.Count != 4 || Math.Abs(Vector3.Dot(Vector3.Cross(v[1] - v[0], v[2] - v[0]), v[3] - v[0])) < 1e-12f) return false;
            Vector3 inner = (v[0] + v[1] + v[2] + v[3]) * 0.25f;
            var faces = new List<(int i, int j, int k, Vector3 n, float dist)>();
            void Face(int i, int j, int k)
            {
                Vector3 n = Vector3.Cross(v[j] - v[i], v[k] - v[i]);
                float m = n.magnitude;
                if (m < 1e-12f) return;
                if (Vector3.Dot(n, v[i] - inner) < 0) { n = -n; (j, k) = (k, j); }
                n /= m; faces.Add((i, j, k, n, Vector3.Dot(n, v[i])));
            }
            Face(0, 1, 2); Face(0, 1, 3); Face(0, 2, 3); Face(1, 2, 3);
            for (int it = 0; it < 128 && faces.Count > 0; it++)
            {
                var f = faces[0];
                foreach (var g in faces) if (g.dist < f.dist) f = g;
                normal = f.n; depth = f.dist;
                Vector3 p = Sup(a, b, f.n);
                if (Vector3.Dot(p, f.n) - f.dist < 1e-5f) break;
                var edges = new List<(int, int)>();
                int pi = v.Count; v.Add(p);
                for (int x = faces.Count - 1; x >= 0; x--)
                {
                    var g = faces[x];
                    if (Vector3.Dot(g.n, p - v[g.i]) <= 1e-7f) continue;
                    Edge(edges, g.i, g.j); Edge(edges, g.j, g.k); Edge(edges, g.k, g.i);
                    faces.RemoveAt(x);
                }
                foreach (var (i, j) in edges) Face(i, j, pi);
            }
            depth = Math.Max(depth, 0);
            return faces.Count > 0;
        }
        static void Edge(List<(int, int)> edges, int i, int j) { int r = edges.IndexOf((j, i)); if (r >= 0) edges.RemoveAt(r); else edges.Add((i, j)); }
    }
}
