// Stand-in for HDRP (UnityEngine.Rendering.HighDefinition): light, camera and material settings that keep their values; the light data drives the Light beside it.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen }
    public enum HDLightTypeAndShape { Point, Spot, Directional }

    public class HDAdditionalLightData : MonoBehaviour
    {
        [SerializeField] float m_Intensity;
        [SerializeField] LightUnit m_LightUnit = LightUnit.Lumen;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_ColorTemperature = -1f, m_InnerSpotPercent;

        Light Light => GetComponent<Light>();
        public Color color { get => m_Color; set => SetColor(value); }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            m_Intensity = intensity; m_LightUnit = unit;
            // The value goes to Light.intensity unchanged, whatever the unit. HDRP converts it
            // from the given unit, such as lumen, into the Light's own.
            if (Light) Light.intensity = intensity;
        }
        public void SetColor(Color color, float colorTemperature = -1f)
        {
            m_Color = color;
            if (colorTemperature >= 0f) m_ColorTemperature = colorTemperature;
            if (Light) Light.color = color;
        }
        public void SetRange(float range) { if (Light) Light.range = range; }
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            m_InnerSpotPercent = innerSpotPercent;
            if (Light) Light.spotAngle = angle;
        }
        public void EnableShadows(bool enabled) { if (Light) Light.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
    }

    public static class GameObjectExtension
    {
        /// <summary>Adds a Light of the shape's type and the HDRP data that drives it.</summary>
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            gameObject.AddComponent<Light>().type = lightTypeAndShape == HDLightTypeAndShape.Spot ? LightType.Spot
                : lightTypeAndShape == HDLightTypeAndShape.Directional ? LightType.Directional : LightType.Point;
            return gameObject.AddComponent<HDAdditionalLightData>();
        }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.customRenderingSettings = customRenderingSettings;
            data.backgroundColorHDR = backgroundColorHDR;
        }
    }

    public static class HDMaterial
    {
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);

        /// <summary>Sets the keywords from the material's values: transparency and the texture maps it has.</summary>
        public static bool ValidateMaterial(Material material)
        {
            // Only these five keywords are set here, and the result is always true. HDRP's
            // ValidateMaterial resets all keywords and passes of an HDRP material.
            Key(material, "_SURFACE_TYPE_TRANSPARENT", material.GetFloat("_SurfaceType") == 1f);
            Key(material, "_NORMALMAP", material.GetTexture("_NormalMap"));
            Key(material, "_MASKMAP", material.GetTexture("_MaskMap"));
            Key(material, "_DETAIL_MAP", material.GetTexture("_DetailMap"));
            Key(material, "_EMISSIVE_COLOR_MAP", material.GetTexture("_EmissiveColorMap"));
            return true;
        }
        static void Key(Material m, string keyword, bool on) { if (on) m.EnableKeyword(keyword); else m.DisableKeyword(keyword); }
    }
}
