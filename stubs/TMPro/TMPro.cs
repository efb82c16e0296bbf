// Stand-in for TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI, TMP_InputField): holders of text; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public string text { get => m_text; set => m_text = value; }
    }
    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_InputField : MonoBehaviour
    {
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
