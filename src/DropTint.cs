using UnityEngine;

namespace PortalGun
{
    // On a gun lying in the world: it shows the colour its next shot will be.
    public class DropTint : MonoBehaviour
    {
        private Item_Object drop;

        private void Awake()
        {
            drop = GetComponent<Item_Object>();
        }

        private void OnEnable()
        {
            LateUpdate();
        }

        // Every frame, since shots flip the colour and a scene load resets it.
        private void LateUpdate()
        {
            if (drop != null && drop.itemData != null) GunTint.Paint(gameObject, PortalGunPlugin.Next(drop.itemData.prefabName));
        }
    }
}
