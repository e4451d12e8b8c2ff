/*
 * Turns a mesh slot, whose triangles are grouped by colour, into a MeshSplitDto that replaces the
 * slot's one index list with one list per group and gives each group a name and a colour. Plan
 * checks the grouping, sorts triangles into groups and names them, then picks one of two paths.
 * Shared keeps every vertex and UV and bakes nothing. Unwrapped gives each group fresh UV charts
 * from UvCharts.Unwrap, sized by TextureSizeFor, and bakes every usable texture onto them through
 * BakeGroup. The CutSurface overload runs the same plan, then adds blend sources and weights for
 * vertices the cut created.
 */
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing;

// The geometry handed to commit/split carries only BaseName_slotIndex. With the rows and
// the per-material UV boxes the designer worked out, that becomes one mesh per colour,
// named BaseName_1, BaseName_2..., each with its territory baked into a texture - everything
// the mesh split commit already does with what it is given.
public static class MeshSplitPlanner
{
    /// <summary>
    /// Lower bound for any group texture TextureSizeFor returns; MaxTextureSize also stops
    /// PowerOfTwoAtLeast.
    /// </summary>
    public const int MinTextureSize = 64;
    public const int MaxTextureSize = 4096;

    // A chart packs at best to a little over 60% of its box; the discount keeps the finest
    // flames from being redrawn too small to see.
    private const double PackedShare = 0.6;

    public static MeshSplitDto Plan(SplitSurface surface, ColourGrouping grouping,
        bool unwrap, string baseName)
    {
        // GroupOfTriangle is indexed by triangle below, so a grouping built for a mesh with
        // another triangle count is refused before any indexing.
        if (grouping.GroupOfTriangle.Length != surface.TriangleCount)
            throw new ArgumentException("The groups are of another mesh.", nameof(grouping));

        var mesh = surface.Surface;
        var groups = grouping.Groups.Count;
        var groupTriangles = new List<int>[groups];
        for (var group = 0; group < groups; group++) groupTriangles[group] = new List<int>();
        // Each triangle lands in exactly one bucket, chosen by its group number, so a group number
        // outside 0..groups-1 throws here.
        for (var triangle = 0; triangle < surface.TriangleCount; triangle++)
            groupTriangles[grouping.GroupOfTriangle[triangle]].Add(triangle);

        // Names are one-based: group 0 becomes BaseName_1, group 2 becomes BaseName_3.
        var names = Enumerable.Range(0, groups).Select(group => $"{baseName}_{group + 1}").ToList();
        // A null texture list counts as empty, and textures without pixels are dropped because
        // there is nothing to bake from them.
        var textures = (mesh.Textures ?? [])
            .Where(texture => texture.Pixels != null)
            .ToList();
        var vertexCount = mesh.Positions.Length / 3;
        // Unwrapping reads two source UV floats per vertex, so shorter or missing UVs force the
        // shared path.
        var canUnwrap = mesh.Uvs != null && mesh.Uvs.Length >= vertexCount * 2;

        // All three conditions are needed for baking; if any one fails, the groups share the
        // original vertices and carry no textures.
        if (!unwrap || textures.Count == 0 || !canUnwrap)
            return Shared(surface, grouping, groupTriangles, names);
        return Unwrapped(surface, grouping, groupTriangles, names, textures);
    }

