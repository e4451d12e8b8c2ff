using System.Collections;
using System.Collections.Generic;
using Mediapipe.Unity;

namespace VelvoVo.ZenneLor.AR
{
    // Makes each model file ready for the MediaPipe tasks through the chosen resource manager, once per session
    // controller: a restarted pipeline doesn't prepare its models again.
    public sealed class ResourceService
    {
        private readonly ResourceManager _resourceManager;
        private readonly HashSet<string> _prepared = new HashSet<string>();

        public ResourceService(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        public IEnumerator PrepareAssetAsync(string name)
        {
            if (_prepared.Contains(name))
            {
                yield break;
            }
            yield return _resourceManager.PrepareAssetAsync(name);
            _prepared.Add(name);
        }
    }
}
