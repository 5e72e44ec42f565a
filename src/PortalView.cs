using UnityEngine;

namespace PortalGun
{
    // The door's dark pane as a window onto the partner door: each frame a view camera, posed
    // where the eye would be after passing through, renders into a texture shown on the pane.
    // While the other colour is closed the plain pane shows.
    public class PortalView : MonoBehaviour
    {
        private Portal portal;
        private MeshRenderer pane;
        private Material plain;
        private Material window;
        private Camera view;
        private RenderTexture texture;

        // The views draw once the player's camera is about to, after it has moved and tilted.
        internal static void Hook()
        {
            Camera.onPreCull += BeforeCull;
        }

        private static void BeforeCull(Camera eye)
        {
            if (eye == null || eye != Camera.main) return;
            for (int i = 0; i < 2; i++)
                if (Portal.Open[i] != null && Portal.Open[i].view != null) Portal.Open[i].view.Draw(eye);
        }

        internal void Init(Portal portal, GameObject pane)
        {
            this.portal = portal;
            this.pane = pane.GetComponent<MeshRenderer>();
            plain = this.pane.sharedMaterial;

            // No collider: everything under a door counts as part of it.
            var go = new GameObject("PortalViewCamera") { layer = 2 };
            go.transform.SetParent(transform, false);
            view = go.AddComponent<Camera>();
            view.enabled = false;                       // drawn by hand, before the eye draws
            texture = new RenderTexture(Screen.width, Screen.height, 24);
            view.targetTexture = texture;
            window = new Material(Shader.Find("Sprites/Default")) { mainTexture = texture, color = Color.white };
        }

        private void Draw(Camera eye)
        {
            Portal other = portal.Other;
            if (other == null)
            {
                pane.sharedMaterial = plain;
                return;
            }
            Transform e = eye.transform;
            view.transform.SetPositionAndRotation(PortalMath.Through(portal, other, e.position),
                                                  PortalMath.Turn(portal, other) * e.rotation);
            view.fieldOfView = eye.fieldOfView;
            view.nearClipPlane = eye.nearClipPlane;
            view.farClipPlane = eye.farClipPlane;
            // The near plane lies in the partner door's surface, so the wall it is cut into doesn't
            // hide the far side.
            view.ResetProjectionMatrix();
            Matrix4x4 toView = view.worldToCameraMatrix;
            Vector3 n = toView.MultiplyVector(other.Normal);
            Vector3 o = toView.MultiplyPoint(other.transform.position);
            view.projectionMatrix = view.CalculateObliqueMatrix(new Vector4(n.x, n.y, n.z, -Vector3.Dot(o, n)));
            // The view starts behind the partner door, so that door is hidden while it draws.
            other.SetHidden(true);
            view.Render();
            other.SetHidden(false);
            pane.sharedMaterial = window;
        }

        private void OnDestroy()
        {
            if (texture != null)
            {
                texture.Release();
                Destroy(texture);
            }
            if (window != null) Destroy(window);
        }
    }
}
