using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CybeNia;

/// <summary>
/// A short cinematic when Biddy appears for a player: a separate camera first holds
/// a slow push in on Biddy’s face, then swings wider round him, and when he vanishes
/// holds on the spot he was until he is gone. Letterbox bars frame the shot.
/// Client-side only, at most 16s, ended early by his death or the player’s.
/// </summary>
public class BiddyCutscene : MonoBehaviour
{
    internal static bool Active;
    internal static bool Protected => Active || BiddyBlessing.Invincible;

    private const float CloseUpTime = 2.6f;
    private const float MaxTime = 16f;
    private BiddyAI biddy;
    private PlayerControllerB me;
    private Camera cam, gameCam;
    private GameObject bars;
    private float time;
    private bool ended;
    private bool visorWasActive;
    private float endTimer = -1f;
    private int phase = -1;
    private List<Renderer> hiddenBody = new();

    public static void Play(BiddyAI b)
    {
        // Only one cutscene at a time; later calls while one runs are ignored.
        if (Active) return;
        new GameObject("BiddyCutscene").AddComponent<BiddyCutscene>().Begin(b);
    }

    private void Begin(BiddyAI b)
    {
        // Set first, so Protected covers the player from the first frame.
        Active = true;
        biddy = b;
        me = GameNetworkManager.Instance.localPlayerController;
        gameCam = me.gameplayCamera;

        cam = gameObject.AddComponent<Camera>();
        cam.CopyFrom(gameCam);
        // CopyFrom brings only camera *settings*, not the HDRP components — without
        // these the new camera renders black and the cutscene looks totally broken.
        var hd = GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
        if (hd == null) hd = gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
        var src = gameCam.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
        if (src != null) src.CopyTo(hd);
        // Only the cutscene camera renders until End turns the game camera back on.
        gameCam.enabled = false;
        cam.enabled = true;

        me.disableMoveInput = true;
        me.disableLookInput = true;
        // Hide the visor and the player's own body so neither gets in front of the
        // cutscene camera.
        visorWasActive = me.localVisor && me.localVisor.gameObject.activeSelf;
        if (me.localVisor) me.localVisor.gameObject.SetActive(false);
        hiddenBody = HideOwnBody(me);
        HUDManager.Instance.HideHUD(true);
        bars = MakeLetterbox();
        Plugin.Log.LogInfo("cutscene: start");
    }

    /// Hide the local player's avatar and held item, returning what was hidden for
    /// ShowOwnBody.
    internal static List<Renderer> HideOwnBody(PlayerControllerB p)
    {
        var hidden = new List<Renderer>();
        if (!p) return hidden;
        var held = p.currentlyHeldObjectServer
            ? p.currentlyHeldObjectServer.GetComponentsInChildren<Renderer>()
            : new Renderer[0];
        foreach (var r in p.GetComponentsInChildren<Renderer>().Concat(held))
            if (r && r.enabled) { r.enabled = false; hidden.Add(r); }
        return hidden;
    }

    internal static void ShowOwnBody(List<Renderer> hidden)
    {
        foreach (var r in hidden)
            if (r) r.enabled = true;
        hidden.Clear();
    }

    /// Black bars at the top and bottom of the screen, on their own overlay canvas.
    internal static GameObject MakeLetterbox()
    {
        var go = new GameObject("BiddyLetterbox");
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sort order draws the bars over overlay canvases with a lower order. Each bar
        // covers 12% of the screen height.
        canvas.sortingOrder = 500;
        foreach (bool top in new[] { true, false })
        {
            var img = new GameObject(top ? "Top" : "Bottom").AddComponent<Image>();
            img.color = Color.black;
            img.transform.SetParent(go.transform, false);
            var r = img.rectTransform;
            r.anchorMin = new Vector2(0, top ? 0.88f : 0f);
            r.anchorMax = new Vector2(1, top ? 1f : 0.12f);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }
        return go;
    }

