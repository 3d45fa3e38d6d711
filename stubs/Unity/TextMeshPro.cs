// Stand-in for TextMeshPro as Il2CppInterop names it (Il2CppTMPro): plain text components, drawing does nothing.
using UnityEngine;

namespace Il2CppTMPro
{
    [Flags]
    public enum FontStyles { Bold = 1 }

    public enum TextAlignmentOptions { Center }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Behaviour, INeedsRectTransform
    {
        private string shown = "";
        private TMP_FontAsset fontAsset;
        private float size = 36f;
        private Color tint = Color.white;
        private TextAlignmentOptions align;
        private bool wrap = true;
        private bool raycast = true;
        private FontStyles style;
        private Material material;

        public string text { get => shown; set => shown = value; }
        public TMP_FontAsset font { get => fontAsset; set => fontAsset = value; }
        public float fontSize { get => size; set => size = value; }
        public Color color { get => tint; set => tint = value; }
        public TextAlignmentOptions alignment { get => align; set => align = value; }
        public bool enableWordWrapping { get => wrap; set => wrap = value; }
        public bool raycastTarget { get => raycast; set => raycast = value; }
        public FontStyles fontStyle { get => style; set => style = value; }
        public Material fontMaterial => material != null ? material : material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshProUGUI : TMP_Text { }
}
