// Stand-in for the Unity engine: colliders, Rigidbody, LayerMask and Physics queries (spheres, boxes, capsules; the ground is the plane y = 0).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        /// <summary>
        /// The layer names are fixed in this stub, whereas Unity reads them from the project's
        /// layer settings.
        /// </summary>
        static LayerMask()
        {
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "hitbox_noenv", "camera",
            };
            table.CopyTo(Names, 0);
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored: nothing here moves the body by it or applies gravity,
        /// unlike Unity's physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The position is set at once here; Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        /// <summary>
        /// Empty here, whereas Unity wakes a sleeping body so that the simulation moves it again.
        /// </summary>
        public void WakeUp() { }
    }

    // Colliders answer queries through a signed distance in world space.
    public abstract partial class Collider : Component
    {
        [NoClone] private bool _registered;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal abstract float Distance(Vector3 p);
        internal abstract Bounds WorldBounds();
        public Bounds bounds => WorldBounds();

        internal bool Queryable => enabled && Alive(this) && gameObject.activeInHierarchy;
        internal override void Activate()
        {
            base.Activate();
            if (!_registered) { _registered = true; Physics.All.Add(this); }
        }
        internal override void SendDestroy() => Physics.All.Remove(this);

        public Vector3 ClosestPoint(Vector3 p)
        {
            // Walks down the distance field's gradient; exact for spheres, close enough for the rest.
            for (int i = 0; i < 8; i++)
            {
                float d = Distance(p);
                if (d <= 1e-4f) return p;
                p -= Physics.Gradient(this, p) * d;
            }
            return p;
        }
        protected static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius => radius * MaxAbs(transform.lossyScale);
        internal override float Distance(Vector3 p) => Vector3.Distance(p, transform.TransformPoint(center)) - WorldRadius;
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override float Distance(Vector3 p)
        {
            Vector3 s = transform.lossyScale;
            Vector3 half = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            Vector3 q = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
            Vector3 d = new Vector3(Mathf.Abs(q.x) - half.x, Mathf.Abs(q.y) - half.y, Mathf.Abs(q.z) - half.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
        }
        internal override Bounds WorldBounds()
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
            return b;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            float half = Mathf.Max(0f, height * Mathf.Abs(s[direction]) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), dir = transform.rotation * axis;
            a = c - dir * half;
            b = c + dir * half;
        }
        internal override float Distance(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t) - r;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        internal static readonly List<Collider> All = new();
        private static BoxCollider _ground;

        // The ground: a wide box on the terrain layer whose top face is the plane y = 0.
        private static BoxCollider Ground
        {
            get
            {
                if (_ground == null)
                {
                    var go = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain"), hideFlags = HideFlags.HideAndDontSave };
                    _ground = go.AddComponent<BoxCollider>();
                    _ground.size = new Vector3(100000f, 100f, 100000f);
                    _ground.center = new Vector3(0f, -50f, 0f);
                }
                return _ground;
            }
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // Reading Ground creates the implicit terrain collider before any query, so a downward
            // ray hits y = 0 even in an empty scene, where Unity would find nothing.
            _ = Ground;
            // UseGlobal counts triggers, matching Unity's default queriesHitTriggers setting,
            // which has no switch in this stub.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            return All.ToArray().Where(c => c.Queryable && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        internal static Vector3 Gradient(Collider c, Vector3 p)
        {
            const float e = 1e-3f;
            var g = new Vector3(
                c.Distance(p + new Vector3(e, 0, 0)) - c.Distance(p - new Vector3(e, 0, 0)),
                c.Distance(p + new Vector3(0, e, 0)) - c.Distance(p - new Vector3(0, e, 0)),
                c.Distance(p + new Vector3(0, 0, e)) - c.Distance(p - new Vector3(0, 0, e)));
            return g.sqrMagnitude < 1e-12f ? Vector3.up : g.normalized;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, q);
            int n = Mathf.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Sphere tracing of a (possibly fat) ray against one collider; a shape the ray starts in is not hit.
        private static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            float d = c.Distance(origin) - radius;
            if (d <= 0f) return false;
            for (int i = 0; i < 256 && t <= maxDistance; i++)
            {
                d = c.Distance(origin + dir * t) - radius;
                if (d < 1e-4f)
                {
                    Vector3 centre = origin + dir * t;
                    Vector3 n = Gradient(c, centre);
                    hit = new RaycastHit { collider = c, distance = t, normal = n, point = centre - n * radius };
                    return true;
                }
                t += d;
            }
            return false;
        }

        private static IEnumerable<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
                if (Cast(c, origin, dir, radius, maxDistance, out RaycastHit h)) yield return h;
        }

        private static bool First(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (RaycastHit h in hits)
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, direction, 0f, Mathf.Min(maxDistance, 100000f), layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, direction, 0f, Mathf.Min(maxDistance, 100000f), layerMask, queryTriggerInteraction).OrderBy(h => h.distance).ToArray();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, direction, radius, Mathf.Min(maxDistance, 100000f), layerMask, queryTriggerInteraction), out hitInfo);

        // Trigger messages: OnTriggerEnter/OnTriggerExit between a trigger and a collider with a Rigidbody that touch.
        private static readonly HashSet<(Collider, Collider)> Touching = new();
        internal static void RunTriggers()
        {
            var now = new HashSet<(Collider, Collider)>();
            Collider[] live = All.Where(c => c.Queryable).ToArray();
            foreach (Collider trigger in live.Where(c => c.isTrigger))
                foreach (Collider other in live)
                    if (other != trigger && other.attachedRigidbody != null && other.transform.root != trigger.transform.root
                        && trigger.Distance(other.ClosestPoint(trigger.bounds.center)) <= 0.01f)
                        now.Add((trigger, other));
            // Only enter and exit are sent; Unity also sends OnTriggerStay on every physics step
            // while a pair keeps touching.
            foreach (var pair in now.Except(Touching).ToArray()) Notify(pair, "OnTriggerEnter");
            foreach (var pair in Touching.Except(now).ToArray()) if (Object.Alive(pair.Item1) && Object.Alive(pair.Item2)) Notify(pair, "OnTriggerExit");
            Touching.Clear();
            Touching.UnionWith(now);
        }
        private static void Notify((Collider trigger, Collider other) pair, string message)
        {
            // Disabled behaviours are skipped here, whereas Unity sends trigger messages to
            // disabled MonoBehaviours as well.
            foreach (MonoBehaviour b in pair.trigger.GetComponents<MonoBehaviour>()) if (b.enabled) EngineLoop.Send(b, message, pair.other);
            foreach (MonoBehaviour b in pair.other.GetComponents<MonoBehaviour>()) if (b.enabled) EngineLoop.Send(b, message, pair.trigger);
        }
    }
}
