using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace CybeNia;

/// <summary>
/// A motorbike drive-by. The host rolls once per landed day; when a drive-by is scheduled and its
/// time comes, a route past a player out in the open is built, sent to the clients and played
/// on every machine.
/// </summary>
public class BiddyDriveBy : MonoBehaviour
{
    private const string Msg = "CybeNia.DriveBy";

    internal static GameObject BikeTemplate, RiderTemplate;
    internal static AudioClip Engine, Exhaust;
    internal static AudioClip[] Passbys, Taunts, Crashes, Screams;
    internal static readonly Vector3 RiderSeat = new Vector3(0f, 0.12f, -0.32f);
    const float HalfLength = 70f;
    const float HoverHeight = 1f;

    bool rolledToday, scheduled;
    float fireAt;
    internal static BiddyDriveBy Instance; // the scheduler on the host

    void Awake() => Instance = this;

    internal static string FireScheduledNow()
    {
        if (Instance == null) return "no scheduler";
        if (!Instance.scheduled) return Instance.rolledToday ? "rolled today: no drive-by" : "not rolled yet";
        // This only moves the time forward; the host's Update still fires it and retries on
        // failure.
        Instance.fireAt = Time.time;
        return "firing the scheduled drive-by";
    }

    // ==================================================== audio + RPC wiring

    internal static void LoadAssets()
    {
        var b = Plugin.Bundle;
        Engine = b.LoadAsset<AudioClip>("DriveBy_Engine");
        Exhaust = b.LoadAsset<AudioClip>("DriveBy_Exhaust");
        // Clips missing from the bundle are dropped, so any of these arrays can be empty.
        Passbys = Enumerable.Range(1, 3).Select(i => b.LoadAsset<AudioClip>($"DriveBy_Passby{i}")).Where(c => c).ToArray();
        Taunts = Enumerable.Range(1, 6).Select(i => b.LoadAsset<AudioClip>($"DriveBy_VO{i}")).Where(c => c).ToArray();
        Crashes = Enumerable.Range(1, 3).Select(i => b.LoadAsset<AudioClip>($"DriveBy_Crash{i}")).Where(c => c).ToArray();
        Screams = Enumerable.Range(1, 2).Select(i => b.LoadAsset<AudioClip>($"DriveBy_Scream{i}")).Where(c => c).ToArray();
    }

    internal static void OnRoundAwake()
    {
        StartOfRound.Instance.gameObject.AddComponent<BiddyDriveBy>();
        // also on clients: they play the route the host sends
        var mgr = NetworkManager.Singleton ? NetworkManager.Singleton.CustomMessagingManager : null;
        // The handler is registered on every machine, but only clients receive, since Send leaves
        // the host out.
        mgr?.RegisterNamedMessageHandler(Msg, (_, r) => Receive(r));
    }

    static readonly System.Collections.Generic.Dictionary<string, int> rejects = new();

    void Update()
    {
        var s = StartOfRound.Instance;
        if (s == null || !NetworkManager.Singleton || !NetworkManager.Singleton.IsServer) return;
        // Clearing both flags while the ship is in orbit lets the next landing roll again.
        if (s.inShipPhase || !s.shipHasLanded) { rolledToday = scheduled = false; return; }
        if (s.shipIsLeaving) { scheduled = false; return; }

        if (!rolledToday)
        {
            // one roll at the landing - the only roll of the day
            rolledToday = true;
            if (Plugin.DriveBy.Value && s.currentLevel != null && s.currentLevel.spawnEnemiesAndScrap)
            {
                float roll = UnityEngine.Random.value;
                if (roll < Plugin.DriveByChance.Value)
                {
                    scheduled = true;
                    // The drive-by comes 45 s to 8 minutes after the landing.
                    fireAt = Time.time + UnityEngine.Random.Range(45f, 480f);
                    Plugin.Log.LogInfo($"drive-by today (rolled {roll:0.000} < {Plugin.DriveByChance.Value}), in {fireAt - Time.time:0} s");
                }
            }
            return;
        }
        // A failed start retries every 10 s until it succeeds or the ship leaves, which clears the
        // schedule.
        if (scheduled && Time.time >= fireAt) { if (TryStart(null)) scheduled = false; else fireAt = Time.time + 10f; }
    }

