namespace VelvoVo.ZenneLor.Core.AssetEditing;

/// <summary>
/// The charts a mesh's UVs are laid out in: the chart each triangle belongs
/// to, the UVs of the triangles' corners, and how many charts there are.
/// </summary>
public sealed class UvLayout
{
    public UvLayout(int[] chartOfTriangle, float[] cornerUvs, int charts)
    {
        ChartOfTriangle = chartOfTriangle;
        CornerUvs = cornerUvs;
        Charts = charts;
    }

    public int[] ChartOfTriangle { get; }
    public float[] CornerUvs { get; }
    public int Charts { get; }
}
