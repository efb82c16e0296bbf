using UnityEngine;

namespace CybeNia;

/// <summary>Moves a model's jaw bone (FACIAL_C_Jaw) with the loudness of the audio source it speaks through.</summary>
public class BiddyTalker : MonoBehaviour
{
    private const float MaxDegrees = 14f;

    [SerializeField] private AudioSource source;
    [SerializeField] private Transform jaw;
    [SerializeField] private Quaternion jawRest;
    [SerializeField] private Vector3 axisInHead;
    private readonly float[] samples = new float[256];
    private float open, peak;

    internal float Open => open;

    /// <summary>hingeRight is the world direction the jaw hinges around; it is stored in the frame of the jaw's
    /// parent so it follows the head through every animation.</summary>
    public static BiddyTalker Attach(Transform model, AudioSource source, Vector3 hingeRight)
    {
        var jaw = FindChild(model, "FACIAL_C_Jaw");
        if (!jaw || !jaw.parent)
        {
            Plugin.Log.LogWarning($"{model.name}: no jaw bone (old asset bundle?), no talking animation");
            return null;
        }
        var t = model.gameObject.AddComponent<BiddyTalker>();
        t.source = source;
        t.jaw = jaw;
        t.jawRest = jaw.localRotation;
        // The hinge is kept in the parent's local frame, so it turns with the head.
        t.axisInHead = jaw.parent.InverseTransformDirection(hingeRight).normalized;
        return t;
    }

    internal static Transform FindChild(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform c in t)
        {
            var f = FindChild(c, name);
            if (f) return f;
        }
        return null;
    }

    private float Level(float dt)
    {
        // When the source is silent, peak decays with a 1 s time constant, three times faster than
        // while speaking.
        if (!source || !source.isPlaying) { peak *= Mathf.Exp(-dt); return 0f; }
        source.GetOutputData(samples, 0);
        float s = 0f;
        foreach (var v in samples) s += v * v;
        var rms = Mathf.Sqrt(s / samples.Length);
        // peak is floored at 1e-4, so the division below never divides by zero.
        peak = Mathf.Max(rms, peak * Mathf.Exp(-dt / 3f), 1e-4f);
        // A ratio to peak at or under 0.18 keeps the jaw closed, and 0.78 or more opens it fully.
        // A ratio of 0.48 gives 0.5, which is 7°.
        return Mathf.Clamp01((rms / peak - 0.18f) / 0.6f);
    }

    // LateUpdate, once the animator has posed the body: the jaw is reset to its rest rotation and then
    // opened around the hinge axis by the smoothed level, opening faster than it closes.
    private void LateUpdate()
    {
        if (!jaw) return;
        var dt = Time.deltaTime;
        var level = Level(dt);
        // The jaw opens at rate 30 and closes at rate 16, per second of frame time.
        open = Mathf.Lerp(open, level, Mathf.Clamp01(dt * (level > open ? 30f : 16f)));
        // The jaw is reset every frame so the opening is applied once rather than piling up.
        jaw.localRotation = jawRest;
        if (open > 0.002f)
            jaw.rotation = Quaternion.AngleAxis(open * MaxDegrees, jaw.parent.TransformDirection(axisInHead)) * jaw.rotation;
    }
}