    // Vertices the cut added carry up to three blend sources with weights; each written
    // vertex keeps them, and its single source is the heaviest valid one. Original
    // vertices blend from themselves alone.
    public static MeshSplitDto Plan(CutSurface cut, bool unwrap, string baseName)
    {
        var plan = Plan(cut.Surface, cut.Grouping, unwrap, baseName);
        // Without blend sources the plan is returned as it is, with BlendSources and BlendWeights
        // unset.
        if (cut.BlendSources is not { } sources) return plan;

        var written = plan.VertexSources.Length;
        var vertexSources = new int[written];
        var blendSources = new int[written * 3];
        var blendWeights = new float[written * 3];
        for (var vertex = 0; vertex < written; vertex++)
        {
            var origin = plan.VertexSources[vertex];
            // Vertices below OriginalVertices existed before the cut: they blend from themselves
            // with weight 1, the unused slots hold source -1, and their weights stay at the array
            // default of 0.
            if (origin < cut.OriginalVertices)
            {
                vertexSources[vertex] = origin;
                blendSources[vertex * 3] = origin;
                blendSources[vertex * 3 + 1] = -1;
                blendSources[vertex * 3 + 2] = -1;
                blendWeights[vertex * 3] = 1;
                continue;
            }
            // Blend data is stored as triples per added vertex, so with OriginalVertices 100,
            // written vertex origin 102 reads entries 6, 7 and 8.
            var source = (origin - cut.OriginalVertices) * 3;
            var kept = 0;
            // All three entries are copied as they are, while kept tracks the heaviest one with a
            // source of 0 or more; only a strictly heavier weight replaces it, so with weights
            // 0.2, 0.5 and 0.3 entry 1 wins, and ties keep the earlier entry.
            for (var weight = 0; weight < 3; weight++)
            {
                blendSources[vertex * 3 + weight] = cut.BlendSources[source + weight];
                blendWeights[vertex * 3 + weight] = cut.BlendWeights[source + weight];
                if (cut.BlendSources[source + weight] >= 0
                    && cut.BlendWeights[source + weight] > cut.BlendWeights[source + kept])
                    kept = weight;
            }
            vertexSources[vertex] = cut.BlendSources[source + kept];
        }

        // Only the vertex source and blend arrays change; parts, UVs, slot, groups and vertex
        // counts come straight from the inner plan.
        return new MeshSplitDto
        {
            VertexSources = vertexSources,
            BlendSources = blendSources,
            BlendWeights = blendWeights,
            KeptVertices = plan.KeptVertices,
            Uvs = plan.Uvs,
            Parts = plan.Parts,
            Slot = plan.Slot,
            Groups = plan.Groups,
            Unwrapped = plan.Unwrapped
        };
    }

    // The texels the group covers on the main texture, allowing for packing loss, rounded
    // up to a power of two and capped by the main texture's own size.
    public static int TextureSizeFor(SplitSurface surface, IReadOnlyList<int> triangles,
        MeshTextureDto main)
    {
        // The UVs are assumed present; Unwrapped only calls this after Plan checked there are
        // enough of them.
        var uvs = surface.Surface.Uvs!;
        var area = 0d;
        foreach (var triangle in triangles)
        {
            // Corners holds vertex indices, and doubling one gives the offset of that vertex's U
            // in the flat UV array.
            var a = surface.Corners[triangle * 3] * 2;
            var b = surface.Corners[triangle * 3 + 1] * 2;
            var c = surface.Corners[triangle * 3 + 2] * 2;
            // Half the absolute cross product of two edges is the triangle's area in UV space.
            var uvArea = Math.Abs((uvs[b] - uvs[a]) * (uvs[c + 1] - uvs[a + 1])
                - (uvs[c] - uvs[a]) * (uvs[b + 1] - uvs[a + 1])) / 2;
            // UV area is scaled by the main texture's tiling and its texel count, giving the
            // texels the triangle covers on that image.
            area += uvArea * Math.Abs(main.ScaleU * main.ScaleV) * main.Width * main.Height;
        }
        // The cap is the main texture's longer side rounded up to a power of two, never above
        // 4096.
        var cap = Math.Min(MaxTextureSize, PowerOfTwoAtLeast(Math.Max(main.Width, main.Height)));
        // Dividing by PackedShare enlarges the area to allow for packing loss; for example 10,000
        // texels gives a needed side of about 129.
        var needed = Math.Sqrt(area / PackedShare);
        // Doubling from 64 stops at the first size that reaches the needed side or the cap, so a
        // needed side of 129 with a cap of 1024 ends at 256.
        var size = MinTextureSize;
        while (size < needed && size < cap) size *= 2;
        // A main texture smaller than 64 texels still yields 64, because the cap is raised to the
        // minimum here.
        return Math.Min(size, Math.Max(MinTextureSize, cap));
    }

    private static MeshSplitDto Shared(SplitSurface surface, ColourGrouping grouping,
        List<int>[] groupTriangles, List<string> names)
    {
        var mesh = surface.Surface;
        var vertexCount = mesh.Positions.Length / 3;
        // Every vertex keeps its own index, and KeptVertices below covers all of them.
        var vertexSources = Enumerable.Range(0, vertexCount).ToArray();
        // UVs are cut to two per vertex, or filled with zeros when too few exist.
        var uvs = mesh.Uvs is { } raw && raw.Length >= vertexCount * 2
            ? raw.Take(vertexCount * 2).ToArray() : new float[vertexCount * 2];

        var parts = new List<int[]>();
        // Parts after the slot shift by one less than the group count, because the slot's single
        // list becomes one list per group, in group number order.
        for (var part = 0; part < mesh.Parts.Count; part++)
        {
            if (part != mesh.Slot) { parts.Add(mesh.Parts[part]); continue; }
            foreach (var triangles in groupTriangles)
                parts.Add(triangles.SelectMany(triangle => new[]
                {
                    surface.Corners[triangle * 3], surface.Corners[triangle * 3 + 1],
                    surface.Corners[triangle * 3 + 2]
                }).ToArray());
        }

        return new MeshSplitDto
        {
            VertexSources = vertexSources,
            KeptVertices = vertexCount,
            Uvs = uvs,
            Parts = parts,
            Slot = mesh.Slot,
            Unwrapped = false,
            Groups = grouping.Groups
                .Select(group => new MeshSplitGroupDto
                {
                    Name = names[group.Index],
                    Colour = group.Colour,
                    Textures = []
                }).ToList()
        };
    }

