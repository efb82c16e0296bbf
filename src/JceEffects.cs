using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace CybeNia;

/// <summary>A ring of fire on the ground: it spreads out from where it was lit, burns down and removes itself.</summary>
public class JceFireRing : MonoBehaviour
{
    private const int Flames = 16;
    private const float Life = 1.4f;
    private const float StartRadius = 0.4f;
    private const float EndRadius = 3.2f;

    private readonly List<Transform> flames = new();
    private HDAdditionalLightData glow;
    private float age;

    private void Start()
    {
        for (int i = 0; i < Flames; i++)
        {
            var flame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(flame.GetComponent<Collider>());
            flame.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            flame.transform.SetParent(transform, false);
            flame.transform.localRotation = Quaternion.Euler(0f, i * 360f / Flames, 0f);
            flames.Add(flame.transform);
        }
        glow = gameObject.AddHDLight(HDLightTypeAndShape.Point);
        glow.SetColor(new Color(1f, 0.45f, 0.1f));
        glow.EnableShadows(false);
        Destroy(gameObject, Life);
    }

    private void Update()
    {
        age += Time.deltaTime;
        float p = Mathf.Clamp01(age / Life);
        // Spreads fast and slows down, while the flames burn down to nothing.
        float radius = Mathf.Lerp(StartRadius, EndRadius, 1f - (1f - p) * (1f - p));
        float height = Mathf.Max(0.01f, Mathf.Lerp(0.6f, 0f, p));
        foreach (Transform flame in flames)
        {
            flame.localPosition = flame.localRotation * Vector3.forward * radius + Vector3.up * (height / 2f);
            flame.localScale = new Vector3(0.12f, height, 0.12f);
        }
        glow.SetRange(radius + 2f);
        glow.SetIntensity(Mathf.Lerp(900f, 0f, p), LightUnit.Lumen);
    }
}

/// <summary>One slash of the storm: it stretches out to its full length, thins and is gone within a quarter second.</summary>
public class JceStreak : MonoBehaviour
{
    private const float Grow = 0.06f;
    private const float Life = 0.25f;

    public float length = 2f;
    private float age;

    private void Awake()
    {
        transform.localScale = new Vector3(0.03f, 0.03f, 0.01f);
        Destroy(gameObject, Life);
    }

    private void Update()
    {
        age += Time.deltaTime;
        float stretch = Mathf.Clamp01(age / Grow);
        float thick = 0.03f * (1f - Mathf.Clamp01((age - Grow) / (Life - Grow))) + 0.002f;
        transform.localScale = new Vector3(thick, thick, Mathf.Max(0.01f, length * stretch));
    }
}

/// <summary>When a screen cut line was drawn, so the overlay can thin and fade it with age.</summary>
public class JceLineAge : MonoBehaviour
{
    public float born;
}

/// <summary>The captured frame on the overlay, breaking into pieces that fly apart and fade out within a second.</summary>
public class JceShards : RawImage
{
    private const int Columns = 6;
    private const int Rows = 4;
    private const float Life = 1.1f;

    private readonly List<(RawImage piece, Vector2 velocity, float spin)> pieces = new();
    private float age;

    private void Start()
    {
        Vector2 size = rectTransform.rect.size;
        for (int x = 0; x < Columns; x++)
            for (int y = 0; y < Rows; y++)
            {
                var piece = new GameObject("Shard").AddComponent<RawImage>();
                piece.texture = texture;
                var min = new Vector2(x / (float)Columns, y / (float)Rows);
                var max = new Vector2((x + 1) / (float)Columns, (y + 1) / (float)Rows);
                piece.uvRect = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
                RectTransform rt = piece.rectTransform;
                rt.SetParent(rectTransform, false);
                rt.anchorMin = min;
                rt.anchorMax = max;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                // Each piece flies out from the middle of the screen, the outer ones fastest.
                Vector2 fromMiddle = (min + max) / 2f - new Vector2(0.5f, 0.5f);
                pieces.Add((piece, Vector2.Scale(fromMiddle, size) * Random.Range(1.5f, 3f) + Random.insideUnitCircle * 80f, Random.Range(-240f, 240f)));
            }
        // From here the frame shows only through its pieces.
        color = Color.clear;
    }

    private void Update()
    {
        age += Time.deltaTime;
        float alpha = 1f - Mathf.Clamp01(age / Life);
        foreach (var (piece, velocity, spin) in pieces)
        {
            if (!piece) continue;
            piece.rectTransform.anchoredPosition += velocity * Time.deltaTime;
            piece.rectTransform.localRotation *= Quaternion.Euler(0f, 0f, spin * Time.deltaTime);
            piece.color = new Color(1f, 1f, 1f, alpha);
        }
    }
}
