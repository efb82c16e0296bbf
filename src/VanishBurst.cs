using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CybeNia;

/// <summary>
/// A point light that flashes up in a blink and fades out well inside the 3 s its object lives.
/// The vanish uses the warm default; BlinkFlash sets a brighter blue-white one.
/// </summary>
public class VanishBurst : MonoBehaviour
{
    private const float Rise = 0.08f;
    private const float Fade = 2.5f;

    public float intensity = 1200f;
    public Color color = new Color(1f, 0.8f, 0.5f);

    private HDAdditionalLightData glow;
    private float age;

    // Start rather than Awake, so the values set right after AddComponent are the ones used.
    private void Start()
    {
        glow = gameObject.AddHDLight(HDLightTypeAndShape.Point);
        glow.SetColor(color);
        glow.SetRange(12f);
        glow.EnableShadows(false);
        glow.SetIntensity(0f, LightUnit.Lumen);
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Full brightness after 0.08 s, then an eased fade that is dark 2.58 s in.
        float k = age < Rise ? age / Rise : 1f - Mathf.Clamp01((age - Rise) / Fade);
        glow.SetIntensity(intensity * k * k, LightUnit.Lumen);
    }
}