    private void LateUpdate()
    {
        if (ended) return;
        time += Time.deltaTime;
        bool biddyGone = !biddy || biddy.isEnemyDead;
        // Once the vanish hold has started, Biddy being gone no longer ends the scene, so the
        // countdown can finish.
        if (!me || me.isPlayerDead || time > MaxTime || (biddyGone && endTimer < 0))
        {
            End();
            return;
        }
        // Gone during the hold: the camera stays where it is while the countdown runs out.
        if (biddyGone) { endTimer -= Time.deltaTime; if (endTimer <= 0) End(); return; }
        // State 4 picks the vanish shot. Otherwise the close-up runs for the first 2.6s, then the
        // wide shot.
        int want = biddy.currentBehaviourStateIndex == BiddyAI.Vanish ? 2 : time < CloseUpTime ? 0 : 1;
        // On a change of phase the camera jumps to the new shot instead of easing across.
        bool cut = want != phase; phase = want; // phase entered this frame: place, don't glide
        var eye = biddy.eye.position;
        // Flat direction from his eye toward the player's camera. Within 0.1m it falls back to his
        // own forward.
        var aim = (gameCam.transform.position - eye); aim.y = 0; var fwd = aim.sqrMagnitude > 0.01f ? aim.normalized : biddy.transform.forward;
        Vector3 camPos, lookAt; float fov;
        switch (phase)
        {
            // beat 1: slow push in on his face
            case 0:
                var right = Vector3.Cross(Vector3.up, fwd);
                // Eases from 1.6m to 1.15m over 2.6s; at 1.3s it is 1.375m.
                float t = Mathf.Lerp(1.6f, 1.15f, time / CloseUpTime);
                camPos = Clear(eye, eye + fwd * t + right * 0.3f - Vector3.up * 0.1f);
                lookAt = eye - Vector3.up * 0.05f;
                fov = 48f;
                break;
            // beat 2: wider, swinging round him
            case 1:
                var mid = biddy.transform.position + Vector3.up * (biddy.eye.localPosition.y * 0.7f);
                // The angle goes from 30° at 2.6s to 65° at 6.6s, then holds.
                var swing = Quaternion.AngleAxis(Mathf.Lerp(30f, 65f, Mathf.Clamp01((time - CloseUpTime) / 4f)), Vector3.up) * fwd;
                camPos = Clear(mid, mid + swing * 2.6f + Vector3.up * 0.25f);
                lookAt = mid;
                fov = 55f;
                break;
            // vanish: from the player's own view, hold on the spot he was
            default:
                camPos = gameCam.transform.position;
                lookAt = biddy.model.position + Vector3.up * 0.8f;
                fov = 72f;
                // Set only once, when every renderer of his model is off. End follows 0.6s later.
                if (endTimer < 0 && !AnyRendererVisible()) endTimer = 0.6f; // hold a moment once he's gone
                break;
        }
        var rot = Quaternion.LookRotation(lookAt - camPos);
        if (cut) { transform.SetPositionAndRotation(camPos, rot); cam.fieldOfView = fov; }
        else     { const float smooth = 6f;
                   // At 60fps s is 0.1, closing a tenth of the gap each frame. The clamp stops
                   // overshoot on frames longer than 1/6s.
                   float s = Mathf.Clamp01(Time.deltaTime * smooth);
                   transform.SetPositionAndRotation(Vector3.Lerp(transform.position, camPos, s),
                                                     Quaternion.Slerp(transform.rotation, rot, s));
                   cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, fov, s); }
        if (endTimer >= 0) { endTimer -= Time.deltaTime; if (endTimer <= 0) End(); }
    }

    private bool AnyRendererVisible()
    {
        if (!biddy) return false;
        foreach (var r in biddy.model.GetComponentsInChildren<Renderer>())
            if (r.enabled) return true;
        return false;
    }

    /// Keep the chase camera out of the walls of its own cutscene.
    internal static Vector3 Clear(Vector3 from, Vector3 to)
    {
        var d = to - from;
        if (Physics.Raycast(from, d.normalized, out var hit, d.magnitude,
                            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return from + d.normalized * Mathf.Max(0.3f, hit.distance - 0.25f);
        return to;
    }

    private void End()
    {
        // End calls Destroy and OnDestroy calls End, so this guard keeps the restore to a single
        // run.
        if (ended) return;
        ended = true;
        if (gameCam) gameCam.enabled = true;
        if (me)
        {
            me.disableMoveInput = false;
            me.disableLookInput = false;
            if (me.localVisor && visorWasActive) me.localVisor.gameObject.SetActive(true);
        }
        ShowOwnBody(hiddenBody);
        if (HUDManager.Instance) HUDManager.Instance.HideHUD(false);
        if (bars) Destroy(bars);
        Active = false;
        Plugin.Log.LogInfo($"cutscene: end after {time:0.0}s");
        Destroy(gameObject);
    }

    /// <summary>
    /// If the object is destroyed some other way, the player, HUD and camera are still restored.
    /// </summary>
    private void OnDestroy() { if (!ended) End(); }
}

/// While protected (during the scene or a blessing), the local player takes no
/// damage and cannot die.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
static class CutsceneNoDamagePatch
{
    /// <summary>
    /// Returning false skips the original. Only the local player is spared; other players take
    /// damage as usual.
    /// </summary>
    static bool Prefix(PlayerControllerB __instance) =>
        !BiddyCutscene.Protected || __instance != GameNetworkManager.Instance.localPlayerController;
}
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
static class CutsceneNoDeathPatch
{
    /// <summary>
    /// High priority runs this before prefixes of normal priority on KillPlayer.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    static bool Prefix(PlayerControllerB __instance) =>
        !BiddyCutscene.Protected || __instance != GameNetworkManager.Instance.localPlayerController;
}
