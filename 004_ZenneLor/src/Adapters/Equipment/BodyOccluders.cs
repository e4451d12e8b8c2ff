using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Core.AssetEditing;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// Sets up the hair occluders of a mount: each "Hair Occluder" (or old "Body Occluder")
    /// mesh gets a <see cref="BodyOccluder"/>, which knows the head it sits on and the hair it hides.
    /// </summary>
    internal static class BodyOccluders
    {
        /// <summary>Gives the mount's occluder meshes a BodyOccluder and configures every one.</summary>
        public static void Attach(GameObject instance, SlotAnchors anchors, IHairSegmentation hairSegmentation)
        {
            if (instance == null)
            {
                return;
            }

            foreach (var filter in instance.GetComponentsInChildren<MeshFilter>(true))
            {
                var holder = filter.gameObject;
                if (holder.name != HairOccluderShape.ObjectName && holder.name != HairOccluderShape.OldObjectName)
                {
                    continue;
                }

                if (!holder.TryGetComponent<BodyOccluder>(out var occluder))
                {
                    occluder = holder.AddComponent<BodyOccluder>();
                }
                if (occluder.Mesh == null)
                {
                    occluder.Mesh = filter.sharedMesh;
                }

                // The occluder draws its mesh itself, into the stencil only.
                if (holder.TryGetComponent<MeshRenderer>(out var meshRenderer))
                {
                    meshRenderer.enabled = false;
                }
            }

            foreach (var occluder in instance.GetComponentsInChildren<BodyOccluder>(true))
            {
                Configure(occluder, instance, anchors, hairSegmentation);
            }
        }

        /// <summary>
        /// Points the occluder at the head the mount hangs on (none when it is worn on the
        /// body), at the hair anchor, and at the hair segmentation.
        /// </summary>
        public static void Configure(BodyOccluder occluder, GameObject instance, SlotAnchors anchors, IHairSegmentation hairSegmentation)
        {
            var worn = instance != null ? instance.transform.parent : null;
            var neck = anchors != null ? anchors.GetAnchor("neck") : null;
            var body = neck != null ? neck.parent : null;
            var onBody = worn != null && body != null && (worn == body || worn.IsChildOf(body));

            occluder.HeadFrame = onBody ? null : worn;
            occluder.HairAnchor = anchors != null ? anchors.GetAnchor("hair") : null;
            occluder.HairSegmentation = hairSegmentation;
        }
    }
}
