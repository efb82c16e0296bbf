// Stand-in for Unity's navmesh (UnityEngine.AI.NavMesh, NavMeshAgent, NavMeshPath, NavMeshHit): walkable areas are the top faces of the floor BoxColliders listed in NavMesh.Floors.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum ObstacleAvoidanceType
    {
        LowQualityObstacleAvoidance, HighQualityObstacleAvoidance
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners { get => (Vector3[])m_Corners.Clone(); internal set => m_Corners = value; }
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { m_Corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// Stand-in only: the game fills this with its floor colliders; each one's top face is walkable.
        public static readonly List<BoxCollider> Floors = new List<BoxCollider>();

        const float Step = 0.5f, Eps = 0.05f, Snap = 2f;

        // A floor's top face seen from above: centre c, unit axes u and v, half sizes hu and hv, height y.
        struct Top
        {
            public Vector2 c, u, v; public float hu, hv, y;
            public Vector2 Clamp(Vector2 p)
            {
                var d = p - c;
                return c + u * Mathf.Clamp(Vector2.Dot(d, u), -hu, hu) + v * Mathf.Clamp(Vector2.Dot(d, v), -hv, hv);
            }
            // The part [t0, t1] of the segment a->b that lies over this face (grown by Eps).
            public bool Clip(Vector2 a, Vector2 b, out float t0, out float t1)
            {
                t0 = 0; t1 = 1;
                Vector2 o = a - c, d = b - a;
                return Slab(Vector2.Dot(o, u), Vector2.Dot(d, u), hu + Eps, ref t0, ref t1)
                    && Slab(Vector2.Dot(o, v), Vector2.Dot(d, v), hv + Eps, ref t0, ref t1);
            }
            static bool Slab(float o, float d, float h, ref float t0, ref float t1)
            {
                if (Mathf.Abs(d) < 1e-9f) return Mathf.Abs(o) <= h;
                float a = (-h - o) / d, b = (h - o) / d;
                if (a > b) (a, b) = (b, a);
                t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
                return t0 <= t1;
            }
        }

        static Vector2 Flat(Vector3 p) => new Vector2(p.x, p.z);
        static Vector3 At(Vector2 p, float y) => new Vector3(p.x, y, p.y);

        static List<Top> Tops()
        {
            var list = new List<Top>();
            foreach (var f in Floors)
            {
                if (!f || !f.enabled || !f.gameObject.activeInHierarchy) continue;
                var b = new Physics.Box(f);
                Vector2 u = Flat(b.r * Vector3.right), v = Flat(b.r * Vector3.forward);
                if (u.sqrMagnitude < 1e-6f || v.sqrMagnitude < 1e-6f) continue;
                list.Add(new Top { c = Flat(b.c), u = u.normalized, v = v.normalized, hu = b.h.x, hv = b.h.z, y = f.bounds.max.y });
            }
            return list;
        }

        static bool Nearest(List<Top> tops, Vector3 p, float max, out int index, out Vector3 pos)
        {
            index = -1; pos = p; float best = max;
            for (int i = 0; i < tops.Count; i++)
            {
                var q = At(tops[i].Clamp(Flat(p)), tops[i].y);
                float d = Vector3.Distance(p, q);
                if (d <= best) { best = d; index = i; pos = q; }
            }
            return index >= 0;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here, in Raycast and in CalculatePath alike, so every floor face
            // is walkable. Unity keeps to the areas that the mask names.
            bool ok = Nearest(Tops(), sourcePosition, maxDistance, out _, out var pos);
            hit = ok ? new NavMeshHit { position = pos, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, pos), hit = true }
                     : new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
            return ok;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
            => Raycast(Tops(), sourcePosition, targetPosition, out hit);

        // Walks the segment from face to face, each within a step of the last; true where no face carries on.
        static bool Raycast(List<Top> tops, Vector3 from, Vector3 to, out NavMeshHit hit)
        {
            if (!Nearest(tops, from, Snap, out int k, out var start))
            {
                hit = new NavMeshHit { position = from, hit = true };
                return true;
            }
            Vector2 a = Flat(start), b = Flat(to);
            float len = (b - a).magnitude, t = 0, y = tops[k].y;
            while (t < 1 && len > 1e-5f)
            {
                float far = t; int next = -1;
                for (int i = 0; i < tops.Count; i++)
                    if (Mathf.Abs(tops[i].y - y) <= Step && tops[i].Clip(a, b, out float t0, out float t1) && t0 <= t + 1e-6f && t1 > far)
                    { far = t1; next = i; }
                if (next < 0)
                {
                    var dir = (b - a) / len;
                    hit = new NavMeshHit { position = At(Vector2.Lerp(a, b, t), y), normal = -At(dir, 0), distance = t * len, hit = true };
                    return true;
                }
                t = far; y = tops[next].y;
            }
            hit = new NavMeshHit { position = At(b, y), normal = Vector3.up, distance = len };
            return false;
        }

        // A point where two faces meet, near p (alternating projection); false when they do not meet.
        static bool Portal(Top a, Top b, Vector2 p, out Vector2 q)
        {
            q = p;
            for (int i = 0; i < 20; i++) q = b.Clamp(a.Clamp(q));
            return (a.Clamp(q) - q).sqrMagnitude <= Eps * Eps;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            var tops = Tops();
            if (!Nearest(tops, sourcePosition, Snap, out int s, out var a) || !Nearest(tops, targetPosition, Snap, out int e, out var b))
                return false;
            var status = NavMeshPathStatus.PathComplete;
            var pts = new List<Vector3> { a };
            if (Raycast(tops, a, b, out _))
            {
                // Dijkstra over faces, each entered at the portal nearest to where the last one was entered.
                int n = tops.Count;
                var dist = new float[n]; var prev = new int[n]; var entry = new Vector3[n]; var done = new bool[n];
                for (int i = 0; i < n; i++) { dist[i] = float.PositiveInfinity; prev[i] = -1; }
                dist[s] = 0; entry[s] = a;
                while (true)
                {
                    int i = -1;
                    for (int j = 0; j < n; j++) if (!done[j] && dist[j] < float.PositiveInfinity && (i < 0 || dist[j] < dist[i])) i = j;
                    if (i < 0 || i == e) break;
                    done[i] = true;
                    for (int j = 0; j < n; j++)
                    {
                        if (done[j] || Mathf.Abs(tops[i].y - tops[j].y) > Step || !Portal(tops[i], tops[j], Flat(entry[i]), out var q)) continue;
                        var at = At(q, Mathf.Max(tops[i].y, tops[j].y));
                        float c = dist[i] + Vector3.Distance(entry[i], at);
                        if (c < dist[j]) { dist[j] = c; prev[j] = i; entry[j] = at; }
                    }
                }
                if (float.IsPositiveInfinity(dist[e]))
                {
                    // Unreachable: a partial path to the reached face nearest the target.
                    status = NavMeshPathStatus.PathPartial;
                    float best = float.PositiveInfinity;
                    for (int j = 0; j < n; j++)
                    {
                        if (float.IsPositiveInfinity(dist[j])) continue;
                        var q = At(tops[j].Clamp(Flat(targetPosition)), tops[j].y);
                        float d = Vector3.Distance(q, targetPosition);
                        if (d < best) { best = d; e = j; b = q; }
                    }
                }
                var chain = new List<Vector3>();
                for (int j = e; j != s; j = prev[j]) chain.Add(entry[j]);
                chain.Reverse();
                pts.AddRange(chain);
            }
            pts.Add(b);
            // Straight where it can: skip every corner the line past it can go without.
            var res = new List<Vector3> { pts[0] };
            for (int i = 0; i < pts.Count - 1;)
            {
                int j = pts.Count - 1;
                while (j > i + 1 && Raycast(tops, pts[i], pts[j], out _)) j--;
                res.Add(pts[j]); i = j;
            }
            path.corners = res.ToArray();
            path.status = status;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Radius, height and the avoidance type are stored but never read. Unity's agents use them
        /// to steer round one another.
        /// </summary>
        [SerializeField] float m_Speed = 3.5f, m_AngularSpeed = 120f, m_Acceleration = 8f, m_Radius = 0.5f, m_Height = 2f, m_StoppingDistance;
        [SerializeField] bool m_UpdateRotation = true;
        [SerializeField] ObstacleAvoidanceType m_ObstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        Vector3[] corners = new Vector3[0];
        int next;
        Vector3 dest, vel;
        bool stopped;

        public float speed { get => m_Speed; set => m_Speed = value; }
        public float angularSpeed { get => m_AngularSpeed; set => m_AngularSpeed = value; }
        public float acceleration { get => m_Acceleration; set => m_Acceleration = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get => m_ObstacleAvoidanceType; set => m_ObstacleAvoidanceType = value; }
        /// <summary>
        /// Setting velocity does not move the agent here, and Update overwrites it. In Unity, a
        /// velocity that is set drives the agent.
        /// </summary>
        public Vector3 velocity { get => vel; set => vel = value; }
        public bool isStopped { get => stopped; set => stopped = value; }
        public bool hasPath => next < corners.Length;
        public Vector3 destination { get => dest; set => SetDestination(value); }
        /// <summary>
        /// Here the agent counts as on the mesh when a sample within 0.6 of its position finds a
        /// face. Unity instead reports whether the agent is bound to the NavMesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 0.6f, NavMesh.AllAreas);

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0;
                float d = Vector3.Distance(transform.position, corners[next]);
                for (int i = next + 1; i < corners.Length; i++) d += Vector3.Distance(corners[i - 1], corners[i]);
                return d;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, target, NavMesh.AllAreas, p)) return false;
            corners = p.corners; next = 1; dest = corners[corners.Length - 1];
            return true;
        }

        public void ResetPath() { corners = new Vector3[0]; next = 0; }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var h, Snap, NavMesh.AllAreas)) return false;
            transform.position = h.position;
            ResetPath(); vel = Vector3.zero;
            return true;
        }

        const float Snap = 2f;

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            float left = remainingDistance - m_StoppingDistance;
            if (stopped || !hasPath || left <= 0)
            {
                if (hasPath && left <= 0) ResetPath();
                vel = Vector3.zero;
                return;
            }
            float sp = m_Speed;
            if (m_Acceleration > 0)
                sp = Mathf.Min(Mathf.MoveTowards(vel.magnitude, m_Speed, m_Acceleration * dt), Mathf.Sqrt(2 * m_Acceleration * left));
            float step = Mathf.Min(sp * dt, left);
            Vector3 start = transform.position, pos = start;
            while (step > 0 && next < corners.Length)
            {
                float d = Vector3.Distance(pos, corners[next]);
                if (d <= step) { pos = corners[next++]; step -= d; }
                else { pos += (corners[next] - pos) * (step / d); step = 0; }
            }
            vel = (pos - start) / dt;
            transform.position = pos;
            var flat = new Vector3(vel.x, 0, vel.z);
            if (m_UpdateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), m_AngularSpeed * dt);
        }
    }
}
