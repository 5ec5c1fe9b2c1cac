// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and Sprite (no engine here): plain state, nothing drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class CanvasRenderer : Component { }

    public class Sprite : Object
    {
        public Vector4 border;
    }
}
