using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
    // The AR view's output in the scene: the render texture the composed AR view is drawn into, which the
    // bootstrapper's thumbnail capture crops.
    [DisallowMultipleComponent]
    public sealed class GardaVoeraWin : MonoBehaviour
    {
        public RenderTexture targetTexture { get; set; }
    }
}
