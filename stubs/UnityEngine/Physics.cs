// Stand-in for Unity's physics queries (UnityEngine.Collider, BoxCollider, Physics, RaycastHit, LayerMask, QueryTriggerInteraction): ray, line and capsule tests against the scene's oriented BoxColliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only BoxColliders are gathered, so a ray, line or capsule query here never meets any other
    /// collider type, unlike Unity, which tests every collider in the scene.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        public override Bounds bounds
        {
            get
            {
                var b = new Physics.Box(this);
                Vector3 x = b.r * new Vector3(b.h.x, 0, 0), y = b.r * new Vector3(0, b.h.y, 0), z = b.r * new Vector3(0, 0, b.h.z);
                var e = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                                    Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                                    Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(b.c, e * 2f);
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>
    /// This LayerMask has only the name table and the two static helpers, with no value field and
    /// no conversion to or from int, unlike Unity's LayerMask; masks are passed around as plain
    /// ints.
    /// </summary>
    public struct LayerMask
    {
        // The layer table (Unity's built-in layers and the game's), for the game stand-in too.
        internal static readonly string[] Names = Table(
            (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (3, "Player"), (4, "Water"), (5, "UI"),
            (6, "Props"), (8, "Room"), (9, "InteractableObject"), (10, "Foliage"), (11, "Colliders"),
            (12, "PhysicsObject"), (13, "Triggers"), (18, "Railing"), (19, "Enemies"), (22, "ScanNode"),
            (25, "Terrain"), (26, "MiscLevelGeometry"));

        static string[] Table(params (int l, string n)[] e)
        {
            var t = new string[32];
            foreach (var (l, n) in e) t[l] = n;
            return t;
        }

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static bool queriesHitTriggers = true;

        // A BoxCollider in world space: centre, rotation and half extents (scale applied).
        internal readonly struct Box
        {
            public readonly Vector3 c, h;
            public readonly Quaternion r, inv;

            public Box(BoxCollider b)
            {
                var t = b.transform; var s = t.lossyScale; var z = b.size;
                c = t.TransformPoint(b.center); r = t.rotation; inv = Quaternion.Inverse(r);
                h = new Vector3(Mathf.Abs(s.x * z.x), Mathf.Abs(s.y * z.y), Mathf.Abs(s.z * z.z)) * 0.5f;
            }

            static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

            // Slab test in the box's frame; a ray starting inside the box does not hit it.
            public bool Ray(Vector3 origin, Vector3 dir, float max, out float dist, out Vector3 normal)
            {
                Vector3 o = inv * (origin - c), d = inv * dir;
                dist = 0; normal = default;
                if (Mathf.Abs(o.x) < h.x && Mathf.Abs(o.y) < h.y && Mathf.Abs(o.z) < h.z) return false;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = 0; float sign = 1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = At(o, i), di = At(d, i), hi = At(h, i);
                    if (Mathf.Abs(di) < 1e-9f) { if (Mathf.Abs(oi) > hi) return false; continue; }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; sign = di > 0 ? -1 : 1; }
                    if (t2 < tmax) tmax = t2;
                }
                if (tmin > tmax || tmin < 0 || tmin > max) return false;
                dist = tmin;
                normal = r * (axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign));
                return true;
            }

            public float Distance(Vector3 p)
            {
                var q = inv * (p - c);
                return new Vector3(Mathf.Max(Mathf.Abs(q.x) - h.x, 0), Mathf.Max(Mathf.Abs(q.y) - h.y, 0), Mathf.Max(Mathf.Abs(q.z) - h.z, 0)).magnitude;
            }

            // Distance to a convex box is convex along a segment, so a ternary search finds its minimum.
            public float Distance(Vector3 a, Vector3 b)
            {
                float lo = 0, hi = 1;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (Distance(Vector3.Lerp(a, b, m1)) <= Distance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
                }
                return Mathf.Min(Distance(Vector3.Lerp(a, b, (lo + hi) / 2)), Mathf.Min(Distance(a), Distance(b)));
            }
        }

        static IEnumerable<(BoxCollider col, Box box)> Boxes(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var b in Object.FindObjectsOfType<BoxCollider>())
                if (b && b.enabled && b.gameObject.activeInHierarchy && (mask & 1 << b.gameObject.layer) != 0 && (triggers || !b.isTrigger))
                    yield return (b, new Box(b));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-6f || maxDistance < 0) return false;
            var d = direction / len;
            bool any = false; float best = maxDistance;
            foreach (var (col, box) in Boxes(layerMask, queryTriggerInteraction))
                if (box.Ray(origin, d, best, out float t, out var n))
                {
                    any = true; best = t;
                    hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = col };
                }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var (_, box) in Boxes(layerMask, queryTriggerInteraction))
                if (box.Distance(start, end) <= radius) return true;
            return false;
        }
    }
}
