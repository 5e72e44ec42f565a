/*
 * Shows a two-part portal indicator on the crosshair while the player holds the portal gun: the
 * left half reflects portal A in blue and the right half reflects portal B in orange. Subscribe
 * hooks OnWillRender to Canvas.willRenderCanvases once. Each call finds the crosshair root and
 * hides the indicator when the root is missing, the plugin disables it, or no hand holds the gun.
 * Otherwise it creates or rebuilds the UI objects and updates each half's sprite and colour.
 * Exceptions are caught in the callback and logged once per distinct message.
 */
using System;
using System.Collections.Generic;
using PortalGun.Core;
using PortalGun.Game.Portals;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun.Game.UI
{
    /// <summary>
    /// Blue and orange portal indicators placed under the game's crosshair
    /// root (CL_UIManager.crosshairController.crosshairRoot), so they follow
    /// its transform.
    ///
    /// Visibility is evaluated every frame while the canvases render.
    /// </summary>
    public static class PortalIndicator
    {
        static readonly Color BlueColor = new Color(0.10f, 0.50f, 1.00f, 1f);
        static readonly Color OrangeColor = new Color(1.00f, 0.50f, 0.10f, 1f);
        /// <summary>
        /// Alpha used for a side whose portal is not active.
        /// </summary>
        const float OutlineAlpha = 0.45f;
        /// <summary>
        /// Scale applied to the unit-sized container, which makes the indicator 64 by 64 units
        /// under the crosshair root.
        /// </summary>
        const float CrosshairSize = 64f;

        /// <summary>
        /// The root the current container was built under. It is compared against the live root
        /// each frame to detect a replaced crosshair.
        /// </summary>
        static Transform _root;
        static GameObject _container;
        static Image _left;
        static Image _right;
        static bool _subscribed;

        /// <summary>Set by the plugin: whether the indicator may be shown.</summary>
        public static Func<bool> EnabledProvider = () => true;

        public static void Subscribe()
        {
            // Guards against adding the handler twice, which would run each frame's update twice.
            if (_subscribed) return;
            _subscribed = true;
            Canvas.willRenderCanvases += OnWillRender;
        }

        static void OnWillRender()
        {
            try
            {
                CL_UIManager ui = CL_UIManager.instance;
                Transform root = ui != null && ui.crosshairController != null
                    ? ui.crosshairController.crosshairRoot
                    : null;
                if (root == null) { Hide(); return; }
                // Either check failing hides an existing container without destroying it, so it
                // can be shown again cheaply.
                if (!EnabledProvider() || !HoldingPortalGun()) { Hide(); return; }

                // Rebuild when our container was destroyed or the crosshair
                // root has been replaced.
                if (_container == null || _root != root) { _container = null; Create(root); }
                // Re-shows a container that Hide deactivated on an earlier frame.
                if (!_container.activeSelf) _container.SetActive(true);

                // The left half always shows portal A and the right half portal B. The active flag
                // selects the filled sprite over the outline.
                Set(_left, true, PortalManager.IsActive(PortalId.A), PortalId.A, BlueColor);
                Set(_right, false, PortalManager.IsActive(PortalId.B), PortalId.B, OrangeColor);
            }
            catch (Exception e) { LogOnce(e.GetType().Name + ": " + e.Message); }
        }

        static bool HoldingPortalGun()
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || p.hands == null) return false;
            for (int i = 0; i < p.hands.Length; i++)
            {
                var h = p.hands[i];
                // Matches by prefab name in any hand, so the gun counts in whichever hand it is
                // held.
                if (h != null && h.inventoryHand?.currentItem?.prefabName == "Item_PortalGun")
                    return true;
            }
            return false;
        }

        static void Hide()
        {
            if (_container != null && _container.activeSelf) _container.SetActive(false);
        }

        static void Set(Image img, bool left, bool active, PortalId id, Color c)
        {
            Sprite s = PortalIndicatorSprites.Get(left, active);
            // Assigns only on change, so frames with no state change write nothing to the Image.
            if (img.sprite != s) img.sprite = s;
            // Inactive portals are drawn at reduced alpha.
            c.a = active ? 1f : OutlineAlpha;
            // PortalEffects.IndicatorTint gets the final say over the colour, after the alpha has
            // been set.
            c = PortalEffects.IndicatorTint(id, c);
            if (img.color != c) img.color = c;
        }

        static void Create(Transform root)
        {
            GameObject container = new GameObject("PortalGun_Indicator",
                typeof(RectTransform));
            RectTransform rt = (RectTransform)container.transform;
            rt.SetParent(root, false);
            rt.localPosition = Vector3.zero;
            // The sides are unit-sized; scaling the parent sets the on-screen size.
            rt.localScale = Vector3.one * CrosshairSize;
            rt.sizeDelta = Vector2.one;
            // As the last sibling, the container draws after the crosshair's other children,
            // placing the indicator on top.
            rt.SetAsLastSibling();

            // Both halves fill the same unit square; each sprite's own shape confines it to its
            // side.
            _left = MakeSide(container.transform, "Left");
            _right = MakeSide(container.transform, "Right");
            _container = container;
            _root = root;
        }

        static Image MakeSide(Transform parent, string name)
        {
            GameObject o = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rt = (RectTransform)o.transform;
            rt.SetParent(parent, false);
            rt.localPosition = Vector3.zero;
            rt.localScale = Vector3.one;
            rt.sizeDelta = Vector2.one;
            Image img = o.GetComponent<Image>();
            // Because the images are not raycast targets, they do not intercept UI pointer events
            // meant for whatever lies beneath.
            img.raycastTarget = false;
            img.preserveAspect = false;
            return img;
        }

        static readonly HashSet<string> LoggedErrors = new HashSet<string>();

        /// <summary>
        /// willRenderCanvases fires every frame, so a repeating error would flood the log. Each
        /// distinct message is logged only once for as long as the set lives.
        /// </summary>
        static void LogOnce(string msg)
        {
            if (LoggedErrors.Add(msg))
                Plugin.Log?.LogError("PortalIndicator: " + msg);
        }
    }
}