    private static MeshSplitDto Unwrapped(SplitSurface surface, ColourGrouping grouping,
        List<int>[] groupTriangles, List<string> names, List<MeshTextureDto> textures)
    {
        var mesh = surface.Surface;
        var vertexCount = mesh.Positions.Length / 3;
        // The baking reference is the texture flagged IsMain, or the first usable one when none is
        // flagged.
        var main = textures.FirstOrDefault(texture => texture.IsMain) ?? textures[0];

        // Vertices used by the other parts come first, in their original order, and keep
        // their texture coordinates.
        var newIndexOf = new int[vertexCount];
        var vertexSources = new List<int>(vertexCount);
        var uvs = new List<float>(vertexCount * 2);
        // Marker -1 means the vertex is unused by other parts; -2 marks it as used and waiting for
        // a new index.
        for (var i = 0; i < vertexCount; i++) newIndexOf[i] = -1;
        for (var part = 0; part < mesh.Parts.Count; part++)
        {
            if (part == mesh.Slot) continue;
            foreach (var vertex in mesh.Parts[part])
                if (newIndexOf[vertex] < 0) newIndexOf[vertex] = -2;
        }
        // Vertices used outside the slot receive new indices in their original order, and these
        // come before every vertex added for the groups.
        for (var vertex = 0; vertex < vertexCount; vertex++)
        {
            if (newIndexOf[vertex] != -2) continue;
            newIndexOf[vertex] = vertexSources.Count;
            vertexSources.Add(vertex);
            uvs.Add(mesh.Uvs![vertex * 2]);
            uvs.Add(mesh.Uvs[vertex * 2 + 1]);
        }
        // Vertices used only by the slot are not kept; each group writes its own copies after this
        // count.
        var keptVertices = vertexSources.Count;

        var groupParts = new List<int[]>(grouping.Groups.Count);
        var groupsOut = new List<MeshSplitGroupDto>(grouping.Groups.Count);
        var chartOffset = 0;
        foreach (var group in grouping.Groups)
        {
            var triangles = groupTriangles[group.Index];
            var corners = new int[triangles.Count * 3];
            for (var t = 0; t < triangles.Count; t++)
            {
                corners[t * 3] = surface.Corners[triangles[t] * 3];
                corners[t * 3 + 1] = surface.Corners[triangles[t] * 3 + 1];
                corners[t * 3 + 2] = surface.Corners[triangles[t] * 3 + 2];
            }
            // The texture size is chosen before unwrapping because UvCharts.Unwrap receives it.
            var size = TextureSizeFor(surface, triangles, main);
            var layout = UvCharts.Unwrap(mesh.Positions, corners, surface.Weld, size);

            // One new vertex per source vertex within each chart; corners sharing a chart
            // and a source share the vertex.
            var mapping = new Dictionary<long, int>(MixedKeys.Instance);
            var cornerIndices = new int[corners.Length];
            for (var t = 0; t < triangles.Count; t++)
            for (var corner = 0; corner < 3; corner++)
            {
                var source = corners[t * 3 + corner];
                // chartOffset makes chart numbers unique across groups, so if group 0 has 3
                // charts, group 1's chart 0 becomes 3 and no vertex is shared between groups.
                var chart = chartOffset + layout.ChartOfTriangle[t];
                var key = MixedKeys.Pair(chart, source);
                if (!mapping.TryGetValue(key, out var index))
                {
                    index = vertexSources.Count;
                    mapping[key] = index;
                    vertexSources.Add(source);
                    // CornerUvs holds six floats per triangle, two per corner, in the order of the
                    // corners array.
                    uvs.Add(layout.CornerUvs[t * 6 + corner * 2]);
                    uvs.Add(layout.CornerUvs[t * 6 + corner * 2 + 1]);
                }
                cornerIndices[t * 3 + corner] = index;
            }
            chartOffset += layout.Charts;
            groupParts.Add(cornerIndices);

            var name = names[group.Index];
            groupsOut.Add(new MeshSplitGroupDto
            {
                Name = name,
                Colour = group.Colour,
                Textures = BakeGroup(mesh, corners, layout, textures, main, size, name)
            });
        }

        var parts = new List<int[]>();
        for (var part = 0; part < mesh.Parts.Count; part++)
        {
            // The slot's position is filled with the group lists; every other part is remapped,
            // and each of its vertices was marked -2 above, so it has a new index.
            if (part == mesh.Slot) { parts.AddRange(groupParts); continue; }
            parts.Add(mesh.Parts[part].Select(vertex => newIndexOf[vertex]).ToArray());
        }

        return new MeshSplitDto
        {
            VertexSources = vertexSources.ToArray(),
            KeptVertices = keptVertices,
            Uvs = uvs.ToArray(),
            Parts = parts,
            Slot = mesh.Slot,
            Groups = groupsOut,
            Unwrapped = true
        };
    }

