namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    //! One part of the shown item's mesh.
    public sealed class CutSurface
    {
        public CutSurface(SplitSurface surface, ColourGrouping grouping, int originalVertices,
            int[] blendSources, float[] blendWeights)
        {
            Surface = surface;
            Grouping = grouping;
            OriginalVertices = originalVertices;
            BlendSources = blendSources;
            BlendWeights = blendWeights;
        }

        public SplitSurface Surface { get; }
        public ColourGrouping Grouping { get; }

        //! How many vertices the mesh had before the cut.
        public int OriginalVertices { get; }

        //! The original vertices producing each new one, three to a vertex, and how much each
        //!  counts.
        public int[] BlendSources { get; }
        public float[] BlendWeights { get; }
        public int MadeVertices => BlendSources == null ? 0 : BlendSources.Length / 3;
    }
}
