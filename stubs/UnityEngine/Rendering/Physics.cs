// Stand-in for Unity's physics: rigidbodies keep the forces given (nothing moves), colliders give real world bounds, raycasts and contact messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        static readonly string[] builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };
        /// <summary>Index of a built-in layer; -1 for any other name (the project's own layer names are not part of this stand-in).</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(builtin, layerName);
    }

    /// <summary>Keeps what it is given: forces and torques add up (see GetAccumulatedForce/Torque); the body has unit inertia.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
        Vector3 force, impulse, torque, angularImpulse;

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => Add(ref force, ref impulse, f, mode, mass);
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(f), mode);
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) => Add(ref torque, ref angularImpulse, t, mode, 1f);
        public void AddRelativeTorque(Vector3 t, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(t), mode);
        static void Add(ref Vector3 continuous, ref Vector3 impulsive, Vector3 v, ForceMode mode, float k)
        {
            switch (mode)
            {
                case ForceMode.Force: continuous += v; break;
                case ForceMode.Acceleration: continuous += v * k; break;
                case ForceMode.Impulse: impulsive += v; break;
                default: impulsive += v * k; break;
            }
        }
        /// <summary>The total force given so far, impulses spread over a step of the given length.</summary>
        public Vector3 GetAccumulatedForce(float step) => force + impulse / step;
        public Vector3 GetAccumulatedForce() => GetAccumulatedForce(Time.fixedDeltaTime);
        public Vector3 GetAccumulatedTorque(float step) => torque + angularImpulse / step;
        public Vector3 GetAccumulatedTorque() => GetAccumulatedTorque(Time.fixedDeltaTime);
    }

    /// <summary>Box and mesh colliders are oriented boxes in local space (a mesh collider uses its mesh's bounds); spheres are exact.</summary>
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual bool LocalBox(out Bounds box) { box = default; return false; }

        public virtual Bounds bounds => LocalBox(out var b) ? RenderMath.ToWorld(b, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);

        /// <summary>Distance along the ray to where it enters the collider; a ray starting inside does not hit it, as in Unity.</summary>
        internal virtual bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default;
            if (!LocalBox(out var box)) return false;
            var inv = transform.localToWorldMatrix.inverse;
            Vector3 o3 = inv.MultiplyPoint3x4(ray.origin), d3 = inv.MultiplyVector(ray.direction);
            float[] o = { o3.x, o3.y, o3.z }, d = { d3.x, d3.y, d3.z }, lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) { tIn = t1; axis = i; }
                tOut = Math.Min(tOut, t2);
                if (tIn > tOut) return false;
            }
            if (axis < 0 || tIn < 0f) return false;
            var n = new float[3];
            n[axis] = d[axis] > 0 ? -1f : 1f;
            // normals go to world space by the inverse transpose
            normal = new Vector3(inv.m00 * n[0] + inv.m10 * n[1] + inv.m20 * n[2], inv.m01 * n[0] + inv.m11 * n[1] + inv.m21 * n[2], inv.m02 * n[0] + inv.m12 * n[1] + inv.m22 * n[2]).normalized;
            distance = tIn;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool LocalBox(out Bounds box) { box = new Bounds(center, size); return true; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override bool LocalBox(out Bounds box)
        {
            var mesh = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
            box = mesh == null ? default : mesh.bounds;
            return mesh != null;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        float worldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * worldRadius));
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = default;
            Vector3 c = transform.TransformPoint(center), oc = ray.origin - c;
            float r = worldRadius, b = Vector3.Dot(oc, ray.direction), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            if (cc <= 0f || disc < 0f) return false;
            distance = -b - MathF.Sqrt(disc);
            if (distance < 0f) return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>The hit body's transform, or the collider's when it has no rigidbody.</summary>
        public Transform transform => collider == null ? null : (collider.attachedRigidbody ?? (Component)collider).transform;
    }

    public class Collision
    {
        internal Collision(Collider other) { collider = other; }
        public Collider collider { get; }
        public Transform transform => (collider.attachedRigidbody ?? (Component)collider).transform;
        public GameObject gameObject => transform.gameObject;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>Nearest enabled collider of an active GameObject on the mask's layers that the ray enters within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool hit = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Cast(ray, out float t, out Vector3 n) && t <= maxDistance && (!hit || t < hitInfo.distance))
                {
                    hit = true;
                    hitInfo = new RaycastHit { collider = c, point = ray.GetPoint(t), normal = n, distance = t };
                }
            return hit;
        }

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// One physics step, for contacts only (bodies do not move): pairs of enabled colliders whose world bounds overlap send
        /// OnTriggerEnter/Stay/Exit(Collider) if either is a trigger and either has a rigidbody, else OnCollisionEnter/Stay/Exit(Collision)
        /// if either has a non-kinematic rigidbody, to both GameObjects (and to their rigidbodies' GameObjects).
        /// </summary>
        public static void Simulate(float step)
        {
            var cols = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < cols.Length; i++)
                for (int j = i + 1; j < cols.Length; j++)
                {
                    Collider a = cols[i], b = cols[j];
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if ((ra == null && rb == null) || ra == rb || !Overlap(a.bounds, b.bounds)) continue;
                    if (!a.isTrigger && !b.isTrigger && (ra == null || ra.isKinematic) && (rb == null || rb.isKinematic)) continue;
                    now.Add((a, b));
                }
            foreach (var p in now) Contact(p.Item1, p.Item2, touching.Contains(p) ? "Stay" : "Enter");
            foreach (var p in touching.Where(p => !now.Contains(p) && p.Item1 != null && p.Item2 != null).ToArray()) Contact(p.Item1, p.Item2, "Exit");
            touching = now;
        }
        static bool Overlap(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;
        static void Contact(Collider a, Collider b, string phase)
        {
            bool trigger = a.isTrigger || b.isTrigger;
            Send(a, trigger ? "OnTrigger" + phase : "OnCollision" + phase, trigger ? (object)b : new Collision(b));
            Send(b, trigger ? "OnTrigger" + phase : "OnCollision" + phase, trigger ? (object)a : new Collision(a));
        }
        static void Send(Collider self, string message, object arg)
        {
            self.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
