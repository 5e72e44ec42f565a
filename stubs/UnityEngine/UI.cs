// Stand-in for Unity's UnityEngine.UIModule (Canvas, CanvasRenderer) and the UnityEngine.UI package (Graphic,
// MaskableGraphic, Image): components that hold their settings. Canvas.willRenderCanvases is raised by the frame
// loop each frame after LateUpdate.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender() { willRenderCanvases?.Invoke(); }
        internal static void ResetAll() { willRenderCanvases = null; }
    }

    public sealed class CanvasRenderer : Component
    {
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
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
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }



}

namespace UnityEngine
{
}
