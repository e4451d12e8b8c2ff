/*
 * Every frame, scales a Light's range and intensity from values authored for scale 1 to the
 * object's current world scale, and can limit the light to the object's own layer.
 */
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    [RequireComponent(typeof(Light))]
    [DisallowMultipleComponent]
    public sealed class ScaledLight : MonoBehaviour
    {
        [Tooltip("The light's range at the item's own scale (1).")]
        [SerializeField] private float _range = 1f;

        [Tooltip("The light's intensity at the item's own scale (1).")]
        [SerializeField] private float _intensity = 1f;

        [Tooltip("Light only what is on this GameObject's layer.")]
        [SerializeField] private bool _onlyItsLayer = true;

        private Light _light;

        public float Range => _range;
        public float Intensity => _intensity;

        /// <summary>
        /// New values take effect on the next LateUpdate.
        /// </summary>
        public void Configure(float range, float intensity, bool onlyItsLayer)
        {
            _range = range;
            _intensity = intensity;
            _onlyItsLayer = onlyItsLayer;
        }

        private void Awake()
        {
            _light = GetComponent<Light>();
        }

        private void LateUpdate()
        {
            // Guards frames before Awake has run or after the Light has been destroyed.
            if (_light == null)
            {
                return;
            }

            var scale = transform.lossyScale;

            // Uses the largest absolute axis, so mirrored (negative) scales still count:
            // lossyScale (0.5, 2, -3) gives factor 3.
            var factor = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));

            _light.range = _range * factor;

            // Intensity grows with the square of the factor: at factor 2, range doubles and
            // intensity quadruples.
            _light.intensity = _intensity * factor * factor;

            if (_onlyItsLayer)
            {
                // Rewritten every frame while the flag is on, so a mask set elsewhere is replaced;
                // turning the flag off leaves the last mask in place.
                _light.cullingMask = 1 << gameObject.layer;
            }
        }
    }
}