    // ================================================= setup (host)

    internal static bool TryStart(PlayerControllerB witness)
    {
        // Only one drive-by at a time, and never during another scene.
        if (DriveByRun.Running || BiddyCutscene.Active || JceScene.AnyRunning) return false;
        if (witness == null)
        {
            var players = StartOfRound.Instance.allPlayerScripts
                .Where(p => p.isPlayerControlled && !p.isPlayerDead && !p.isInsideFactory).ToList();
            // first choice: players outside the ship
            var field = players.Where(p => !p.isInHangarShipRoom).ToList();
            // Players in the ship are used only when nobody is outside it.
            if (field.Count > 0) players = field;
            if (players.Count == 0) return false;
            witness = players[UnityEngine.Random.Range(0, players.Count)];
        }
        else if (witness.isInsideFactory) return false;

        // Each attempt rolls a new bearing, side and offset, so a retry tries a different line.
        for (int attempt = 0; attempt < 80; attempt++)
        {
            var pts = BuildRoute(witness.transform.position);
            if (pts == null) continue;
            // starts one second from now on the server clock
            double start = NetworkManager.Singleton.ServerTime.Time + 1.0;
            float speed = Plugin.DriveBySpeed.Value;
            // Mathf.Max keeps the range valid when no taunt clips loaded; it then always gives 0.
            int taunt = UnityEngine.Random.Range(0, Mathf.Max(1, Taunts.Length));
            // The host picks one number and sends it, so the host and every client receive the
            // same value.
            int passby = UnityEngine.Random.Range(0, 1 << 20);
            Send(pts, start, speed, taunt, passby);
            Play(pts, start, speed, taunt, passby);
            Plugin.Log.LogInfo($"drive-by past {witness.playerUsername} (attempt {attempt + 1}), from {pts[0]} to {pts[pts.Length - 1]}");
            return true;
        }
        Plugin.Log.LogInfo("drive-by: no clear route near " + witness.playerUsername + " (" +
                           string.Join(", ", rejects.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} x{kv.Value}")) + ")");
        rejects.Clear();
        return false;
    }

    static Vector3[] Reject(string why) { rejects[why] = rejects.TryGetValue(why, out int n) ? n + 1 : 1; return null; }

