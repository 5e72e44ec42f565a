// Stand-in for Unity's UnityEngine.UIModule (Canvas, CanvasRenderer, CanvasGroup) and the UnityEngine.UI package
// (Graphic, Image, RawImage, Text, Selectable...): components that hold their settings. Canvas.willRenderCanvases
// is raised by the frame loop each frame after LateUpdate.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;
        internal static void RaiseWillRender() { preWillRenderCanvases?.Invoke(); willRenderCanvases?.Invoke(); }
        internal static void ResetAll() { willRenderCanvases = null; preWillRenderCanvases = null; }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
        Color m_Color = Color.white;
        public void Clear() { }
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Texture mainTexture => null;
        public virtual void SetNativeSize() { }
    }
    public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
        public override void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
    }



}

namespace UnityEngine
{
}
