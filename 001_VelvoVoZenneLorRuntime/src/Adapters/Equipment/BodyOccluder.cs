/*
 * Draws, each frame and late in script order, a set of stencil and depth passes through
 * Graphics.RenderMesh around a cylinder mesh and an optional head ellipsoid, so that hair can be
 * cut away there, then optionally tints the pixels the mask still marks. LateUpdate builds the
 * shared materials once, works out the cylinder and head matrices, draws the whole-view mask and
 * the disc and sphere outlines that clear it, then hands off to the hair steps. Hair is whatever
 * sits under HairAnchor: its renderers are gathered again only when the anchor's active children
 * change, and their materials are pushed into fixed render queues so the steps land before and
 * after them, with project materials swapped for run-time copies in the editor. The original
 * queues, material arrays and copies are kept in dictionaries and given back by PutHairBack, which
 * runs on every change of hair and on disable. A hair segmentation, when set, is told whether hair
 * is wanted only when that wish changes.
 */
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.AssetEditing;
using UnityEngine;
using UnityEngine.Rendering;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// A shape the hair hides behind, drawn into the stencil only. The last step tints
    /// what the shape hid, and leaves everything else alone.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    [DisallowMultipleComponent]
    public sealed class BodyOccluder : MonoBehaviour
    {
        // Render queues and stencil bits the steps use.
        public const int MaskQueue = 1990;
        /// <summary>
        /// The outline draws run in the queue right after the mask, so they clear its bit only once
        /// it has been set.
        /// </summary>
        public const int UnmaskQueue = 1991;
        /// <summary>
        /// Solid hair is moved here; its steps use 1993 before it and 1996 to 1998 after it.
        /// </summary>
        public const int SolidHairQueue = 1995;
        /// <summary>
        /// See-through hair lands in 3012 to 3015; its steps take 3009 to 3011 before and 3016 and
        /// 3017 after, so they bracket all four queues.
        /// </summary>
        public const int SeeThroughHairQueue = 3012;
        const int SeeThroughHairQueues = 4;
        /// <summary>
        /// Tint runs after every hair queue, and the hair resets never touch bit 0b1000, so it
        /// still sees the mask as the outlines left it.
        /// </summary>
        public const int TintQueue = 3100;

        public const int HairClearBit = 0b100;
        public const int HairInsideBit = 0b010;
        /// <summary>
        /// The count shares bit 0b010 with HairInsideBit; the solid reset at 1998 zeroes all three
        /// low bits before the see-through steps begin at 3009, so the two uses never meet.
        /// </summary>
        public const int HairCountBits = 0b011;

        // What _Shape means in the shader.
        const float OnMesh = 0;
        /// <summary>
        /// DrawSteps draws any step whose value is above 0.5 with the clip-space quad, and any at
        /// OnMesh with the cylinder and head meshes.
        /// </summary>
        const float WholeAtFar = 1;
        const float WholeAtNear = 2;
        const float FacingDisc = 3;

        /// <summary>
        /// Property IDs are looked up once per type and reused by every material set-up call.
        /// </summary>
        static readonly int ShapeId = Shader.PropertyToID("_Shape");
        static readonly int TintId = Shader.PropertyToID("_Tint");
        static readonly int ColorMaskId = Shader.PropertyToID("_ColorMask");
        static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        static readonly int CullId = Shader.PropertyToID("_Cull");
        static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        static readonly int StencilRefId = Shader.PropertyToID("_StencilRef");
        static readonly int StencilReadMaskId = Shader.PropertyToID("_StencilReadMask");
        static readonly int StencilWriteMaskId = Shader.PropertyToID("_StencilWriteMask");
        static readonly int StencilCompFrontId = Shader.PropertyToID("_StencilCompFront");
        static readonly int StencilPassFrontId = Shader.PropertyToID("_StencilPassFront");
        static readonly int StencilCompBackId = Shader.PropertyToID("_StencilCompBack");
        static readonly int StencilPassBackId = Shader.PropertyToID("_StencilPassBack");

        /// <summary>
        /// A cube 1e7 units on each side around the origin, used as cull bounds so whole-view draws
        /// pass culling wherever the camera is.
        /// </summary>
        static readonly Bounds Everywhere = new Bounds(Vector3.zero, Vector3.one * 1e7f);

        /// <summary>
        /// Built on first use by WholeView, Sphere and Disc and shared by all instances of the
        /// component.
        /// </summary>
        static Mesh _wholeView;
        static Mesh _sphere;
        static Mesh _disc;

        /// <summary>The cylinder's mesh, or null when there is none.</summary>
        public Mesh Mesh { get; set; }

        /// <summary>The head's size.</summary>
        public float HeadScale { get; set; } = HairOccluderShape.FirstHead;

        /// <summary>The head's height.</summary>
        public float HeadHeight { get; set; } = HairOccluderShape.FirstHeight;

        /// <summary>How far up the head the shape sits.</summary>
        public float HeadLift { get; set; }

        /// <summary>Where the head is, or null when the head isn't shown.</summary>
        public Transform HeadFrame { get; set; }

        /// <summary>What the hair is parented to. Whatever is on it is the hair.</summary>
        public Transform HairAnchor { get; set; }

        /// <summary>The colour the hair is tinted with, or clear for no tint.</summary>
        public Color Tint { get; set; } = Color.clear;

        /// <summary>Whether the hair is cut away where the shape is.</summary>
        public bool HidesHair { get; set; } = true;

        /// <summary>
        /// Active direct children of HairAnchor, in order, as of the last rebuild; FindHair
        /// compares against this to spot a change.
        /// </summary>
        readonly List<GameObject> _hairRoots = new List<GameObject>();
        /// <summary>
        /// Every renderer under those roots, inactive ones included.
        /// </summary>
        readonly List<Renderer> _hairRenderers = new List<Renderer>();
        /// <summary>
        /// Scratch list filled per root during a rebuild.
        /// </summary>
        readonly List<Renderer> _foundRenderers = new List<Renderer>();
        /// <summary>
        /// Scratch list reused for each renderer's shared materials.
        /// </summary>
        readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Queue each moved material had before it was first moved; PutHairBack gives these back.
        /// </summary>
        readonly Dictionary<Material, int> _hairQueues = new Dictionary<Material, int>();
        /// <summary>
        /// Editor only: project material to its run-time copy, reused across frames until
        /// PutHairBack destroys the copies.
        /// </summary>
        readonly Dictionary<Material, Material> _copyOf = new Dictionary<Material, Material>();
        /// <summary>
        /// Editor only: per renderer, its own material array from the first swap, and the copy
        /// array put in its place.
        /// </summary>
        readonly Dictionary<Renderer, (Material[] Own, Material[] Ours)> _swapped = new Dictionary<Renderer, (Material[], Material[])>();

        /// <summary>
        /// Built together by EnsureMaterials; _mask doubles as the marker that they exist.
        /// </summary>
        Material _mask;
        Material _unmask;
        Material _unmaskEdge;
        Material _tint;

        /// <summary>
        /// Built lazily the first time solid or see-through hair is seen, from the same shader as
        /// _mask.
        /// </summary>
        Material[] _solidHairSteps;
        Material[] _seeThroughHairSteps;
        /// <summary>
        /// Keeps the missing-shader warning to one per component.
        /// </summary>
        bool _warned;

        /// <summary>
        /// _wantsHair is the last wish sent to _hairSegmentation; it only turns true while a
        /// segmentation is set.
        /// </summary>
        IHairSegmentation _hairSegmentation;
        bool _wantsHair;

        public IHairSegmentation HairSegmentation
        {
            get => _hairSegmentation;
            set
            {
                // Setting the same segmentation again does nothing; otherwise the old one is told
                // hair isn't wanted before it is replaced, _wantsHair drops to false, and the next
                // LateUpdate tells the new one afresh.
                if (value == _hairSegmentation)
                    return;

                WantHair(false);
                _hairSegmentation = value;
            }
        }

        /// <summary>
        /// Graphics.RenderMesh submits a draw for the current frame only, so every pass is
        /// submitted again each frame.
        /// </summary>
        void LateUpdate()
        {
            // With no cylinder mesh or no shader nothing is drawn and any segmentation is told
            // hair isn't wanted; queues moved earlier stay moved until the hair changes or the
            // component is disabled.
            if (!Mesh || !EnsureMaterials())
            {
                WantHair(false);
                return;
            }

            var layer = gameObject.layer;
            // The cylinder is drawn with this object's own transform.
            var cylinder = transform.localToWorldMatrix;
            // The head ellipsoid takes part only when HeadFrame is set; otherwise its matrix is
            // identity and every head draw below is skipped.
            bool hasHead = HeadFrame;
            // HeadMatrix places and sizes the unit sphere in HeadFrame's local space; the product
            // carries it to world space.
            var head = hasHead ? HeadFrame.localToWorldMatrix * HeadMatrix(HeadScale, HeadLift, HeadHeight) : Matrix4x4.identity;

            // Sent before drawing, and passed on only when the value differs from the last one.
            WantHair(HidesHair);

            if (HidesHair)
            {
                // Mark the whole view first, then clear the mark where the outlines are.
                DrawWhole(_mask, layer);

                // The disc and head sphere clear bit 0b1000, so after them the bit is set only
                // outside both outlines.
                DrawOutlines(layer, cylinder, hasHead, head);
            }

            // The hair steps run whether or not HidesHair is set; only the mask, outlines and tint
            // depend on it.
            DrawHairSteps(layer, cylinder, hasHead, head);

            // Tint needs the mask bit, which is drawn only when HidesHair is set; an alpha of zero
            // or less skips the draw.
            if (!HidesHair || Tint.a <= 0)
                return;

            // Set every frame, so a change to Tint shows on the next frame.
            _tint.SetColor(TintId, Tint);

            // The tint material blends by alpha and passes only where bit 0b1000 is still set.
            DrawWhole(_tint, layer);
        }

        void OnDisable()
        {
            // Drops the wish before the hair is handed back.
            WantHair(false);

            PutHairBack();
            // Emptying the root list makes the next FindHair treat every active child as new and
            // rebuild.
            _hairRoots.Clear();
            _hairRenderers.Clear();
        }

        void OnDestroy()
        {
            // The editor copies aren't freed here; PutHairBack frees them, called from OnDisable.
            DestroyOne(_mask);
            DestroyOne(_unmask);
            DestroyOne(_unmaskEdge);
            DestroyOne(_tint);
            DestroyAll(_solidHairSteps);
            DestroyAll(_seeThroughHairSteps);
        }

        /// <summary>The head measured up from the piece that wears it.</summary>
        static Matrix4x4 HeadMatrix(float scale, float lift, float height)
        {
            var head = HairOccluderShape.HeadCentre;
            var radii = HairOccluderShape.HeadRadii;
            // Scale is clamped to the shape's allowed range, while lift and height go through
            // LiftOf and HeightOf.
            scale = Mathf.Clamp(scale, HairOccluderShape.MinHead, HairOccluderShape.MaxHead);
            var unit = HairOccluderShape.HeadUnitsPerCentimetre;
            var up = HairOccluderShape.LiftOf(lift);
            var stretch = HairOccluderShape.HeightOf(height);

            // For scale s and unit u the centre is (x, y + up, z)·u and the X radius is
            // radii.X·s·u, so scale changes size but not position, lift moves only the centre's Y,
            // and height stretches only the Y radius.
            return Matrix4x4.TRS(
                new Vector3(head.X, head.Y + up, head.Z) * unit,
                Quaternion.identity,
                new Vector3(radii.X, radii.Y * stretch, radii.Z) * (scale * unit));
        }

        bool EnsureMaterials()
        {
            // Materials are built once; later calls cost one check.
            if (_mask)
                return true;

            // Shader.Find only finds shaders included in the build, hence the warning below.
            var shader = Shader.Find("ZenneLor/BodyOccluder");

            if (!shader)
            {
                if (!_warned)
                    Debug.LogWarning("[HairOccluder] The shader ZenneLor/BodyOccluder isn't in this build, so " + name + " hides nothing.");

                // Set after logging so later frames stay silent; Shader.Find is still tried every
                // frame until the shader turns up.
                _warned = true;
                return false;
            }

            // Mask: whole view, always passes depth, sets bit 0b1000 on every pixel it covers.
            _mask = Step(shader, "mask", MaskQueue, WholeAtFar, CompareFunction.Always, false);

            Stencil(_mask, 0b1000, 0b0000, 0b1000, CompareFunction.Always, StencilOp.Replace);

            // Unmask for the head sphere: reference 0 through write mask 0b1000 clears that bit on
            // every covered pixel and keeps the other bits.
            _unmask = Step(shader, "unmask", UnmaskQueue, OnMesh, CompareFunction.Always, false);

            Stencil(_unmask, 0b0000, 0b0000, 0b1000, CompareFunction.Always, StencilOp.Replace);

            // Same rule for the edge disc, with the shape set to FacingDisc.
            _unmaskEdge = Step(shader, "unmask edge", UnmaskQueue, FacingDisc, CompareFunction.Always, false);

            Stencil(_unmaskEdge, 0b0000, 0b0000, 0b1000, CompareFunction.Always, StencilOp.Replace);

            _tint = Step(shader, "tint", TintQueue, WholeAtFar, CompareFunction.Always, false);

            // Tint passes only where bit 0b1000 is 1 and leaves the stencil as it is.
            Stencil(_tint, 0b1000, 0b1000, 0b0000, CompareFunction.Equal, StencilOp.Keep);

            // Unlike every other step, tint writes colour, blended by its alpha.
            _tint.SetFloat(ColorMaskId, (float)ColorWriteMask.All);
            _tint.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
            _tint.SetFloat(DstBlendId, (float)BlendMode.OneMinusSrcAlpha);

            return true;
        }

        /// <summary>
        /// Tells the hair segmentation whether hair is wanted, once per change.
        /// </summary>
        void WantHair(bool wanted)
        {
            // Null segmentation or no change: nothing is sent and _wantsHair is left as it was.
            if (_hairSegmentation == null || wanted == _wantsHair)
                return;

            _wantsHair = wanted;

            _hairSegmentation.SetHairWanted(this, wanted);
        }

        /// <summary>
        /// Moves the hair's materials into the hair queues, and draws the steps
        /// for each kind of hair found.
        /// </summary>
        void DrawHairSteps(int layer, Matrix4x4 cylinder, bool hasHead, Matrix4x4 head)
        {
            // No anchor, or no active child under it, means no hair steps this frame.
            if (!HairAnchor || !FindHair())
                return;

            // MoveHair reports, by the queue each material ends up in, which step sets are needed;
            // both may run in one frame.
            var (opaque, transparent) = MoveHair();

            if (opaque)
            {
                // Built from _mask's shader, which EnsureMaterials has already found this frame.
                if (_solidHairSteps == null)
                    _solidHairSteps = SolidHairSteps(_mask.shader);

                DrawSteps(_solidHairSteps, layer, cylinder, hasHead, head);
            }

            if (transparent)
            {
                if (_seeThroughHairSteps == null)
                    _seeThroughHairSteps = SeeThroughHairSteps(_mask.shader);

                DrawSteps(_seeThroughHairSteps, layer, cylinder, hasHead, head);
            }
        }

        void DrawSteps(Material[] steps, int layer, Matrix4x4 cylinder, bool hasHead, Matrix4x4 head)
        {
            foreach (var material in steps)
            {
                // Render queues, not this array's order, set when each step draws.
                if (material.GetFloat(ShapeId) > OnMesh + 0.5f)
                    DrawWhole(material, layer);
                else
                    DrawCutouts(material, layer, cylinder, hasHead, head);
            }
        }

        static void DrawWhole(Material material, int layer)
        {
            // Everywhere as bounds keeps the draw from being culled.
            var parameters = Params(material, layer, Everywhere);

            // The vertices are given in clip space, so the matrix goes unused.
            Graphics.RenderMesh(ref parameters, WholeView(), 0, Matrix4x4.identity);
        }

        void DrawOutlines(int layer, Matrix4x4 cylinder, bool hasHead, Matrix4x4 head)
        {
            var bounds = Mesh.bounds;
            // The disc radius in the cylinder's local units is the mean of the mesh's X and Y
            // half-extents; half-extents 0.1 and 0.3 give 0.2.
            var across = (bounds.extents.x + bounds.extents.y) * 0.5f;

            // The disc sits at the mesh bounds' centre, scaled by that radius, then carried by the
            // cylinder's transform into world space.
            var plane = cylinder * Matrix4x4.TRS(bounds.center, Quaternion.identity, Vector3.one * across);

            // The larger world length of the disc's two in-plane axes, used as the cull box's
            // half-size so the disc fits inside it.
            var width = Mathf.Max(
                plane.GetColumn(0).magnitude,
                plane.GetColumn(1).magnitude);

            var parameters = Params(_unmaskEdge, layer, new Bounds(plane.MultiplyPoint3x4(Vector3.zero), Vector3.one * (2 * width)));

            Graphics.RenderMesh(ref parameters, Disc(), 0, plane);

            if (!hasHead)
                return;

            // The head sphere clears the mask too, culled by the box around its eight transformed
            // corners.
            parameters = Params(_unmask, layer, WorldBounds(Sphere().bounds, head));

            Graphics.RenderMesh(ref parameters, Sphere(), 0, head);
        }

        void DrawCutouts(Material material, int layer, Matrix4x4 cylinder, bool hasHead, Matrix4x4 head)
        {
            // The cylinder mesh draws with its own transform, culled by the world box around its
            // bounds.
            var parameters = Params(material, layer, WorldBounds(Mesh.bounds, cylinder));

            Graphics.RenderMesh(ref parameters, Mesh, 0, cylinder);

            // Without a head, only the cylinder takes part in the step.
            if (!hasHead)
                return;

            parameters = Params(material, layer, WorldBounds(Sphere().bounds, head));

            Graphics.RenderMesh(ref parameters, Sphere(), 0, head);
        }

        /// <summary>
        /// Finds the hair behind the anchor, cheaply, every frame. Rebuilds the
        /// lists only when the anchor's children actually change.
        /// </summary>
        bool FindHair()
        {
            // First pass: compare the active children, in order, with _hairRoots without touching
            // any list.
            var seen = 0;
            var changed = false;

            for (var i = 0; i < HairAnchor.childCount; i++)
            {
                var child = HairAnchor.GetChild(i).gameObject;

                if (!child.activeInHierarchy)
                    continue;

                // A child past the stored count, or different at the same position, marks a
                // change; stored [A, B] with only B active gives B against A at position 0.
                changed |= seen >= _hairRoots.Count || _hairRoots[seen] != child;
                seen += 1;
            }

            // Catches a shorter list, e.g. stored [A, B] with only A still active.
            changed |= seen != _hairRoots.Count;

            // No change: the renderer list from the last rebuild is reused, since only the active
            // direct children are checked.
            if (!changed)
                return seen > 0;

            // Any change hands everything back first, so the new set starts from the materials'
            // own queues.
            PutHairBack();
            _hairRoots.Clear();
            _hairRenderers.Clear();

            for (var i = 0; i < HairAnchor.childCount; i++)
            {
                var child = HairAnchor.GetChild(i).gameObject;

                if (!child.activeInHierarchy)
                    continue;

                _hairRoots.Add(child);
                // Includes inactive renderers under each root.
                child.GetComponentsInChildren(true, _foundRenderers);
                _hairRenderers.AddRange(_foundRenderers);
            }

            // seen counts the same active children the rebuild adds.
            return seen > 0;
        }

        /// <summary>
        /// Moves every hair material into a hair queue, keeping its own queue to give
        /// back. Tells whether any hair is solid, and whether any is see-through.
        /// </summary>
        (bool Opaque, bool Transparent) MoveHair()
        {
            var opaque = false;
            var transparent = false;

            foreach (var hairRenderer in _hairRenderers)
            {
                // Destroyed renderers still in the list are skipped.
                if (hairRenderer == null)
                    continue;

                // In the editor this may replace the renderer's materials with copies, so they are
                // read only afterwards.
                CopyProjectMaterials(hairRenderer);

                hairRenderer.GetSharedMaterials(_materials);

                foreach (var material in _materials)
                {
                    if (material == null)
                        continue;

                    var queue = material.renderQueue;

                    // A material already in a hair queue, shared with an earlier renderer or moved
                    // on an earlier frame, isn't moved again; editor assets that weren't copied
                    // stay put but are still counted below.
                    if (!IsHairQueue(queue) && CanMove(material))
                    {
                        // If a material already listed has since left its hair queue, TryAdd keeps
                        // the queue first recorded.
                        _hairQueues.TryAdd(material, queue);

                        queue = HairQueueFor(queue);
                        material.renderQueue = queue;
                    }

                    // The kind follows the final queue: 2500 or below, the range Unity treats as
                    // opaque, counts as solid.
                    if (queue <= 2500)
                        opaque = true;
                    else
                        transparent = true;
                }
            }

            return (opaque, transparent);
        }

        /// <summary>
        /// In the editor, points a hair renderer at copies of its project materials,
        /// so the queue changes never edit the assets. The renderer gets its own
        /// materials back when the hair is put back.
        /// </summary>
        void CopyProjectMaterials(Renderer hairRenderer)
        {
            // Outside the editor CanMove allows every material, so no copies are needed.
            if (!Application.isEditor)
                return;

            hairRenderer.GetSharedMaterials(_materials);

            Material[] copies = null;

            for (var i = 0; i < _materials.Count; i++)
            {
                var material = _materials[i];

                // Run-time materials, including copies made on an earlier frame, are skipped, so a
                // renderer already on copies is left as it is.
                if (material == null || CanMove(material))
                    continue;

                // One copy per project material, shared by every renderer that uses it; a copy
                // destroyed elsewhere is made again.
                if (!_copyOf.TryGetValue(material, out var copy) || copy == null)
                {
                    copy = new Material(material)
                    {
                        name = material.name,
                        hideFlags = HideFlags.DontSave
                    };

                    _copyOf[material] = copy;
                }

                // The array is made only once a copy is needed, starting from the current
                // materials so untouched slots keep theirs.
                copies ??= _materials.ToArray();
                copies[i] = copy;
            }

            if (copies == null)
                return;

            // A renderer swapped before keeps the own array from its first swap, so what is handed
            // back is what it had before any copy.
            var (own, _) = _swapped.TryGetValue(hairRenderer, out var kept)
                ? kept
                : (_materials.ToArray(), null);

            _swapped[hairRenderer] = (own, copies);

            hairRenderer.sharedMaterials = copies;
        }

        void PutHairBack()
        {
            // Order matters: queues first, then renderer arrays, and copies destroyed last, after
            // renderers holding them are pointed back.
            foreach (var (material, queue) in _hairQueues)
            {
                // Only where the material is still in a hair queue.
                if (material != null && IsHairQueue(material.renderQueue))
                    material.renderQueue = queue;
            }

            // Cleared even for skipped entries, so those materials keep whatever queue they have
            // now.
            _hairQueues.Clear();

            foreach (var (hairRenderer, (own, ours)) in _swapped)
            {
                // Only where the renderer still has the copies that were put in its place.
                if (hairRenderer != null && Same(hairRenderer.sharedMaterials, ours))
                    hairRenderer.sharedMaterials = own;
            }

            _swapped.Clear();

            // Each copy is destroyed only after the renderers have been restored.
            foreach (var copy in _copyOf.Values)
                DestroyOne(copy);

            _copyOf.Clear();
        }

        static bool Same(Material[] these, Material[] those)
        {
            // sharedMaterials hands back a new array, so the match is made slot by slot; arrays of
            // different length never match.
            if (these.Length != those.Length)
                return false;

            for (var i = 0; i < these.Length; i++)
            {
                if (these[i] != those[i])
                    return false;
            }

            return true;
        }

        /// <summary>True for the queues this component puts hair in, so a repeat isn't moved again.</summary>
        static bool IsHairQueue(int queue)
        {
            // True for 1995, or 3012 to 3015 inclusive.
            return queue == SolidHairQueue || (queue >= SeeThroughHairQueue && queue < SeeThroughHairQueue + SeeThroughHairQueues);
        }

        /// <summary>
        /// The hair queue a material is moved to, by the queue it had.
        /// </summary>
        static int HairQueueFor(int queue)
        {
            // All solid hair shares one queue; see-through hair keeps up to four steps of its
            // order: 3000 gives 3012, 3002 gives 3014, 3450 gives 3015 and 2600 gives 3012.
            if (queue <= 2500)
                return SolidHairQueue;

            return SeeThroughHairQueue + Mathf.Clamp(queue - 3000, 0, SeeThroughHairQueues - 1);
        }

        /// <summary>
        /// True for a material that may be edited in place: any outside the editor,
        /// and in the editor only those made at run time.
        /// </summary>
        static bool CanMove(Material material)
        {
            return !Application.isEditor || material.GetInstanceID() < 0;
        }

        /// <summary>
        /// The steps drawn around solid hair: one before it marks the view, the rest
        /// after it count the shape's faces, write depth where the hair is cut away,
        /// and clear the bits again.
        /// </summary>
        static Material[] SolidHairSteps(Shader shader)
        {
            // Clear, queue 1993: sets bit 0b100 wherever the whole-view shape passes a LessEqual
            // depth test against what was drawn before it.
            var clear = Step(shader, "solid hair: clear", SolidHairQueue - 2, WholeAtFar, CompareFunction.LessEqual, false);

            Stencil(clear, HairClearBit, 0, HairClearBit, CompareFunction.Always, StencilOp.Replace);

            // Count, queue 1996, after the hair: front faces of the cylinder and head that pass
            // depth add one and back faces subtract one, in the low two bits.
            var count = Step(shader, "solid hair: count", SolidHairQueue + 1, OnMesh, CompareFunction.LessEqual, false);

            // Stencil sets both faces alike, so the back-face settings must be overridden after
            // it; writing through 0b011 keeps the count modulo 4, so one below zero reads 0b11.
            Stencil(count, 0, 0, HairCountBits, CompareFunction.Always, StencilOp.IncrementWrap);
            count.SetFloat(StencilCompBackId, (float)CompareFunction.Always);
            count.SetFloat(StencilPassBackId, (float)StencilOp.DecrementWrap);

            // Erase, queue 1997: where bit 0b100 is set and the count is zero, writes the
            // whole-view shape's depth with colour masked off.
            var erase = Step(shader, "solid hair: erase", SolidHairQueue + 2, WholeAtFar, CompareFunction.Always, true);

            Stencil(erase, HairClearBit, HairClearBit | HairCountBits, 0, CompareFunction.Equal, StencilOp.Keep);

            // Reset, queue 1998: zeroes all three bits everywhere.
            var reset = Step(shader, "solid hair: reset", SolidHairQueue + 3, WholeAtFar, CompareFunction.Always, false);

            Stencil(reset, 0, 0, HairClearBit | HairCountBits, CompareFunction.Always, StencilOp.Zero);

            return new[] { clear, count, erase, reset };
        }

        /// <summary>
        /// The steps drawn around see-through hair: three before it mark the view and
        /// the inside of the shape and shield it, two after it restore depth and clear
        /// the bits again.
        /// </summary>
        static Material[] SeeThroughHairSteps(Shader shader)
        {
            // Clear, queue 3009: sets bit 0b100 where the whole-view shape passes LessEqual.
            var clear = Step(shader, "see-through hair: clear", SeeThroughHairQueue - 3, WholeAtFar, CompareFunction.LessEqual, false);

            Stencil(clear, HairClearBit, 0, HairClearBit, CompareFunction.Always, StencilOp.Replace);

            // Inside, queue 3010: sets bit 0b010 on every pixel the cylinder or head covers,
            // ignoring depth.
            var inside = Step(shader, "see-through hair: inside", SeeThroughHairQueue - 2, OnMesh, CompareFunction.Always, false);

            Stencil(inside, HairInsideBit, 0, HairInsideBit, CompareFunction.Always, StencilOp.Replace);

            // Shield, queue 3011: where bit 0b010 is clear, writes the depth of the shape set to
            // WholeAtNear, before any see-through hair draws.
            var shield = Step(shader, "see-through hair: shield", SeeThroughHairQueue - 1, WholeAtNear, CompareFunction.Always, true);

            Stencil(shield, 0, HairInsideBit, 0, CompareFunction.Equal, StencilOp.Keep);

            // Restore, queue 3016, after all four hair queues: where bit 0b100 is set and bit
            // 0b010 is clear, writes the WholeAtFar shape's depth.
            var restore = Step(shader, "see-through hair: restore", SeeThroughHairQueue + 4, WholeAtFar, CompareFunction.Always, true);

            Stencil(restore, HairClearBit, HairClearBit | HairInsideBit, 0, CompareFunction.Equal, StencilOp.Keep);

            // Reset, queue 3017: zeroes both bits so the tint at 3100 sees only bit 0b1000.
            var reset = Step(shader, "see-through hair: reset", SeeThroughHairQueue + 5, WholeAtFar, CompareFunction.Always, false);

            Stencil(reset, 0, 0, HairClearBit | HairInsideBit, CompareFunction.Always, StencilOp.Zero);

            return new[] { clear, inside, shield, restore, reset };
        }

        static Material Step(Shader shader, string step, int queue, float shape, CompareFunction depthTest, bool depthWrite)
        {
            var material = new Material(shader)
            {
                name = "Hair Occluder (" + step + ")",
                hideFlags = HideFlags.DontSave,
                renderQueue = queue
            };

            // Every step starts colourless, with colour mask 0 and blend One Zero; only the depth
            // test and depth write vary.
            material.SetFloat(ShapeId, shape);
            material.SetFloat(ColorMaskId, 0f);
            material.SetFloat(SrcBlendId, (float)BlendMode.One);
            material.SetFloat(DstBlendId, (float)BlendMode.Zero);
            // Culling off lets both faces draw, which the count step needs for its back-face
            // decrement.
            material.SetFloat(CullId, (float)CullMode.Off);
            material.SetFloat(ZTestId, (float)depthTest);
            material.SetFloat(ZWriteId, depthWrite ? 1f : 0f);

            return material;
        }

        /// <summary>The same rule on both kinds of face.</summary>
        static void Stencil(Material material, int reference, int readMask, int writeMask, CompareFunction test, StencilOp pass)
        {
            material.SetFloat(StencilRefId, reference);
            material.SetFloat(StencilReadMaskId, readMask);
            material.SetFloat(StencilWriteMaskId, writeMask);
            material.SetFloat(StencilCompFrontId, (float)test);
            material.SetFloat(StencilPassFrontId, (float)pass);
            material.SetFloat(StencilCompBackId, (float)test);
            material.SetFloat(StencilPassBackId, (float)pass);
        }

        /// <summary>
        /// Two triangles that cover every pixel, drawn in clip space.
        /// </summary>
        static Mesh WholeView()
        {
            // Four clip-space corners, two triangles sharing the diagonal from vertex 0 to 2.
            if (_wholeView)
                return _wholeView;

            _wholeView = new Mesh { name = "Hair Occluder (whole view)", hideFlags = HideFlags.HideAndDontSave };
            _wholeView.vertices = new[]
            {
                new Vector3(-1, -1, 0),
                new Vector3(-1, 1, 0),
                new Vector3(1, 1, 0),
                new Vector3(1, -1, 0)
            };
            _wholeView.triangles = new[] { 0, 1, 2, 0, 2, 3 };

            // So it's never culled.
            _wholeView.bounds = Everywhere;

            return _wholeView;
        }

        static Mesh Sphere()
        {
            if (_sphere)
                return _sphere;

            // 17 rings of 24 vertices, 408 in all, pole to pole; each pole repeats one point 24
            // times.
            const int Rings = 16;
            const int Sectors = 24;

            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            for (var r = 0; r <= Rings; r++)
            {
                var latitude = Mathf.PI * r / Rings;

                for (var s = 0; s < Sectors; s++)
                {
                    var longitude = 2 * Mathf.PI * s / Sectors;

                    // Unit length, so the sphere's scale is the full radii.
                    vertices.Add(new Vector3(
                        Mathf.Sin(latitude) * Mathf.Cos(longitude),
                        Mathf.Cos(latitude),
                        Mathf.Sin(latitude) * Mathf.Sin(longitude)));
                }
            }

            for (var r = 0; r < Rings; r++)
            {
                for (var s = 0; s < Sectors; s++)
                {
                    // next wraps the last sector to 0, closing each band; each quad a, b, c, d
                    // yields two triangles, 768 in all.
                    var next = (s + 1) % Sectors;

                    var a = r * Sectors + s;
                    var b = r * Sectors + next;
                    var c = (r + 1) * Sectors + s;
                    var d = (r + 1) * Sectors + next;

                    triangles.AddRange(new[] { a, b, c, b, d, c });
                }
            }

            _sphere = new Mesh { name = "Hair Occluder (head)", hideFlags = HideFlags.HideAndDontSave };
            _sphere.SetVertices(vertices);
            _sphere.SetTriangles(triangles, 0);
            // Unit-length vertices give bounds from −1 to 1 on each axis.
            _sphere.RecalculateBounds();

            return _sphere;
        }

        /// <summary>
        /// A flat unit disc, drawn as a fan.
        /// </summary>
        static Mesh Disc()
        {
            if (_disc)
                return _disc;

            const int Sectors = 96;

            // Centre vertex first, then 96 rim points, so rim point s is vertex 1 + s.
            var vertices = new List<Vector3> { Vector3.zero };
            var triangles = new List<int>();

            for (var s = 0; s < Sectors; s++)
            {
                var angle = 2 * Mathf.PI * s / Sectors;

                vertices.Add(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0));
            }

            for (var s = 0; s < Sectors; s++)
                triangles.AddRange(new[] { 0, 1 + s, 1 + (s + 1) % Sectors });

            _disc = new Mesh { name = "Hair Occluder (edge outline)", hideFlags = HideFlags.HideAndDontSave };
            _disc.SetVertices(vertices);
            _disc.SetTriangles(triangles, 0);
            // Set by hand: a box 2 across around the origin, enough for the unit rim.
            _disc.bounds = new Bounds(Vector3.zero, Vector3.one * 2);

            return _disc;
        }

        static void DestroyOne(Material material)
        {
            // Object.Destroy frees the material at the end of the frame; null or already destroyed
            // ones are skipped.
            if (material)
                Object.Destroy(material);
        }

        static void DestroyAll(Material[] materials)
        {
            // Null when that kind of hair was never seen.
            if (materials == null)
                return;

            foreach (var material in materials)
                Object.Destroy(material);
        }

        static RenderParams Params(Material material, int layer, Bounds bounds)
        {
            // These draws cast and receive no shadows, use no light or reflection probes and write
            // no motion vectors.
            return new RenderParams(material)
            {
                layer = layer,
                worldBounds = bounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion
            };
        }

        /// <summary>
        /// An axis-aligned box around a mesh in another space, for the draw call
        /// to cull by.
        /// </summary>
        static Bounds WorldBounds(Bounds local, Matrix4x4 toWorld)
        {
            // Starts as a point at the transformed centre and grows by each transformed corner.
            var world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);

            for (var i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign per axis: i = 5, binary 101, gives (+x,
                // −y, +z).
                var corner = local.center +
                             Vector3.Scale(local.extents,
                                           new Vector3((i & 1) == 0 ? -1 : 1,
                                                       (i & 2) == 0 ? -1 : 1,
                                                       (i & 4) == 0 ? -1 : 1));

                world.Encapsulate(toWorld.MultiplyPoint3x4(corner));
            }

            return world;
        }
    }
}
