/*
 * Shrinks the object's X and Y scale over the given duration, then destroys it along with the
 * meshes and material passed to Init.
 */
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Brief, visual-only pinhole fade.
    /// </summary>
    public class PortalCloseFx : MonoBehaviour
    {
        private float _duration;
        private float _t;
        private Mesh _fill;
        private Mesh _ring;
        private Material _mat;

        public void Init(float duration, Mesh fillMesh, Mesh ringMesh, Material mat)
        {
            // The clamp keeps a zero or negative duration from dividing by zero in Update.
            _duration = Mathf.Max(0.01f, duration);
            _fill = fillMesh; _ring = ringMesh; _mat = mat;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float t = _t / _duration;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // Scale follows 1 - t², so t = 0.5 gives 0.75; the floor keeps it above zero.
            float s = Mathf.Max(0.001f, 1f - t * t);
            transform.localScale = new Vector3(s, s, 1f);
        }
        /// <summary>
        /// Disabling also ends the effect instead of pausing it.
        /// </summary>
        private void OnDisable() { Destroy(gameObject); }

        private void OnDestroy()
        {
            if (_fill != null) Destroy(_fill);
            if (_ring != null) Destroy(_ring);
            if (_mat != null) Destroy(_mat);
        }
    }
}