    // Every texture of the material this group replaces, baked over the group's own charts.
    // Textures scale by their own size relative to the main, so one image is drawn at the
    // same density in both halves of the split.
    private static IReadOnlyList<MeshTextureDto> BakeGroup(MeshSurfaceDto mesh, int[] corners,
        UvLayout layout, List<MeshTextureDto> textures, MeshTextureDto main, int size, string name)
    {
        // Positions and source UVs are flattened per corner, nine and six floats per triangle, to
        // match the layout's CornerUvs for the baker.
        var count = corners.Length / 3;
        var positions = new float[count * 9];
        var sourceUvs = new float[count * 6];
        for (var i = 0; i < corners.Length; i++)
        {
            var vertex = corners[i];
            positions[i * 3] = mesh.Positions[vertex * 3];
            positions[i * 3 + 1] = mesh.Positions[vertex * 3 + 1];
            positions[i * 3 + 2] = mesh.Positions[vertex * 3 + 2];
            sourceUvs[i * 2] = mesh.Uvs![vertex * 2];
            sourceUvs[i * 2 + 1] = mesh.Uvs[vertex * 2 + 1];
        }
        var triangles = new BakeTriangles(positions, sourceUvs, layout.CornerUvs);

        var longer = Math.Max(main.Width, main.Height);
        var baked = new List<MeshTextureDto>(textures.Count);
        foreach (var texture in textures)
        {
            // Only non-main textures are copied, taking the main texture's scale and offset.
            var tiled = WithTiling(texture, main);
            // The main texture is baked at the group's size; the others in proportion to
            // their own size, never larger.
            var textureSize = ReferenceEquals(texture, main) ? size : Math.Max(
                32, PowerOfTwoAtLeast(
                    (int)Math.Round((double)size * Math.Max(texture.Width, texture.Height) / longer)));
            // A texture larger than the main one would otherwise be baked above the group's size.
            textureSize = Math.Min(textureSize, size);
            baked.Add(TextureBaker.Bake(tiled, name + Suffix(texture.Property),
                textureSize, textureSize, triangles));
        }
        return baked;
    }

    // The other textures take the main texture's tiling, so they line up with it over the
    // charts.
    private static MeshTextureDto WithTiling(MeshTextureDto texture, MeshTextureDto main) =>
        ReferenceEquals(texture, main) ? texture : new MeshTextureDto
        {
            Property = texture.Property,
            Name = texture.Name,
            Role = texture.Role,
            IsMain = texture.IsMain,
            Width = texture.Width,
            Height = texture.Height,
            Pixels = texture.Pixels,
            RepeatU = texture.RepeatU,
            RepeatV = texture.RepeatV,
            ScaleU = main.ScaleU,
            ScaleV = main.ScaleV,
            OffsetU = main.OffsetU,
            OffsetV = main.OffsetV
        };

    /// <summary>
    /// Leading underscores are trimmed and one is restored, so "__Foo" gives "_Foo"; a null, empty
    /// or underscore-only property gives no suffix.
    /// </summary>
    private static string Suffix(string? property)
    {
        var name = (property ?? string.Empty).TrimStart('_');
        return name.Length == 0 ? string.Empty : "_" + name;
    }

    /// <summary>
    /// Rounds up to the next power of two, stopping at 4096: 1000 gives 1024, 5000 gives 4096, and
    /// 1 or less gives 1.
    /// </summary>
    private static int PowerOfTwoAtLeast(int value)
    {
        var power = 1;
        while (power < value && power < MaxTextureSize) power *= 2;
        return power;
    }
}
