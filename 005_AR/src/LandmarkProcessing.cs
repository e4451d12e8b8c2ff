using Mediapipe.Unity;
using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    // Base of the mesh generations: the component on the mesh a controller drives, told how the camera image it
    // follows is mirrored and rotated, and shown only while it has something to show.
    public abstract class LandmarkProcessing : MonoBehaviour
    {
        public virtual bool isMirrored { get; set; }

        public virtual RotationAngle rotationAngle { get; set; } = RotationAngle.Rotation0;

        // Shows the mesh when there is a target and hides it when there is none; true when shown.
        protected bool ActivateFor<TTarget>(TTarget target)
        {
            bool active = target != null;
            gameObject.SetActive(active);
            return active;
        }
    }
}