    /// <summary>
    /// A straight line on the navmesh: every sample snapped onto it, and no navmesh edge may be
    /// crossed between samples. Null when the line does not hold.
    /// </summary>
    static Vector3[] StraightOnNavmesh(Vector3 center, Vector3 dir)
    {
        const float step = 4f;
        // HalfLength 70 and step 4 give 36 samples, from 70 m behind the center to 70 m ahead.
        int n = Mathf.RoundToInt(HalfLength / step * 2) + 1;
        var pts = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            var wanted = center + dir * (i * step - HalfLength);
            if (!NavMesh.SamplePosition(wanted, out var hit, 6f, ~0)) return Reject("line off the navmesh");
            var off = new Vector2(hit.position.x - wanted.x, hit.position.z - wanted.z);
            // When the nearest navmesh point drifts more than 3 m sideways, a second sample is
            // taken at the bike template's height before the point is rejected.
            if (off.magnitude > 3f)
            {
                if (BikeTemplate && NavMesh.SamplePosition(new Vector3(wanted.x, BikeTemplate.transform.position.y, wanted.z),
                                                           out var under, 3f, ~0))
                {
                    off = new Vector2(under.position.x - wanted.x, under.position.z - wanted.z);
                    if (off.magnitude < 3f) hit = under;
                }
                if (off.magnitude > 3f) return Reject("line off the navmesh");
            }
            pts[i] = hit.position;
            // NavMesh.Raycast returns true when it meets a mesh edge, so any gap between
            // neighbouring samples fails the line.
            if (i > 0 && NavMesh.Raycast(pts[i - 1], pts[i], out _, ~0))
                return Reject("line crosses a navmesh edge");
        }
        return pts;
    }

    /// <summary>
    /// Fallback when the straight line fails: a path along the navmesh between the two ends,
    /// rejected when it detours too far.
    /// </summary>
    static Vector3[] PathOnNavmesh(Vector3 center, Vector3 dir)
    {
        if (!NavMesh.SamplePosition(center - dir * HalfLength, out var a, 12f, ~0) ||
            !NavMesh.SamplePosition(center + dir * HalfLength, out var b, 12f, ~0))
            return Reject("no navmesh at the ends");
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(a.position, b.position, ~0, path) ||
            path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2)
            return Reject("no path");
        float len = 0f;
        for (int i = 1; i < path.corners.Length; i++) len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
        // The path may be at most 2.8 times the 140 m span, so 392 m.
        if (len > HalfLength * 2f * 2.8f) return Reject("detour");
        return path.corners;
    }

    static Vector3[] BuildRoute(Vector3 w)
    {
        // colliders, rooms and default: what the route is checked against
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        // a straight crossing the witness at a random bearing, a random side, ~10 m off
        Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        // Crossing up with a flat direction gives the flat perpendicular, and its sign picks the
        // side.
        Vector3 right = Vector3.Cross(Vector3.up, d) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
        Vector3 center = w + right * UnityEngine.Random.Range(7f, 13f);

        // ground: straight first; if the straight can't make it, a bent line along the mesh
        Vector3[] pts = StraightOnNavmesh(center, d) ?? PathOnNavmesh(center, d);
        if (pts == null) return null;

        // resample at ~2 m spacing
        var path = new System.Collections.Generic.List<Vector3> { pts[0] };
        for (int i = 1; i < pts.Length; i++)
        {
            // At least one step per segment, so a 4 m segment gives 2 points and a 0.5 m segment
            // gives 1.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(pts[i - 1], pts[i]) / 2f));
            for (int j = 1; j <= n; j++) path.Add(Vector3.Lerp(pts[i - 1], pts[i], j / (float)n));
        }
        // Below 20 points at about 2 m spacing the route is shorter than roughly 38 m.
        if (path.Count < 20) return Reject("too short");

        var p = path.ToArray();
        // smooth the line
        for (int pass = 0; pass < 10; pass++)
        {
            // Each pass averages from a copy of the previous pass, so updated points do not feed
            // their neighbours. Both end points stay fixed, and each point averages a window of up
            // to 7.
            var b = p.ToArray();
            for (int i = 1; i < p.Length - 1; i++)
            {
                var avg = Vector3.zero; int n = 0;
                for (int j = Mathf.Max(0, i - 3); j <= Mathf.Min(p.Length - 1, i + 3); j++) { avg += b[j]; n++; }
                p[i] = avg / n;
            }
        }
        // height from the ground, a hair above it
        for (int i = 0; i < p.Length; i++)
        {
            float y = p[i].y;
            if (Physics.Raycast(p[i] + Vector3.up * 4f, Vector3.down, out var h, 10f, mask, QueryTriggerInteraction.Ignore))
                y = Mathf.Max(y, h.point.y);
            p[i].y = y + HoverHeight;
        }

        // the miss rule: closest approach 6-22 m - close enough to feel, never close enough to touch
        float passDist = p.Min(q => Vector2.Distance(new Vector2(q.x, q.z), new Vector2(w.x, w.z)));
        if (passDist < 6f || passDist > 22f) return Reject("passes at " + passDist.ToString("0") + " m");

        // not over a player anywhere along it: every player, not just the witness
        foreach (var pl in StartOfRound.Instance.allPlayerScripts)
            if (pl.isPlayerControlled && !pl.isPlayerDead && !pl.isInsideFactory &&
                p.Min(q => Vector2.Distance(new Vector2(q.x, q.z),
                    new Vector2(pl.transform.position.x, pl.transform.position.z))) < 3.5f)
                return Reject("runs over " + pl.playerUsername);

        // no hairpins: a real rider doesn't reverse
        for (int i = 2; i < p.Length; i++)
            if (Vector3.Angle(p[i - 1] - p[i - 2], p[i] - p[i - 1]) > 35f) return Reject("hairpin");

        // nothing may stand in the way of the bike, at wheel and at rider height
        for (int i = 1; i < p.Length; i++)
            foreach (float y in new[] { 0.2f, 1.2f })
                if (Physics.Linecast(p[i - 1] + Vector3.up * y, p[i] + Vector3.up * y,
                                     out var hit, mask, QueryTriggerInteraction.Ignore))
                    return Reject("blocked by " + hit.collider.name);

        // in sight: most of the stretch around the closest point must be visible from the witness's eyes
        int closest = 0;
        for (int i = 1; i < p.Length; i++)
            if ((p[i] - w).sqrMagnitude < (p[closest] - w).sqrMagnitude) closest = i;
        Vector3 eye = w + Vector3.up * 1.6f;
        int seen = 0, tried = 0;
        // The window covers up to 12 points each side, tested every second one, so up to 13 rays;
        // with 13 tried, 10 must be clear.
        for (int i = Mathf.Max(0, closest - 12); i <= Mathf.Min(p.Length - 1, closest + 12); i += 2)
        {
            tried++;
            if (!Physics.Linecast(eye, p[i] + Vector3.up * 0.8f, mask, QueryTriggerInteraction.Ignore)) seen++;
        }
        if (seen < tried * 0.7f) return Reject("out of sight");
        return p;
    }

    // ==================================================== network

    static void Send(Vector3[] pts, double start, float speed, int taunt, int passby)
    {
        var mgr = NetworkManager.Singleton.CustomMessagingManager;
        // The host is left out because it plays the route itself right after sending; with no
        // clients there is nothing to send.
        var ids = NetworkManager.Singleton.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (ids.Count == 0) return;
        // The header is 24 bytes (double, float and three ints) plus 12 per point, so 64 leaves
        // room to spare.
        using var w = new FastBufferWriter(64 + pts.Length * 12, Allocator.Temp, -1);
        w.WriteValueSafe(in start);
        w.WriteValueSafe(in speed);
        w.WriteValueSafe(in taunt);
        w.WriteValueSafe(in passby);
        int n = pts.Length;
        w.WriteValueSafe(in n);
        foreach (var q in pts) w.WriteValueSafe(in q);
        mgr.SendNamedMessage(Msg, ids, w, NetworkDelivery.ReliableSequenced);
    }

    static void Receive(FastBufferReader r)
    {
        r.ReadValueSafe(out double start);
        r.ReadValueSafe(out float speed);
        r.ReadValueSafe(out int taunt);
        r.ReadValueSafe(out int passby);
        r.ReadValueSafe(out int n);
        // Each point is a Vector3 of 12 bytes, so a count larger than the bytes left cannot be
        // real; it is dropped before it can size the array.
        if (n < 0 || n > (r.Length - r.Position) / 12) return;
        var pts = new Vector3[n];
        for (int i = 0; i < n; i++) r.ReadValueSafe(out pts[i]);
        Play(pts, start, speed, taunt, passby);
    }

    // ==================================================== play (host and clients)

    /// <summary>
    /// Spawns the run along the shared route on this machine.
    /// </summary>
    static void Play(Vector3[] pts, double start, float speed, int taunt, int passby)
    {
        // Each machine checks its own templates, so a machine missing them skips the run while the
        // others still play it.
        if (BikeTemplate == null || RiderTemplate == null) { Plugin.Log.LogWarning("drive-by: bike not loaded"); return; }
        new GameObject("BiddyDriveBy").AddComponent<DriveByRun>().Init(pts, start, speed, taunt, passby);
    }
}
