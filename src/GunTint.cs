using UnityEngine;

namespace PortalGun
{
    // On the held gun: its renderers and lights show the colour of its effects, the shot's
    // own colour for a moment after a shot and the next shot's colour otherwise.
    public class GunTint : MonoBehaviour
    {
        private HandItem gun;

        private void Awake()
        {
            gun = GetComponent<HandItem>();
        }

        // Polled every frame: the colour turns back with no event once the flash is over.
        private void LateUpdate()
        {
            if (gun != null && gun.item != null) Paint(gameObject, PortalGunPlugin.EffectColour(gun.item.prefabName));
        }

        internal static void Paint(GameObject go, int colour)
        {
            Color c = colour == 0 ? PortalGunPlugin.Blue : PortalGunPlugin.Yellow;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial != null) r.material.color = c;
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = c;
        }
    }
}
