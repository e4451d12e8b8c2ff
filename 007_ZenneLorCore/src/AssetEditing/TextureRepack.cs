/*
 * Repacks the textures of each material so that its UV islands sit close together in a smaller
 * power-of-two picture, and rewrites the meshes' UVs to match. Analyse must run first. It numbers
 * each material's triangles in mesh, part and triangle order, and it measures coverage, refusals
 * and see-through triangles. Layout and Plan then reuse that numbering as the index into the kept
 * masks, island numbers and see-through flags. Layout joins triangles into islands, boxes them,
 * and skyline-packs the boxes into candidate sizes. Plan then bakes the pictures by halving and
 * copying texels, and rebuilds the meshes with one vertex copy per moved material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Equipment;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    // Packs a material's textures into smaller pictures without ruining the model.
    //
    // Shrinking a texture on its own shrinks every part of it alike. Packing instead gives each UV
    // island its own place in a smaller picture and moves its UVs onto that place, which is why the
    // meshes come back with new UVs too. Triangles that show nothing through the alpha cutoff can be
    // dropped before packing.
    public static class TextureRepack
    {
        // The size of the small coverage pictures drawn for a material and its layout, and the
        // largest step island boxes snap to.
        public const int PictureSize = 64;

        // The smallest side a repacked texture is given.
        public const int MinTextureSize = 4;

        // How far a UV may reach past the texture's edge before the texture counts as repeating.
        private const double TileSlack = 0.002;

        // Half of one 8-bit alpha step: what a texel's alpha has to reach to show when the material
        // has no cutoff of its own.
        private const double ClearAlpha = 0.5 / 255.0;

        // The cells per side a material's UV coverage is measured in.
        private const int CoverageGrid = 256;

        // Every material, with the triangles that draw it and why it can't be repacked when it can't.
        public static RepackAnalysis Analyse(RepackSourceDto source)
        {
            // The list keeps the source order, which Meshes later uses to number vertex groups;
            // the dictionary finds a material by id while mesh parts are walked.
            var materials = new List<RepackMaterialInfo>();
            var byId = new Dictionary<string, RepackMaterialInfo>();

            foreach (var material in source.Materials ?? Array.Empty<RepackMaterialDto>())
            {
                // Entries with no id are skipped, and for a repeated id only the first entry
                // counts.
                if (material?.Id == null || byId.ContainsKey(material.Id))
                    continue;
                // Main is the first texture flagged IsMain, or null when there is none or no
                // texture list at all; the material's own refusal is carried over.
                var info = new RepackMaterialInfo(material)
                {
                    Main = material.Textures?.FirstOrDefault(texture => texture.IsMain),
                    Refusal = material.Refusal,
                };
                byId[material.Id] = info;
                materials.Add(info);
            }

            // A null mesh list is treated as empty, so every material then ends up refused for
            // having no triangles.
            var meshes = source.Meshes ?? Array.Empty<RepackMeshDto>();
            for (var i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i];
                // Positions hold three floats per vertex and UVs two, so a mesh has usable UVs
                // only when there are at least twice as many UV floats as vertices.
                var vertices = mesh.Positions.Length / 3;
                var hasUvs = mesh.Uvs != null && mesh.Uvs.Length >= vertices * 2;
                for (var part = 0; part < mesh.Parts.Count; part++)
                {
                    // A part past the end of the material list has no material; it is skipped,
                    // like a part whose material id wasn't kept above.
                    var materialId = part < mesh.Materials.Count ? mesh.Materials[part] : null;
                    if (materialId == null || !byId.TryGetValue(materialId, out var info))
                        continue;
                    var triangles = mesh.Parts[part];
                    // Indices are read three at a time and a trailing one or two are ignored; this
                    // append order is the triangle numbering that every later per-triangle array
                    // follows.
                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                        info.Corners.Add((i, triangles[t], triangles[t + 1], triangles[t + 2]));
                    // Only the first reason is kept, and one mesh that can't change or lacks UVs
                    // refuses the whole material, since its triangles would be left behind.
                    if (info.Refusal == null)
                    {
                        if (mesh.Refusal != null)
                            info.Refusal = "Mesh '" + mesh.Name + "' can't be changed: " + mesh.Refusal;
                        else if (!hasUvs)
                            info.Refusal = "Mesh '" + mesh.Name + "' has no UVs.";
                    }
                }
            }

            // Measuring waits until every mesh has added its corners, because a material's
            // triangles can come from several meshes.
            foreach (var info in materials)
                Measure(info, meshes);

            return new RepackAnalysis(source, materials);
        }

        // What one material's pictures will be, given how to shrink them.
        public static RepackLayout Layout(RepackAnalysis analysis, RepackMaterialInfo info, RepackChoice choice)
        {
            // Plan treats null as leaving the material alone.
            if (info == null || info.Refusal != null || info.Main == null || info.Triangles == 0) return null;
            var main = info.Main;
            // A divisor below 1 counts as 1; with a 1024x512 main picture and divisor 4 the shrunk
            // layout is 256x128, kept as doubles so odd sizes aren't rounded yet.
            var divisor = Math.Max(1, choice.Divisor);
            var width = main.Width / (double)divisor;
            var height = main.Height / (double)divisor;

            // Padding comes from the larger shrunk side rounded up, and Align from the ratios
            // between the material's textures.
            var layout = new RepackLayout
            {
                Choice = choice,
                LayoutWidth = width,
                LayoutHeight = height,
                Padding = TextureBaker.PaddingFor((int)Math.Ceiling(Math.Max(width, height))),
                Align = AlignmentFor(info),
            };
            // The same mask is rebuilt by Bake and Meshes from the choice, so all three agree on
            // which triangles stay.
            var kept = Kept(info, choice);
            var meshList = analysis.Source.Meshes;

            if (choice.Keeps)
            {
                // Nothing shrinks, so the box is the main picture as it is and every triangle keeps
                // its UVs.
                layout.Unchanged = true;
                layout.SameLayout = true;
                layout.Width = main.Width;
                layout.Height = main.Height;
                // No islands are set here, so the preview is drawn at the original UVs.
                Draw(layout, info, meshList, kept);
                return layout;
            }

            // Island numbers are per triangle, with -1 for dropped ones, and they index the move
            // arrays that Pack fills.
            int[] islands = Islands(info, meshList, kept, out var islandCount);
            layout.IslandOfTriangle = islands;
            layout.Islands = islandCount;

            // On success the width and height are powers of two, and each island's move is in
            // texels of the shrunk layout.
            if (Pack(Boxes(info, meshList, kept, islands, islandCount, layout),
                layout, out var packedWidth, out var packedHeight, out var moveX, out var moveY))
            {
                layout.Width = packedWidth;
                layout.Height = packedHeight;
                layout.MoveX = moveX;
                layout.MoveY = moveY;
            }
            else
            {
                // When no smaller picture holds the islands, every part keeps the layout it already
                // has and the pictures are only shrunk by the divisor.
                layout.SameLayout = true;
                // Only an undivided fallback counts as unchanged; otherwise the pictures are still
                // baked at the divided size.
                layout.Unchanged = divisor == 1;
                // Sizes round the shrunk layout and never go below MinTextureSize; 1000 divided by
                // 8 is 125.
                layout.Width = Math.Max(MinTextureSize, (int)Math.Round(width));
                layout.Height = Math.Max(MinTextureSize, (int)Math.Round(height));
                // With zero moves, NewUv only rescales each UV by LayoutWidth over the rounded
                // Width, so UVs stay almost where they were.
                layout.MoveX = new int[islandCount];
                layout.MoveY = new int[islandCount];
            }

            Draw(layout, info, meshList, kept);
            return layout;
        }

        // The whole plan: a layout for each material, and everything the layouts change about the
        // meshes. One mesh holds the parts of several materials, which is why its UVs change as a
        // whole and never a triangle at a time.
        public static RepackPlanDto Plan(RepackAnalysis analysis, IReadOnlyDictionary<string, RepackChoice> choices)
        {
            // Layouts are kept even when unchanged, since Meshes still needs them to drop
            // see-through triangles.
            var layouts = new Dictionary<string, RepackLayout>();
            var materials = new List<RepackedMaterialDto>();

            foreach (var info in analysis.Materials)
            {
                // A material with no choice keeps its textures and UVs as they are.
                if (!choices.TryGetValue(info.Id, out var choice)) continue;
                var layout = Layout(analysis, info, choice);
                if (layout == null) continue;
                layouts[info.Id] = layout;
                // Unchanged materials get no new textures, but their layout stays in the map for
                // Meshes.
                if (layout.Unchanged) continue;

                // The UV scale is the main scale times shrunk size over packed size; a scale of 1
                // with a 256-texel layout packed into 128 gives 2.
                materials.Add(new RepackedMaterialDto
                {
                    Id = info.Id,
                    Textures = Bake(analysis, info, layout),
                    UvScaleU = (float)(info.Main.ScaleU * layout.LayoutWidth / layout.Width),
                    UvScaleV = (float)(info.Main.ScaleV * layout.LayoutHeight / layout.Height),
                });
            }

            // Meshes needs every layout, including unchanged ones, to know which triangles to
            // leave out.
            return new RepackPlanDto
            {
                Meshes = Meshes(analysis, layouts),
                Materials = materials,
            };
        }

        // What the set's pictures cost now, counting a texture once however many parts share it.
        public static long TexelsNow(RepackAnalysis analysis)
            => Unique(analysis.Materials.SelectMany(info => info.Material.Textures ?? Array.Empty<MeshTextureDto>()))
                .Sum(texture => (long)texture.Width * texture.Height);

        /// <summary>
        /// Counts the distinct pictures, deduplicated the same way as TexelsNow.
        /// </summary>
        public static int TexturesNow(RepackAnalysis analysis)
            => Unique(analysis.Materials.SelectMany(info => info.Material.Textures ?? Array.Empty<MeshTextureDto>())).Count();

        // What the set's pictures will cost once the layouts are applied: every texture of a
        // repacked material at its new size, and the rest once each.
        public static (int Textures, long Texels) After(
            RepackAnalysis analysis, IReadOnlyDictionary<string, RepackLayout> layouts)
        {
            // Textures of materials that aren't repacked are gathered so that a picture shared
            // between them is counted once; repacked textures are counted each time, because each
            // material gets its own copy.
            var kept = new List<MeshTextureDto>();
            int textures = 0;
            long texels = 0;
            foreach (var info in analysis.Materials)
            {
                var all = info.Material.Textures ?? Array.Empty<MeshTextureDto>();
                // A missing, null or unchanged layout means the material's textures stay as they
                // are.
                if (!layouts.TryGetValue(info.Id, out var layout) || layout == null || layout.Unchanged)
                {
                    kept.AddRange(all);
                    continue;
                }
                foreach (var texture in all)
                {
                    var (w, h) = SizeFor(texture, info.Main, layout);
                    textures++;
                    texels += (long)w * h;
                }
            }
            // The kept list is deduplicated only among itself, so a picture that also belongs to a
            // repacked material is counted in both places.
            var onceOnly = Unique(kept).ToList();
            return (textures + onceOnly.Count, texels + onceOnly.Sum(texture => (long)texture.Width * texture.Height));
        }

        // Layouts follow the main picture: every other texture is scaled by as much as it was.
        public static (int Width, int Height) SizeFor(MeshTextureDto texture, MeshTextureDto main, RepackLayout layout)
        {
            // With no usable main size there is nothing to scale by, so the texture keeps its own
            // size.
            if (layout.Unchanged || main == null || main.Width <= 0 || main.Height <= 0)
                return (texture.Width, texture.Height);
            // Each texture follows the main picture's shrink ratio: with a main of 1024 packed to
            // 128, a 512 normal map becomes 64, and no side drops below MinTextureSize.
            var width = (int)Math.Round(layout.Width * texture.Width / (double)main.Width);
            var height = (int)Math.Round(layout.Height * texture.Height / (double)main.Height);
            return (Math.Max(MinTextureSize, width), Math.Max(MinTextureSize, height));
        }

        // The same picture can be listed by several materials; it is counted once.
        private static IEnumerable<MeshTextureDto> Unique(IEnumerable<MeshTextureDto> textures)
        {
            // Pictures are identified by path, else by name, ignoring case; null entries are
            // passed through without a key.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var texture in textures)
            {
                if (texture != null && !seen.Add(texture.Path ?? texture.Name ?? string.Empty)) continue;
                yield return texture;
            }
        }

        // How much of its main picture a material covers, a small picture of that coverage, and
        // where a texture can't be repacked at all. Each corner keeps the mesh it came from, because
        // a vertex index means nothing without it.
        private static void Measure(RepackMaterialInfo info, IReadOnlyList<RepackMeshDto> meshes)
        {
            // The checks run in this order and each keeps an earlier reason, so the first problem
            // found is the one reported.
            if (info.Main == null) { info.Refusal = info.Refusal ?? "It has no texture to repack."; return; }
            if (info.Main.Width <= 0 || info.Main.Height <= 0) { info.Refusal = info.Refusal ?? "Its texture has no size."; return; }
            if (info.Triangles == 0) { info.Refusal = info.Refusal ?? "No mesh draws it."; return; }

            // Coverage is measured on a 256x256 grid, and the preview is a 64x64 picture with
            // bytes of 0 or 255.
            var covered = new bool[CoverageGrid * CoverageGrid];
            var picture = new byte[PictureSize * PictureSize];
            bool stray = false;
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                var (mesh, a, b, c) = info.Corners[triangle];
                var uvs = meshes[mesh].Uvs;
                // Meshes without enough UVs are skipped here; Analyse has already refused the
                // material for them.
                if (uvs == null || uvs.Length == 0 || uvs.Length < meshes[mesh].Positions.Length / 3 * 2) continue;

                // Sample applies the main texture's scale and offset, so 0 to 1 spans the main
                // picture once.
                var (ax, ay) = Sample(info.Main, uvs, a);
                var (bx, by) = Sample(info.Main, uvs, b);
                var (cx, cy) = Sample(info.Main, uvs, c);
                // A corner more than TileSlack outside 0 to 1 marks the material as tiling: u of
                // 1.0015 passes, u of 1.003 does not.
                if (Outside(ax, ay) || Outside(bx, by) || Outside(cx, cy)) stray = true;

                // The V coordinate is used directly as the row, so row 0 is V = 0 in every picture
                // drawn here.
                Raster(ax * CoverageGrid, ay * CoverageGrid, bx * CoverageGrid, by * CoverageGrid,
                    cx * CoverageGrid, cy * CoverageGrid, 0,
                    CoverageGrid, CoverageGrid, (x, y) => covered[y * CoverageGrid + x] = true);
                Raster(ax * PictureSize, ay * PictureSize, bx * PictureSize, by * PictureSize,
                    cx * PictureSize, cy * PictureSize, 0,
                    PictureSize, PictureSize, (x, y) => picture[y * PictureSize + x] = 255);
            }

            // The fraction of grid cells hit; 16384 of 65536 gives 0.25.
            info.Coverage = (double)covered.Count(b => b) / covered.Length;
            info.Picture = picture;
            if (stray) info.Refusal = info.Refusal ?? "Its UVs reach past its texture (it repeats across it), so there's nothing to cut out.";
            // The see-through test needs pixel data; without it, Kept keeps every triangle as long
            // as SeeThroughTriangles is null.
            if (info.Material.UsesAlpha && info.Main.Pixels != null) FindSeeThrough(info, meshes);
        }

        private static bool Outside(double x, double y)
            => x < -TileSlack || y < -TileSlack || x > 1 + TileSlack || y > 1 + TileSlack;

        // Marks the triangles none of whose texels reach the alpha cutoff, scaled by the material's
        // own colour alpha.
        private static void FindSeeThrough(RepackMaterialInfo info, IReadOnlyList<RepackMeshDto> meshes)
        {
            var main = info.Main;
            int width = main.Width, height = main.Height;
            var pixels = main.Pixels;

            // With no cutoff, the threshold is half an alpha step: at a colour alpha of 1, a texel
            // alpha of 1 (about 0.0039) already shows. A cutoff of 0.5 with colour alpha 0.8 needs
            // a texel alpha of about 160.
            var threshold = info.Material.AlphaCutoff > 0 ? info.Material.AlphaCutoff : ClearAlpha;
            var colourAlpha = info.Material.BaseColour.A;

            var seeThrough = new bool[info.Triangles];
            int count = 0;
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                var (mesh, a, b, c) = info.Corners[triangle];
                var uvs = meshes[mesh].Uvs;
                if (uvs == null || uvs.Length == 0 || uvs.Length < meshes[mesh].Positions.Length / 3 * 2) continue;
                var (ax, ay) = Sample(main, uvs, a);
                var (bx, by) = Sample(main, uvs, b);
                var (cx, cy) = Sample(main, uvs, c);

                bool shows = false;
                // A margin of one texel and no clipping test a little past each edge; texels off
                // the picture are wrapped or clamped by Wrap rather than skipped.
                Raster(ax * width, ay * height, bx * width, by * height, cx * width, cy * height, 1.0, width, height,
                    (x, y) =>
                    {
                        // Raster can't be stopped, so once one texel shows, the rest of the visits
                        // just return.
                        if (shows) return;
                        // Pixels are four bytes per texel with alpha fourth, and rows are indexed
                        // by V like the coverage grid.
                        var alpha = pixels[(Wrap(y, height, main.RepeatV) * width + Wrap(x, width, main.RepeatU)) * 4 + 3];
                        if (alpha / 255.0 * colourAlpha >= threshold) shows = true;
                    }, clip: false);

                if (shows) continue;
                seeThrough[triangle] = true;
                count++;
            }
            info.SeeThroughTriangles = seeThrough;
            info.SeeThrough = count;
        }

        // Which of a material's triangles get into a texture: all of them, unless the choice drops
        // the see-through ones.
        private static bool[] Kept(RepackMaterialInfo info, RepackChoice choice)
        {
            // A triangle stays unless the choice drops see-through ones and it was marked
            // see-through.
            var kept = new bool[info.Triangles];
            for (var triangle = 0; triangle < kept.Length; triangle++)
                kept[triangle] = !choice.DropSeeThrough || info.SeeThroughTriangles == null
                    || !info.SeeThroughTriangles[triangle];
            return kept;
        }

        // Where island bounds and the moves assigned to them snap to: a power of two large enough
        // that a step in the main picture is still a whole texel in the smallest of the material's
        // textures, capped at PictureSize.
        private static int AlignmentFor(RepackMaterialInfo info)
        {
            // With a 1024 main picture and a 256 normal map the ratio is 4, so Align becomes 4 and
            // a step of 4 in the main layout is one whole texel in the normal map.
            var main = info.Main;
            var align = 1;
            foreach (var texture in info.Material.Textures ?? Array.Empty<MeshTextureDto>())
            {
                // Textures with no size are ignored, since their ratio can't be taken.
                if (texture.Width <= 0 || texture.Height <= 0) continue;
                var ratio = Math.Max(main.Width / (double)texture.Width, main.Height / (double)texture.Height);
                while (align < ratio && align < PictureSize) align *= 2;
            }
            return align;
        }

        // Numbers the islands: kept triangles that share a UV belong together. Dropped triangles
        // get -1.
        private static int[] Islands(RepackMaterialInfo info, IReadOnlyList<RepackMeshDto> meshes, bool[] kept, out int count)
        {
            // A union-find forest over triangle numbers, in which each triangle starts as its own
            // root.
            var parent = Enumerable.Range(0, info.Triangles).ToArray();
            // Triangles are keyed by raw UV floats, not vertex indices. Two triangles join only
            // when a corner has exactly the same UV, even across meshes, while a seam with split
            // UVs keeps the pieces apart.
            var firstAt = new Dictionary<(float, float), int>();
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                if (!kept[triangle]) continue;
                var (mesh, a, b, c) = info.Corners[triangle];
                var uvs = meshes[mesh].Uvs;
                // Layout only reaches here when no mesh lacked UVs, so every corner has a UV pair.
                foreach (var vertex in new[] { a, b, c })
                {
                    var uv = (uvs[vertex * 2], uvs[vertex * 2 + 1]);
                    if (firstAt.TryGetValue(uv, out var other))
                        Join(parent, triangle, other);
                    else
                        firstAt[uv] = triangle;
                }
            }

            // Islands are numbered 0 upwards in the order of their first kept triangle, so the
            // numbering is the same on every run.
            var islands = new int[info.Triangles];
            var numbers = new Dictionary<int, int>();
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                if (!kept[triangle]) { islands[triangle] = -1; continue; }
                var root = Root(parent, triangle);
                if (!numbers.TryGetValue(root, out var number))
                {
                    number = numbers.Count;
                    numbers[root] = number;
                }
                islands[triangle] = number;
            }
            count = numbers.Count;
            return islands;
        }

        /// <summary>
        /// Path halving: each step points a node at its grandparent, which keeps the trees shallow.
        /// </summary>
        private static int Root(int[] parent, int item)
        {
            while (parent[item] != item)
            {
                parent[item] = parent[parent[item]];
                item = parent[item];
            }
            return item;
        }

        private static void Join(int[] parent, int a, int b)
        {
            var rootA = Root(parent, a);
            var rootB = Root(parent, b);
            // The smaller root wins, so a set's root is always its lowest triangle number.
            if (rootA != rootB) parent[Math.Max(rootA, rootB)] = Math.Min(rootA, rootB);
        }

        // Each island's bounds in the shrunk picture's texels, widened by the padding and snapped
        // outwards to the alignment.
        private static List<Box> Boxes(RepackMaterialInfo info, IReadOnlyList<RepackMeshDto> meshes, bool[] kept,
            int[] islands, int count, RepackLayout layout)
        {
            // Per-island bounds start inverted so that the first corner sets them.
            var minX = Enumerable.Repeat(double.MaxValue, count).ToArray();
            var minY = Enumerable.Repeat(double.MaxValue, count).ToArray();
            var maxX = Enumerable.Repeat(double.MinValue, count).ToArray();
            var maxY = Enumerable.Repeat(double.MinValue, count).ToArray();
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                if (!kept[triangle]) continue;
                var island = islands[triangle];
                var (mesh, a, b, c) = info.Corners[triangle];
                var uvs = meshes[mesh].Uvs;
                foreach (var vertex in new[] { a, b, c })
                {
                    // Bounds are taken in shrunk-layout texels: the sampled UV times the layout
                    // size.
                    var (x, y) = Sample(info.Main, uvs, vertex);
                    x *= layout.LayoutWidth;
                    y *= layout.LayoutHeight;
                    minX[island] = Math.Min(minX[island], x);
                    minY[island] = Math.Min(minY[island], y);
                    maxX[island] = Math.Max(maxX[island], x);
                    maxY[island] = Math.Max(maxY[island], y);
                }
            }

            var boxes = new List<Box>(count);
            var align = layout.Align;
            var padding = layout.Padding;
            for (var island = 0; island < count; island++)
            {
                // Bounds widen by the padding and snap outwards to Align: minX 10.3, padding 4,
                // Align 4 gives 6, then 4; maxX 30.2 gives 35, then 36, so the width is 32. Floor
                // division keeps negative edges snapping down, so -3 becomes -4.
                var left = FloorTo((int)Math.Floor(minX[island]) - padding, align);
                var bottom = FloorTo((int)Math.Floor(minY[island]) - padding, align);
                var right = CeilTo((int)Math.Ceiling(maxX[island]) + padding, align);
                var top = CeilTo((int)Math.Ceiling(maxY[island]) + padding, align);
                // A box is never narrower than one alignment step, so a sliver or a single point
                // still gets room.
                boxes.Add(new Box
                {
                    Island = island,
                    Left = left,
                    Bottom = bottom,
                    Width = Math.Max(align, right - left),
                    Height = Math.Max(align, top - bottom),
                });
            }
            return boxes;
        }

        private static int FloorTo(int value, int step)
            => (int)Math.Floor(value / (double)step) * step;

        private static int CeilTo(int value, int step)
            => (int)Math.Ceiling(value / (double)step) * step;

        // Finds the smallest power-of-two picture, smaller than the shrunk one, that all the boxes
        // fit in: the least area first, then the squarest, then the wider. A box's padding may hang
        // over the picture's edge by whole alignment steps.
        private static bool Pack(List<Box> boxes, RepackLayout layout, out int width, out int height,
            out int[] moveX, out int[] moveY)
        {
            // The outs are set first, so a false return leaves them empty.
            width = 0;
            height = 0;
            moveX = null;
            moveY = null;
            // With no kept triangles there are no boxes, and Layout falls back to the shrunk
            // layout as it is.
            if (boxes.Count == 0) return false;

            // A 256x128 layout allows at most 256x128, but its own area of 32768 is excluded
            // below, so any packing found is strictly smaller.
            var maxWidth = PowerOfTwoAtLeast((int)Math.Ceiling(layout.LayoutWidth));
            var maxHeight = PowerOfTwoAtLeast((int)Math.Ceiling(layout.LayoutHeight));
            var area = (long)Math.Ceiling(layout.LayoutWidth) * (long)Math.Ceiling(layout.LayoutHeight);
            // The overhang is the padding rounded down to whole steps: padding 6 with Align 4 lets
            // a 64x64 picture be packed as 72x72.
            var overhang = FloorTo(layout.Padding, layout.Align);
            var needed = boxes.Sum(box => (long)box.Width * box.Height);
            var widest = boxes.Max(box => box.Width);
            var tallest = boxes.Max(box => box.Height);

            var sizes = new List<(int Width, int Height)>();
            for (var w = MinTextureSize; w <= maxWidth; w *= 2)
            {
                for (var h = MinTextureSize; h <= maxHeight; h *= 2)
                {
                    // A candidate is kept only if the boxes' total area fits, it is smaller than
                    // the layout, and the widest and tallest boxes fit at all.
                    if ((long)(w + overhang * 2) * (h + overhang * 2) >= needed && (long)w * h < area
                        && w + overhang * 2 >= widest && h + overhang * 2 >= tallest)
                        sizes.Add((w, h));
                }
            }

            // Boxes go tallest first, then widest, with ties by island number, which keeps the
            // result repeatable.
            var ordered = boxes.OrderByDescending(box => box.Height)
                .ThenByDescending(box => box.Width)
                .ThenBy(box => box.Island)
                .ToList();
            // Area comes first; among equal areas 32x32 beats 64x16 because its log ratio is 0,
            // and 64x32 beats 32x64 by being wider.
            foreach (var (w, h) in sizes.OrderBy(size => (long)size.Width * size.Height)
                .ThenBy(size => Math.Abs(Math.Log(size.Width / (double)size.Height)))
                .ThenByDescending(size => size.Width))
            {
                // The first candidate the skyline fills wins; larger ones are never tried.
                var placed = Skyline(ordered, w + overhang * 2, h + overhang * 2);
                if (placed == null) continue;
                width = w;
                height = h;
                moveX = new int[boxes.Count];
                moveY = new int[boxes.Count];
                foreach (var (box, x, y) in placed)
                {
                    // A move takes the box's original left edge to its placed spot minus the
                    // overhang: left 4 placed at 0 with overhang 4 gives -8, so the box starts at
                    // -4 and its padding hangs off the edge.
                    moveX[box.Island] = x - overhang - box.Left;
                    moveY[box.Island] = y - overhang - box.Bottom;
                }
                return true;
            }
            return false;
        }

        // Skyline packing: each box in turn goes where its top comes out lowest. Null when one
        // doesn't fit.
        private static List<(Box Box, int X, int Y)> Skyline(List<Box> boxes, int width, int height)
        {
            // Segments run left to right as start, width and height, starting as one flat floor.
            var skyline = new List<(int X, int Width, int Top)> { (0, width, 0) };
            var placed = new List<(Box Box, int X, int Y)>(boxes.Count);
            foreach (var box in boxes)
            {
                var best = -1;
                var bestTop = int.MaxValue;
                var bestX = 0;
                var bestY = 0;
                // Each segment's start is tried as the box's left edge.
                for (var start = 0; start < skyline.Count; start++)
                {
                    var x = skyline[start].X;
                    // Starts only grow to the right, so once a box overruns at one start it
                    // overruns at all later ones.
                    if (x + box.Width > width) break;
                    var y = 0;
                    var spanned = 0;
                    // The box rests on the highest segment under its span.
                    for (var segment = start; segment < skyline.Count && spanned < box.Width; segment++)
                    {
                        y = Math.Max(y, skyline[segment].Top);
                        spanned = skyline[segment].X + skyline[segment].Width - x;
                    }
                    var top = y + box.Height;
                    // The comparison is strict, so among equal tops the leftmost start wins.
                    if (top <= height && top < bestTop)
                    {
                        best = start;
                        bestTop = top;
                        bestX = x;
                        bestY = y;
                    }
                }
                // One box that fits nowhere fails the whole candidate size.
                if (best < 0) return null;
                placed.Add((box, bestX, bestY));
                Raise(skyline, best, bestX, box.Width, bestTop);
            }
            return placed;
        }

        // Puts a placed box's top into the skyline over the segments it covers, and merges
        // neighbours of equal height.
        private static void Raise(List<(int X, int Width, int Top)> segments, int index, int x, int width, int top)
        {
            // The new list keeps the segments left of the box, adds the box's top, and keeps
            // whatever reaches past its right edge.
            var right = x + width;
            var raised = new List<(int X, int Width, int Top)>(segments.Count + 2);
            for (var i = 0; i < index; i++)
                raised.Add(segments[i]);
            raised.Add((x, width, top));
            for (var i = index; i < segments.Count; i++)
            {
                var segment = segments[i];
                var end = segment.X + segment.Width;
                // Segments wholly under the box are covered and dropped; one that straddles the
                // right edge is trimmed to begin there.
                if (end <= right) continue;
                raised.Add(segment.X < right ? (right, end - right, segment.Top) : segment);
            }

            // Merging equal heights keeps the segments few and lets later boxes span the joins.
            segments.Clear();
            foreach (var segment in raised)
            {
                if (segments.Count > 0 && segments[segments.Count - 1].Top == segment.Top)
                {
                    var last = segments[segments.Count - 1];
                    segments[segments.Count - 1] = (last.X, last.Width + segment.Width, last.Top);
                }
                else
                {
                    segments.Add(segment);
                }
            }
        }

        // A small picture of where the kept triangles land, for the preview.
        private static void Draw(RepackLayout layout, RepackMaterialInfo info, IReadOnlyList<RepackMeshDto> meshes, bool[] kept)
        {
            // The longer side becomes PictureSize: 256x128 gives a scale of 0.25 and a 64x32
            // preview.
            var scale = (double)PictureSize / Math.Max(layout.Width, layout.Height);
            var width = Math.Max(1, (int)Math.Round(layout.Width * scale));
            var height = Math.Max(1, (int)Math.Round(layout.Height * scale));
            var picture = new byte[width * height];
            for (var triangle = 0; triangle < info.Triangles; triangle++)
            {
                if (!kept[triangle]) continue;
                // NewUv returns 0-to-1 coordinates in the packed picture, so they scale straight
                // to the preview.
                var (ax, ay) = NewUv(layout, info, meshes, triangle, 0);
                var (bx, by) = NewUv(layout, info, meshes, triangle, 1);
                var (cx, cy) = NewUv(layout, info, meshes, triangle, 2);
                Raster(ax * width, ay * height, bx * width, by * height, cx * width, cy * height, 0,
                    width, height, (x, y) => picture[y * width + x] = 255);
            }
            layout.Picture = picture;
            layout.PictureWidth = width;
            layout.PictureHeight = height;
        }

        // Where one corner of a triangle lands in the packed picture.
        private static (double U, double V) NewUv(RepackLayout layout, RepackMaterialInfo info,
            IReadOnlyList<RepackMeshDto> meshes, int triangle, int corner)
        {
            // The corner number 0, 1 or 2 picks a, b or c.
            var (mesh, a, b, c) = info.Corners[triangle];
            var vertex = corner == 0 ? a : corner == 1 ? b : c;
            var (u, v) = Sample(info.Main, meshes[mesh].Uvs, vertex);
            // Without islands the result is the sampled UV with the main scale and offset already
            // applied.
            if (layout.Unchanged || layout.IslandOfTriangle == null) return (u, v);
            var island = layout.IslandOfTriangle[triangle];
            // u 0.5 in a 256-wide layout moved by -100 and packed into 128 gives (128 - 100) / 128
            // = 0.21875.
            return ((u * layout.LayoutWidth + layout.MoveX[island]) / layout.Width,
                (v * layout.LayoutHeight + layout.MoveY[island]) / layout.Height);
        }

        // Draws each of the material's textures at its packed size: every kept triangle copies its
        // texels from the shrunk source, moved with its island, and the rest is padded and filled.
        private static IReadOnlyList<MeshTextureDto> Bake(RepackAnalysis analysis, RepackMaterialInfo info, RepackLayout layout)
        {
            var meshes = analysis.Source.Meshes;
            // Rebuilt from the choice, so it matches the masks used by Layout and Meshes.
            var kept = Kept(info, layout.Choice);
            var baked = new List<MeshTextureDto>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var texture in info.Material.Textures ?? Array.Empty<MeshTextureDto>())
            {
                if (texture.Pixels == null) continue;
                // The source is this texture shrunk by the divisor, at its own resolution rather
                // than the main picture's.
                var source = Shrink(texture, Math.Max(1, layout.Choice.Divisor));
                var (width, height) = SizeFor(texture, info.Main, layout);
                var pixels = new byte[width * height * 4];
                var filled = new bool[width * height];
                // Packed-layout texels map to this texture's texels: a main packed at 128 with
                // this texture at 64 gives 0.5.
                var scaleX = width / (double)layout.Width;
                var scaleY = height / (double)layout.Height;
                // The margin is the layout padding in this texture's texels, but never less than
                // one.
                var margin = Math.Max(1.0, layout.Padding * Math.Min(scaleX, scaleY));
                for (var triangle = 0; triangle < info.Triangles; triangle++)
                {
                    if (!kept[triangle]) continue;
                    // Box edges, widths and the overhang are all multiples of Align, so every move
                    // is too; when a texture's ratio is a power of two up to PictureSize,
                    // AlignmentFor makes the scaled shift a whole texel.
                    var island = layout.IslandOfTriangle?[triangle] ?? -1;
                    var shiftX = island >= 0 && layout.MoveX != null ? (int)Math.Round(layout.MoveX[island] * scaleX) : 0;
                    var shiftY = island >= 0 && layout.MoveY != null ? (int)Math.Round(layout.MoveY[island] * scaleY) : 0;
                    var (ax, ay) = NewUv(layout, info, meshes, triangle, 0);
                    var (bx, by) = NewUv(layout, info, meshes, triangle, 1);
                    var (cx, cy) = NewUv(layout, info, meshes, triangle, 2);
                    Raster(ax * width, ay * height, bx * width, by * height, cx * width, cy * height, margin,
                        width, height, (x, y) =>
                        {
                            // The first triangle to reach a texel owns it, so overlapping margins
                            // never overwrite what was copied.
                            var index = y * width + x;
                            if (filled[index]) return;
                            // The packed texel minus the island's shift is the texel in the shrunk
                            // source; texels past the source edge are wrapped or clamped by its
                            // repeat flags.
                            var offset = (Wrap(y - shiftY, source.Height, source.RepeatV) * source.Width
                                + Wrap(x - shiftX, source.Width, source.RepeatU)) * 4;
                            Buffer.BlockCopy(source.Pixels, offset, pixels, index * 4, 4);
                            filled[index] = true;
                        });
                }

                var isNormal = texture.Role == MeshTextureRole.Normal;
                // Padding runs after every triangle is copied, so it grows out from the finished
                // islands before the last empty texels are filled.
                TextureBaker.Pad(pixels, filled, width, height, TextureBaker.PaddingFor(Math.Max(width, height)) + 2);
                TextureBaker.FillEmpty(pixels, filled, isNormal);
                // Baked pictures never repeat, and their name gets the material's name and is kept
                // unique within the material.
                baked.Add(new MeshTextureDto
                {
                    Property = texture.Property,
                    Name = UniqueName(TextureName(texture.Name, info.Material.Name), texture.Property, names),
                    Path = texture.Path,
                    Role = texture.Role,
                    IsMain = texture.IsMain,
                    Width = width,
                    Height = height,
                    Pixels = pixels,
                    RepeatU = false,
                    RepeatV = false,
                });
            }
            return baked;
        }

        // A texture's name with its material's added, unless it already ends with it.
        public static string TextureName(string texture, string material)
        {
            // "Albedo" with material "Skin" becomes "Albedo_Skin", while "Albedo_Skin" stays as it
            // is.
            var name = string.IsNullOrWhiteSpace(texture) ? "Texture" : texture;
            if (string.IsNullOrWhiteSpace(material) || name.EndsWith("_" + material, StringComparison.OrdinalIgnoreCase))
                return name;
            return name + "_" + material;
        }

        private static string UniqueName(string name, string property, HashSet<string> taken)
        {
            // A taken name gets the property without its leading underscores, then a counter from
            // 2: "Albedo_Skin_Detail", then "Albedo_Skin_Detail_2".
            if (taken.Add(name)) return name;
            var withProperty = name + "_" + (property ?? string.Empty).TrimStart('_');
            var candidate = withProperty;
            var number = 2;
            while (!taken.Add(candidate))
            {
                candidate = string.Format("{0}_{1}", withProperty, number);
                number++;
            }
            return candidate;
        }

        // Halves a texture until it has been divided by the divisor or can't be halved further.
        public static MeshTextureDto Shrink(MeshTextureDto texture, int divisor)
        {
            // A divisor of 8 halves three times and 6 halves twice; a divisor of 3 halves once;
            // halving stops early when a side reaches 1, and a divisor of 1 returns the same
            // instance.
            var result = texture;
            for (var left = divisor; left > 1 && result.Width > 1 && result.Height > 1; left /= 2)
                result = Halve(result);
            return result;
        }

        // Averages each 2x2 block: colour in linear light, normals as vectors made unit length
        // again, anything else as stored.
        private static MeshTextureDto Halve(MeshTextureDto texture)
        {
            // Odd sides round down, so a 5-wide texture becomes 2 wide and its last column is left
            // out; a 1-wide side stays 1 by reading its one column twice.
            var width = Math.Max(1, texture.Width / 2);
            var height = Math.Max(1, texture.Height / 2);
            var source = texture.Pixels;
            var target = new byte[width * height * 4];
            var role = texture.Role;
            var sum = new double[4];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    Array.Clear(sum, 0, 4);
                    for (var dy = 0; dy < 2; dy++)
                    {
                        var sourceY = Math.Min(texture.Height - 1, y * 2 + dy);
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var sourceX = Math.Min(texture.Width - 1, x * 2 + dx);
                            var at = (sourceY * texture.Width + sourceX) * 4;
                            // Colour is averaged as linear light, normals are mapped from bytes to
                            // -1..1, and other roles are averaged as stored bytes.
                            for (var channel = 0; channel < 3; channel++)
                                sum[channel] += role == MeshTextureRole.Colour ? TextureSampler.ToLinear(source[at + channel])
                                    : role == MeshTextureRole.Normal ? source[at + channel] / 127.5 - 1
                                    : source[at + channel];
                            sum[3] += source[at + 3];
                        }
                    }

                    var to = (y * width + x) * 4;
                    if (role == MeshTextureRole.Colour)
                    {
                        for (var channel = 0; channel < 3; channel++)
                            target[to + channel] = ToByte(TextureSampler.ToSrgb(sum[channel] / 4) * 255);
                    }
                    else if (role == MeshTextureRole.Normal)
                    {
                        // The averaged normal is made unit length again; when opposite normals
                        // cancel to zero, it points straight out as (0, 0, 1).
                        var length = Math.Sqrt(sum[0] * sum[0] + sum[1] * sum[1] + sum[2] * sum[2]);
                        if (length < 1e-9)
                        {
                            sum[0] = 0;
                            sum[1] = 0;
                            sum[2] = 1;
                            length = 1;
                        }
                        for (var channel = 0; channel < 3; channel++)
                            target[to + channel] = ToByte((sum[channel] / length + 1) * 127.5);
                    }
                    else
                    {
                        for (var channel = 0; channel < 3; channel++)
                            target[to + channel] = ToByte(sum[channel] / 4);
                    }
                    // Alpha is a plain average of the four texels whatever the role.
                    target[to + 3] = ToByte(sum[3] / 4);
                }
            }

            // Everything but the size and pixels is copied, so repeat and UV transform survive the
            // halving.
            return new MeshTextureDto
            {
                Property = texture.Property,
                Name = texture.Name,
                Path = texture.Path,
                Role = texture.Role,
                IsMain = texture.IsMain,
                Width = width,
                Height = height,
                Pixels = target,
                RepeatU = texture.RepeatU,
                RepeatV = texture.RepeatV,
                ScaleU = texture.ScaleU,
                ScaleV = texture.ScaleV,
                OffsetU = texture.OffsetU,
                OffsetV = texture.OffsetV,
            };
        }

        /// <summary>
        /// Rounds to the nearest integer and clamps to 0..255.
        /// </summary>
        private static byte ToByte(double value)
            => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value)));

        // The meshes the layouts change. A vertex is copied once for every repacked material that
        // uses it, because each material moves it somewhere else; dropped triangles are left out.
        private static IReadOnlyList<RepackedMeshDto> Meshes(RepackAnalysis analysis, Dictionary<string, RepackLayout> layouts)
        {
            var meshes = analysis.Source.Meshes;
            var infos = analysis.Materials.ToDictionary(info => info.Id);
            // Masks are built only for materials with a layout, and only those parts drop
            // triangles.
            var kept = layouts.ToDictionary(pair => pair.Key, pair => Kept(infos[pair.Key], pair.Value.Choice));
            // The counters replay Analyse's numbering: mesh, then part, then triangle.
            var nextTriangle = analysis.Materials.ToDictionary(info => info.Id, _ => 0);
            // Groups start at 1, so key 0 is the shared copy used by parts whose UVs don't move.
            var group = analysis.Materials
                .Select((info, index) => (Id: info.Id, Index: index))
                .ToDictionary(pair => pair.Id, pair => pair.Index + 1);

            var result = new List<RepackedMeshDto>();
            for (var i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i];
                var changed = false;
                // A mesh changes when one of its parts has a layout that bakes new textures or
                // drops a triangle.
                for (var part = 0; part < mesh.Parts.Count && !changed; part++)
                {
                    var materialId = part < mesh.Materials.Count ? mesh.Materials[part] : null;
                    if (materialId != null && layouts.TryGetValue(materialId, out var layout))
                        changed = !layout.Unchanged || kept[materialId].Any(keep => !keep);
                }

                // Each vertex is keyed by its group and index, so a vertex used by an unmoved part
                // and a moved one gets two copies with different UVs.
                var vertexOf = new Dictionary<long, int>(MixedKeys.Instance);
                var sources = new List<int>();
                var uvs = new List<float>();
                var parts = new List<int[]>(mesh.Parts.Count);
                // Every mesh is walked, even one that won't be returned, so the triangle counters
                // stay in step for later meshes.
                for (var part = 0; part < mesh.Parts.Count; part++)
                {
                    var materialId = part < mesh.Materials.Count ? mesh.Materials[part] : null;
                    var triangles = mesh.Parts[part];
                    // Unknown materials keep their triangles and UVs and take no triangle number.
                    var known = materialId != null && infos.ContainsKey(materialId);
                    var layout = known && layouts.TryGetValue(materialId, out var found) ? found : null;
                    var moved = layout != null && !layout.Unchanged;
                    var key = moved ? group[materialId] : 0;
                    var indices = new List<int>(triangles.Length);
                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        // The number advances for every triangle of a known material, dropped or
                        // not, so it matches Analyse.
                        var triangle = known ? nextTriangle[materialId]++ : -1;
                        // Dropped triangles add no indices, so their vertices are only copied if a
                        // kept triangle uses them.
                        if (layout != null && !kept[materialId][triangle]) continue;
                        for (var corner = 0; corner < 3; corner++)
                        {
                            var vertex = triangles[t + corner];
                            var pair = MixedKeys.Pair(key, vertex);
                            // The first triangle's UV serves every later use of this vertex in the
                            // group: the same vertex has the same UV, so Islands placed those
                            // triangles in one island and they share a move.
                            if (!vertexOf.TryGetValue(pair, out var index))
                            {
                                index = sources.Count;
                                vertexOf[pair] = index;
                                sources.Add(vertex);
                                if (moved)
                                {
                                    var (u, v) = NewUv(layout, infos[materialId], meshes, triangle, corner);
                                    uvs.Add((float)u);
                                    uvs.Add((float)v);
                                }
                                else
                                {
                                    // Unmoved copies keep the source UV, or 0 when the mesh has
                                    // none for that vertex.
                                    var hasUv = mesh.Uvs != null && mesh.Uvs.Length > vertex * 2 + 1;
                                    uvs.Add(hasUv ? mesh.Uvs[vertex * 2] : 0f);
                                    uvs.Add(hasUv ? mesh.Uvs[vertex * 2 + 1] : 0f);
                                }
                            }
                            indices.Add(index);
                        }
                    }
                    // Parts keep their count and order, even when all their triangles were
                    // dropped.
                    parts.Add(indices.ToArray());
                }

                if (changed)
                {
                    result.Add(new RepackedMeshDto
                    {
                        Id = mesh.Id,
                        VertexSources = sources.ToArray(),
                        Uvs = uvs.ToArray(),
                        Parts = parts,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The main texture's scale and offset are applied, giving coordinates where 0 to 1 spans
        /// the main picture once.
        /// </summary>
        private static System.ValueTuple<double, double> Sample(MeshTextureDto main, float[] uvs, int vertex)
            => ((double)uvs[vertex * 2] * main.ScaleU + main.OffsetU, (double)uvs[vertex * 2 + 1] * main.ScaleV + main.OffsetV);

        /// <summary>
        /// Repeating sides wrap, so -1 on a 64-texel side becomes 63; other sides clamp to the
        /// edge.
        /// </summary>
        private static int Wrap(int index, int size, bool repeat)
        {
            if (repeat)
            {
                var value = index % size;
                return value < 0 ? value + size : value;
            }
            return Math.Max(0, Math.Min(size - 1, index));
        }

        /// <summary>
        /// Inputs of 0 or 1 give 1, and 200 gives 256.
        /// </summary>
        private static int PowerOfTwoAtLeast(int value)
        {
            var size = 1;
            while (size < value) size *= 2;
            return size;
        }

        // Visits every texel whose centre lies inside the triangle or within the margin of its
        // edges. A triangle that covers no centre still visits the texel its middle falls in, so
        // nothing thin is lost.
        internal static void Raster(double ax, double ay, double bx, double by, double cx, double cy, double margin,
            int width, int height, Action<int, int> visit, bool clip = true)
        {
            // The search box is the triangle's bounds grown by the margin, clipped to the picture
            // unless clip is off.
            var left = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)) - margin);
            var right = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)) + margin);
            var bottom = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)) - margin);
            var top = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)) + margin);
            if (clip)
            {
                left = Math.Max(0, left);
                bottom = Math.Max(0, bottom);
                right = Math.Min(width - 1, right);
                top = Math.Min(height - 1, top);
            }

            // Twice the signed area; its sign flips the edge distances so that the inside is
            // positive whichever way the triangle winds.
            var area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            var sign = area < 0 ? -1.0 : 1.0;
            // Edge lengths are floored just above zero so the distance divisions stay finite.
            var lengthA = Math.Max(1e-12, Math.Sqrt((cx - bx) * (cx - bx) + (cy - by) * (cy - by)));
            var lengthB = Math.Max(1e-12, Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy)));
            var lengthC = Math.Max(1e-12, Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)));
            // A flat triangle has no inside: with a margin every texel in its box counts, and
            // without one it falls through to the middle texel.
            var flat = Math.Abs(area) < 1e-12;
            var any = false;
            for (var y = bottom; y <= top; y++)
            {
                var centreY = y + 0.5;
                for (var x = left; x <= right; x++)
                {
                    var centreX = x + 0.5;
                    bool inside;
                    if (flat)
                    {
                        inside = margin > 0;
                    }
                    else
                    {
                        // Signed distance of the texel centre from each edge, measured towards the
                        // opposite corner.
                        var distanceA = sign * ((cx - bx) * (centreY - by) - (cy - by) * (centreX - bx)) / lengthA;
                        var distanceB = sign * ((ax - cx) * (centreY - cy) - (ay - cy) * (centreX - cx)) / lengthB;
                        var distanceC = sign * ((bx - ax) * (centreY - ay) - (by - ay) * (centreX - ax)) / lengthC;
                        // The tiny tolerance lets centres lying exactly on an edge count on both
                        // triangles that share it.
                        inside = distanceA >= -margin - 1e-9 && distanceB >= -margin - 1e-9 && distanceC >= -margin - 1e-9;
                    }
                    if (!inside) continue;
                    visit(x, y);
                    any = true;
                }
            }
            if (any) return;

            // The centroid's texel: a centroid at (3.7, 1.2) visits (3, 1); without clipping it
            // may lie off the picture, so callers wrap or clamp it.
            var middleX = (int)Math.Floor((ax + bx + cx) / 3);
            var middleY = (int)Math.Floor((ay + by + cy) / 3);
            if (clip && (middleX < 0 || middleY < 0 || middleX >= width || middleY >= height)) return;
            visit(middleX, middleY);
        }

        /// <summary>
        /// Each divisor is a power of two, so Shrink halves 0, 1, 2 or 3 times for them.
        /// </summary>
        public static readonly int[] Divisors = { 1, 2, 4, 8 };

        /// <summary>
        /// One island's padded, aligned rectangle in shrunk-layout texels; Island indexes the move
        /// arrays.
        /// </summary>
        private sealed class Box
        {
            /// <summary>
            /// Left and Bottom can be negative when an island sits near the picture edge.
            /// </summary>
            public int Island; public int Left; public int Bottom; public int Width; public int Height;
        }
    }
}
