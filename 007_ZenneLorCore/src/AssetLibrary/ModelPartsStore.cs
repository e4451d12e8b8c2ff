using VelvoVo.ZenneLor.Contracts.Equipment;
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetLibrary
{
    /// <summary>
    /// Whether a model's choice of meshes is open, and so what the picker shows.
    /// </summary>
    public sealed class ModelPartsStore
    {
        public bool IsOpen { get; private set; }

        public string? ModelKey { get; private set; }

        /// <summary>The model's name, without its extension.</summary>
        public string? ModelName { get; private set; }

        public ModelTreeDto? Tree { get; private set; }

        /// <summary>The paths of the meshes ticked: the ones that will be in the prefab.</summary>
        public IReadOnlyCollection<string> Included { get; private set; } = Array.Empty<string>();

        /// <summary>Why the AR view didn't show the pick, or null when it did.</summary>
        public string? PreviewError { get; private set; }

        public event Action? Changed;

        internal void Opened(string modelKey, string modelName, ModelTreeDto tree, IReadOnlyCollection<string> included)
        {
            IsOpen = true;
            ModelKey = modelKey;
            ModelName = modelName;
            Tree = tree;
            Included = included;
            PreviewError = null;
            Changed?.Invoke();
        }

        internal void IncludedChanged(IReadOnlyCollection<string> included)
        {
            Included = included;
            Changed?.Invoke();
        }

        internal void Previewed(string? error)
        {
            if (error == PreviewError) return;
            PreviewError = error;
            Changed?.Invoke();
        }

        internal void Closed()
        {
            if (!IsOpen) return;
            IsOpen = false;
            ModelKey = null;
            ModelName = null;
            Tree = null;
            Included = Array.Empty<string>();
            PreviewError = null;
            Changed?.Invoke();
        }
    }
}
