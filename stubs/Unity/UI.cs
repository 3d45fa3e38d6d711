// Stand-in for Unity's UI (Canvas, CanvasGroup, UnityEngine.UI.Image): plain components, drawing does nothing.
namespace UnityEngine
{
    public enum RenderMode { WorldSpace = 2 }

    public class Canvas : Behaviour, INeedsRectTransform
    {
        private RenderMode mode;

        public RenderMode renderMode { get => mode; set => mode = value; }
    }

    public class CanvasGroup : Behaviour
    {
        private bool isInteractable = true;

        public bool interactable { get => isInteractable; set => isInteractable = value; }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour, INeedsRectTransform
    {
        private Sprite shown;
        private Color tint = Color.white;
        private bool raycast = true;

        public Sprite sprite { get => shown; set => shown = value; }
        public Color color { get => tint; set => tint = value; }
        public bool raycastTarget { get => raycast; set => raycast = value; }
    }
}
