// Stand-in for UnityEngine.UI and TMPro (Unity's UI and TextMeshPro): graphics, images and texts.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { BottomLeft, Center }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        // Cada texto nuevo que se ve en pantalla (el runner lo imprime).
        internal static Action<TMP_Text, string> Mostrado;
        string texto;
        /// <summary>
        /// Font, size, wrapping, alignment and outline are only stored here; nothing lays out or
        /// renders the text, unlike TextMeshPro.
        /// </summary>
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public string text
        {
            get => texto;
            set
            {
                if (texto != value) Mostrado?.Invoke(this, value);
                texto = value;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
