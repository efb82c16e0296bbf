// Stand-in for TextMeshPro (TMPro.TMP_InputField): holders of text; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    [RequireComponent(typeof(RectTransform))]
    public class TMP_InputField : MonoBehaviour
    {
        [SerializeField] string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
