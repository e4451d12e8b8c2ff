using System.Collections.Generic;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// The two bones of a neck-bent mesh: "Follow Head" moves with the mount, and
    /// "Follow Body" stays on the body, where it can be moved as the shoulders.
    /// </summary>
    internal static class HeadBodyBones
    {
        private const string HeadBone = "Follow Head";
        private const string BodyBone = "Follow Body";

        /// <summary>Keeps each body bone of the mount where it now sits on the body.</summary>
        public static void Attach(GameObject instance, SlotAnchors anchors)
        {
            var body = anchors != null ? anchors.GetAnchor("neck") : null;
            foreach (var bone in BodyBones(instance))
            {
                if (!bone.TryGetComponent<Follower>(out var follower))
                {
                    follower = bone.gameObject.AddComponent<Follower>();
                }

                follower.Hold(body);
            }
        }

        /// <summary>Moves the body bones by <paramref name="offset"/> from where they were attached.</summary>
        public static void SetShoulders(GameObject instance, Vector3 offset)
        {
            foreach (var bone in BodyBones(instance))
            {
                if (bone.TryGetComponent<Follower>(out var follower))
                {
                    follower.Shoulders = offset;
                }
            }
        }

        public static bool HasShoulders(GameObject instance)
        {
            return BodyBones(instance).Count > 0;
        }

        private static List<Transform> BodyBones(GameObject instance)
        {
            var found = new List<Transform>();
            if (instance == null)
            {
                return found;
            }

            foreach (var skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = skinned.bones;
                if (bones.Length == 2
                    && bones[0] != null && bones[0].name == HeadBone
                    && bones[1] != null && bones[1].name == BodyBone
                    && !found.Contains(bones[1]))
                {
                    found.Add(bones[1]);
                }
            }

            return found;
        }

        /// <summary>Holds a body bone at its place on the body, plus the shoulder offset.</summary>
        [DefaultExecutionOrder(31000)]
        private sealed class Follower : MonoBehaviour
        {
            private Transform _body;
            private Vector3 _position;
            private Quaternion _rotation = Quaternion.identity;

            public Vector3 Shoulders { get; set; }

            public void Hold(Transform body)
            {
                var bone = transform;
                _body = body;
                if (body == null)
                {
                    _position = bone.localPosition;
                    _rotation = bone.localRotation;
                    return;
                }

                _position = body.InverseTransformPoint(bone.position);
                _rotation = Quaternion.Inverse(body.rotation) * bone.rotation;
            }

            private void LateUpdate()
            {
                if (_body == null)
                {
                    transform.localPosition = _position + Shoulders;
                    return;
                }

                transform.SetPositionAndRotation(_body.TransformPoint(_position + Shoulders), _body.rotation * _rotation);
            }
        }
    }
}
