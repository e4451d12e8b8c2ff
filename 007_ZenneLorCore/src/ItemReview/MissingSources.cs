using VelvoVo.ZenneLor.Core.AssetEditing;

namespace VelvoVo.ZenneLor.Core.ItemReview
{
    /// <summary>
    /// What was found about where a catalogue item's missing <c>m_SourcePrefab</c> lives.
    /// </summary>
    public sealed class MissingSources
    {
        public string ItemId { get; init; }

        public string PrefabName { get; init; }

        /// <summary>The folder the source was found in, when one was named.</summary>
        public string SourceFolder { get; init; }

        public ItemFolder ItemFolder { get; init; }

        /// <summary>Whether the item's folder was searched for.</summary>
        public bool ItemFolderSearched { get; init; }
    }
}
