/*
 * Plays one motorbike arrival on each client. Init builds the bike and rider from templates, adds
 * looping engine sounds, a voice source that drives the rider's jaw and a headlight, and
 * precomputes the path's cumulative lengths and the point where the local listener is closest.
 * Update takes elapsed time as server time minus the shared start, keeps the bike hidden until
 * then, poses it at constant speed, and fires the pass-by sound, the taunt or the scream once
 * each. When the path is used up, End spawns an explosion, a crash sound and a flash, then
 * destroys everything. OnDestroy clears the static flag that Init set.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CybeNia;

/// <summary>The bike follows a fixed path at a fixed speed from a shared start time, so every client poses it the
/// same way; the scream plays just before it dives and crashes at the end of the path.</summary>
internal class DriveByRun : MonoBehaviour
{
    /// <summary>
    /// Set in Init and cleared only in OnDestroy.
    /// </summary>
    internal static bool Running;

    private Vector3[] pts;
    private float[] dist;                    // cumulative arc length at each point
    /// <summary>
    /// Server time in seconds at which the bike is at the path start.
    /// </summary>
    private double start;
    private float speed, total;
    private float passAt, tauntAt;
    private int taunt, passby;
    private bool passDone, tauntDone, screamDone, ended, shown = true;
    private const float DiveTime = 0.7f;     // seconds of barrel roll before the crash
    private float endTime;

    private GameObject bike;
    private Renderer[] renderers;
    private Light[] lights;
    private AudioSource fx, voice;

    internal void Init(Vector3[] p, double s, float v, int t, int pb)
    {
        Running = true;
        // Speed is floored at 5, so endTime is always finite.
        pts = p; start = s; speed = Mathf.Max(5f, v); taunt = t; passby = pb;
        dist = new float[pts.Length];
        // Example: points (0,0,0), (3,0,4), (3,0,10) give dist 0, 5, 11 and total 11; at speed 5,
        // endTime is 2.2 s. A one-point path gives total 0 and ends on the first frame after
        // start.
        for (var i = 1; i < pts.Length; i++) dist[i] = dist[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
        total = dist[dist.Length - 1];
        endTime = total / speed;

        bike = Instantiate(BiddyDriveBy.BikeTemplate);
        BiddyAssets.ClearHideFlags(bike);
        bike.SetActive(true);
        bike.transform.localScale = Vector3.one * Plugin.ModelScale.Value;
        // Places the bike at the path start before the rider and sources are parented to it.
        Pose(0f, 0f);

        var rider = Instantiate(BiddyDriveBy.RiderTemplate, bike.transform, false);
        BiddyAssets.ClearHideFlags(rider);
        rider.transform.localPosition = BiddyDriveBy.RiderSeat;
        rider.transform.localRotation = Quaternion.identity;
        rider.transform.localScale = Vector3.one;
        rider.SetActive(true);
        var riderAnim = rider.GetComponent<Animator>();
        riderAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;   // keep animating even when off-screen
        riderAnim.keepAnimatorStateOnDisable = true;
        // Starts the Ride state at a random point in its cycle.
        riderAnim.Play("Ride", 0, Random.value);

        Loop(BiddyDriveBy.Engine, 0.8f);
        Loop(BiddyDriveBy.Exhaust, 0.55f);
        fx = BiddyAssets.MakeSource(bike, 90f);
        var voiceObj = new GameObject("Voice");
        voiceObj.transform.SetParent(bike.transform, false);
        voiceObj.transform.localPosition = new Vector3(0f, 0.9f, -0.3f);
        voice = BiddyAssets.MakeSource(voiceObj, 110f);
        // The hinge is the bike's right axis at this moment; Attach stores it in the jaw parent's
        // frame and may return null when the rider has no jaw bone.
        BiddyTalker.Attach(rider.transform, voice, bike.transform.right);

        // a single forward spotlight from the nose
        var lightObj = new GameObject("Headlight");
        lightObj.transform.SetParent(bike.transform, false);
        lightObj.transform.localPosition = new Vector3(0f, 0.3f, 2.3f);
        var hd = lightObj.AddHDLight(HDLightTypeAndShape.Spot);
        hd.EnableShadows(false);
        hd.SetIntensity(6000f, LightUnit.Lumen);
        hd.SetRange(35f);
        hd.SetSpotAngle(55f, 0f);
        hd.color = new Color(1f, 0.93f, 0.8f);

        // where along the path is the local player (or the one he spectates) closest? The pass-by sound and the taunt are timed to that point
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // A dead player listens from the spectated player; with no local player, the path's middle
        // point is used.
        var ear = me != null ? (me.isPlayerDead && me.spectatedPlayerScript != null ? me.spectatedPlayerScript.transform.position : me.transform.position) : pts[pts.Length / 2];
        var best = float.MaxValue; var bestAlong = total / 2f;
        // Samples every 0.5 m of arc length, so the closest point is accurate to about that step.
        for (float along = 0f; along <= total; along += 0.5f)
        {
            var d = (PointAt(along) - ear).sqrMagnitude;
            if (d < best) { best = d; bestAlong = along; }
        }
        // Example: closest at 30 m along at 20 m/s gives 1.5 s, so the pass-by plays at 1.3 s and
        // the taunt at 0.7 s; negative times fire on the first frame after start.
        passAt = bestAlong / speed - 0.2f;
        tauntAt = bestAlong / speed - 0.8f;
        Plugin.Log.LogInfo($"drive-by: closest pass {Mathf.Sqrt(best):0.0} m at {bestAlong / speed:0.0} s of {total / speed:0.0} s");
    }

    private void Loop(AudioClip clip, float volume)
    {
        if (clip == null) return;
        var src = BiddyAssets.MakeSource(bike, 140f);
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 6f;
        src.dopplerLevel = 1f;
        src.clip = clip;
        src.loop = true;
        src.volume = volume;
        // Each loop starts at a random offset into its clip.
        src.time = Random.Range(0f, clip.length);
        src.Play();
    }

    private Vector3 PointAt(float s)
    {
        // Clamping lets Pose sample 3 m past either end and get the endpoint. With dist 0, 5, 11
        // and s = 8, the scan stops at i = 2 and t = 0.5, giving the midpoint of the second
        // segment.
        s = Mathf.Clamp(s, 0f, total);
        var i = 1;
        while (i < dist.Length - 1 && dist[i] < s) i++;
        var t = Mathf.InverseLerp(dist[i - 1], dist[i], s);
        return Vector3.Lerp(pts[i - 1], pts[i], t);
    }

    private void Pose(float s, float t)
    {
        var pos = PointAt(s);
        // The heading is the chord between 3 m behind and 3 m ahead; if that collapses, the whole
        // path's direction is used.
        var fwd = PointAt(s + 3f) - PointAt(s - 3f);
        if (fwd.sqrMagnitude < 1e-4f) fwd = pts[pts.Length - 1] - pts[0];
        pos += Vector3.up * (Mathf.Sin(t * 7f) * 0.04f + Mathf.Sin(t * 2.3f) * 0.05f);  // bumps + pavement
        var rot = Quaternion.LookRotation(fwd.normalized) * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.6f) * 4f);
        // Dive ramps from 0 to 1 over the last DiveTime seconds. With endTime 2.2, it starts at
        // 1.5 s; at 1.85 s, dive is 0.5, giving a 0.25 m drop, 7° pitch and 37.5° roll.
        var dive = Mathf.Clamp01((t - (endTime - DiveTime)) / DiveTime);
        if (dive > 0f) { pos += Vector3.down * (dive * dive); rot *= Quaternion.Euler(dive * dive * 28f, 0f, dive * 75f); }
        bike.transform.SetPositionAndRotation(pos, rot);
    }

    private void Show(bool on)
    {
        // shown starts true, so the first call before start really hides the bike.
        if (on == shown) return;
        shown = on;
        // Cached on first use, including inactive children, so the headlight created in Init is
        // switched as well.
        if (renderers == null) { renderers = bike.GetComponentsInChildren<Renderer>(true); lights = bike.GetComponentsInChildren<Light>(true); }
        foreach (var r in renderers) r.enabled = on;
        foreach (var l in lights) l.enabled = on;
    }

    private void Update()
    {
        if (ended) return;
        var t = (float)(NetworkManager.Singleton.ServerTime.Time - start);
        Show(t >= 0f);                          // every client does the same maths every frame, so they all decide this themselves
        if (t < 0f) return;
        var s = t * speed;
        // End runs once; the ended flag stops every later frame.
        if (s >= total) { End(); return; }
        Pose(s, t);

        if (!passDone && t >= passAt && BiddyDriveBy.Passbys.Length > 0)
        {
            passDone = true;
            fx.PlayOneShot(BiddyDriveBy.Passbys[passby % BiddyDriveBy.Passbys.Length]);
        }

        // The scream starts 0.15 s before the dive and also marks the taunt done, so a late taunt
        // never follows it; the else-if allows only one voice clip per frame.
        if (!screamDone && t >= endTime - DiveTime - 0.15f && BiddyDriveBy.Screams.Length > 0)
        {
            screamDone = true; tauntDone = true;
            // Cuts off a taunt that is still playing.
            voice.Stop();
            // Example: with passby 40 and three screams, 40/31 = 1 picks clip 1; the crash uses
            // passby/7, so one number selects different clips for each list.
            var clip = BiddyDriveBy.Screams[(passby / 31) % BiddyDriveBy.Screams.Length];
            voice.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(voice, clip, 1f);
        }
        else if (!tauntDone && t >= tauntAt && BiddyDriveBy.Taunts.Length > 0)
        {
            tauntDone = true;
            var clip = BiddyDriveBy.Taunts[taunt % BiddyDriveBy.Taunts.Length];
            voice.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(voice, clip, 1f);
        }
    }

    private void End()
    {
        ended = true;
        var pos = bike.transform.position + Vector3.up * 0.5f;
        Landmine.SpawnExplosion(pos, true, 0f, 0f);
        if (BiddyDriveBy.Crashes.Length > 0)
            BiddyAssets.PlayAt(BiddyDriveBy.Crashes[(passby / 7) % BiddyDriveBy.Crashes.Length], pos, 110f, 1f, 0f);
        BiddyAssets.VanishFlash(pos + Vector3.up * 0.3f);

        if (voice != null && voice.isPlaying)
        {
            // Detached while keeping its world position, so destroying the bike does not cut off
            // the clip.
            voice.transform.SetParent(null, true);
            Destroy(voice.gameObject, 4f);          // let the clip finish after the bike is gone
        }
        Destroy(bike);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        Running = false;                            // a new arrival may start once this one is gone
        // Also covers this object being destroyed before End ran, so the bike is not left behind.
        if (bike != null) Destroy(bike);
    }
}
