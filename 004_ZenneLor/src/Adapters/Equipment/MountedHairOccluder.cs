/*
 * Builds and keeps up a hair occluder for a mounted hat instance. The instance's renderers are
 * read as parts, each given as the eight corners of its mesh bounds in a frame that does not
 * depend on the hat's turn. Show passes the parts the settings do not exclude, with the settings
 * shape, to HairOccluderShape.Build, and writes the cutouts into a mesh on the prefab's own
 * BodyOccluder, or on a made one when the prefab has none. Apply and Align both end in Show, which
 * works from the shared _settings, _turn and _tinted state. Release destroys only what this class
 * made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.AR;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.AssetEditing;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Equipment
{
    /// <summary>
    /// The hair occluder of a mounted hat. It shapes the prefab's own hair occluder, or
    /// one it makes when the prefab has none, from the player's settings and the hat's
    /// parts, keeps it aligned when the hat is turned, and can tint it while it is edited.
    /// </summary>
    internal sealed class MountedHairOccluder
    {
        /// <summary>
        /// Used only while ShowRegion(true) is in effect; otherwise ApplyTint sets Color.clear.
        /// </summary>
        private static readonly Color TintColour = new(0.25f, 0.85f, 1f, 0.35f);

        /// <summary>
        /// Sign patterns for the eight box corners; CornersOf scales the bounds extents by each
        /// one.
        /// </summary>
        private static readonly Vector3[] Corners =
        {
            new(-1, -1, -1), new(1, -1, -1), new(-1, 1, -1), new(1, 1, -1),
            new(-1, -1, 1), new(1, -1, 1), new(-1, 1, 1), new(1, 1, 1),
        };

        private readonly GameObject _instance;
        private readonly SlotAnchors _anchors;
        private readonly IHairSegmentation _hairSegmentation;

        /// <summary>
        /// Snapshot of the prefab's own occluder taken at construction, so PutOwnBack can restore
        /// it exactly.
        /// </summary>
        private readonly BodyOccluder _own;
        private readonly Mesh _ownMesh;
        private readonly float _ownHeadScale;
        private readonly float _ownHeadLift;
        private readonly float _ownHeadHeight;

        // The rotation the prefab's own hair occluder stands at, so its shape can be read
        // in that frame and it can be put back as it was.
        private readonly Quaternion _ownRotation = Quaternion.identity;

        /// <summary>
        /// Objects this class creates and owns; DestroyMade destroys them and clears these fields.
        /// </summary>
        private GameObject _made;
        private BodyOccluder _madeOccluder;
        private Mesh _mesh;
        private HairOccluderSettingsDto _settings;
        private bool _tinted;
        /// <summary>
        /// Index into HairOccluderShape.RightAngleTurns; Show treats 0 as the turn at which the
        /// prefab's own occluder can be left untouched.
        /// </summary>
        private int _turn;

        public MountedHairOccluder(GameObject instance, SlotAnchors anchors, IHairSegmentation hairSegmentation)
        {
            _instance = instance;
            _anchors = anchors;
            _hairSegmentation = hairSegmentation;
            // When no own occluder is found, every _own field keeps its default and Show falls
            // back to a made occluder.
            _own = OwnOccluder(instance);
            if (_own == null) return;
            _ownMesh = _own.Mesh;
            _ownHeadScale = _own.HeadScale;
            _ownHeadLift = _own.HeadLift;
            _ownHeadHeight = _own.HeadHeight;
            _ownRotation = _own.transform.localRotation;
        }

        public HairOccluderInfoDto Read()
        {
            // An own occluder whose mesh was null at construction is reported as absent.
            var hasOwn = _own != null && _ownMesh != null;
            return new HairOccluderInfoDto
            {
                Parts = Parts(Frame()),
                OnBody = IsOnBody(),
                HasOwn = hasOwn,
                OwnShape = hasOwn ? OwnShape() : null,
            };
        }

        public void Apply(HairOccluderSettingsDto settings)
        {
            _settings = settings;
            // A settings change lands between two turns, so the part set under it must be
            // the turn the shell is at, not the one it was last displayed at.
            _turn = NearestTurn();
            Show();
        }

        /// <summary>Keeps the hair on the hat when the player turns it, without re-editing it.</summary>
        public void Align()
        {
            var nearest = NearestTurn();
            // Returning early while the turn is unchanged avoids rebuilding the mesh on every
            // call.
            if (nearest == _turn) return;
            _turn = nearest;
            Show();
        }

        private void Show()
        {
            // With no player settings, turn 0 restores the prefab's occluder as authored, and any
            // other turn rebuilds the prefab's own cylinder shape in the turned frame.
            var settings = _settings ?? (_turn != 0 ? OwnSettings() : null);
            if (settings == null)
            {
                PutOwnBack();
                DestroyMade();
                ApplyTint();
                return;
            }

            // Turning off only disables the occluders, so the made object and mesh are kept for
            // reuse when it is turned back on.
            if (!settings.IsOn)
            {
                if (_own != null) _own.enabled = false;
                if (_madeOccluder != null) _madeOccluder.enabled = false;
                return;
            }

            // The prefab's own occluder is preferred, and a new one is made only when there is
            // none.
            var occluder = _own != null ? _own : EnsureMade();
            var frame = Frame();
            // A null exclusion list counts as empty.
            var excluded = new HashSet<string>(settings.Excluded ?? Array.Empty<string>());
            var cutouts = HairOccluderShape.Build(Parts(frame).Where(part => !excluded.Contains(part.Id)), settings.Shape);

            // The occluder is set to the same frame the parts were read in, so the built mesh
            // lines up with them.
            occluder.transform.localRotation = frame;
            // When Build returns null, the mesh is removed but the occluder is still enabled.
            if (cutouts == null)
            {
                occluder.Mesh = null;
            }
            else
            {
                // The same mesh is reused across calls; Fill clears it before writing.
                _mesh ??= NewMesh();
                Fill(_mesh, cutouts);
                occluder.Mesh = _mesh;
                occluder.HeadScale = cutouts.HeadScale;
                occluder.HeadLift = cutouts.HeadLift;
                occluder.HeadHeight = cutouts.HeadHeight;
            }

            occluder.enabled = true;
            ApplyTint();
        }

        public void ShowRegion(bool show)
        {
            _tinted = show;
            ApplyTint();
        }

        /// <summary>
        /// The prefab's own occluder is left in whatever state Show last put it.
        /// </summary>
        public void Release() => DestroyMade();

        private Quaternion Frame()
        {
            var (x, y, z, w) = HairOccluderShape.RightAngleTurns[_turn];
            return Quaternion.Inverse(new Quaternion(x, y, z, w));
        }

        private int NearestTurn()
        {
            // With no instance, the turn is taken as 0.
            if (_instance == null) return 0;
            var rotation = _instance.transform.localRotation;
            return HairOccluderShape.NearestRightAngleTurn(rotation.x, rotation.y, rotation.z, rotation.w);
        }

        /// <summary>The prefab's own hair as a shape: one cylinder around its mesh.</summary>
        private OccluderShapeDto OwnShape()
        {
            if (_ownMesh == null) return null;
            var bounds = _ownMesh.bounds;
            // The cylinder radius averages the x and y extents. For example, extents of 0.1 and
            // 0.14 give 0.12. Only the x and y of the centre are passed on.
            var radius = (bounds.extents.x + bounds.extents.y) * 0.5f;
            return HairOccluderShape.FromCylinder(Parts(_ownRotation), bounds.center.x, bounds.center.y,
                radius, _ownHeadScale, _ownHeadLift, _ownHeadHeight);
        }

        private HairOccluderSettingsDto OwnSettings()
        {
            var shape = _own != null ? OwnShape() : null;
            if (shape == null) return null;
            // The prefab's shape is shown switched on, with nothing excluded.
            return new HairOccluderSettingsDto { IsOn = true, Shape = shape, Excluded = Array.Empty<string>() };
        }

        private void PutOwnBack()
        {
            if (_own == null) return;
            _own.transform.localRotation = _ownRotation;
            _own.Mesh = _ownMesh;
            _own.HeadScale = _ownHeadScale;
            _own.HeadLift = _ownHeadLift;
            _own.HeadHeight = _ownHeadHeight;
            _own.enabled = true;
        }

        private static BodyOccluder OwnOccluder(GameObject instance)
        {
            if (instance == null) return null;
            // Inactive children are searched too. The first occluder named ObjectName that has a
            // mesh wins.
            return instance.GetComponentsInChildren<BodyOccluder>(true)
                .FirstOrDefault(occluder => occluder.gameObject.name == HairOccluderShape.ObjectName && occluder.Mesh != null);
        }

        private BodyOccluder EnsureMade()
        {
            if (_madeOccluder != null) return _madeOccluder;
            // The made object takes the instance's layer. SetParent with false keeps its local
            // transform at identity under the instance.
            _made = new GameObject(HairOccluderShape.ObjectName) { layer = _instance.layer };
            _made.transform.SetParent(_instance.transform, false);
            _madeOccluder = _made.AddComponent<BodyOccluder>();
            BodyOccluders.Configure(_madeOccluder, _instance, _anchors, _hairSegmentation);
            return _madeOccluder;
        }

        private void DestroyMade()
        {
            // Object.Destroy takes effect later in the frame, but the fields are cleared now, so
            // the next EnsureMade or NewMesh creates fresh objects.
            if (_made != null) Object.Destroy(_made);
            if (_mesh != null) Object.Destroy(_mesh);
            _made = null;
            _madeOccluder = null;
            _mesh = null;
        }

        private void ApplyTint()
        {
            var colour = _tinted ? TintColour : Color.clear;
            if (_own != null) _own.Tint = colour;
            if (_madeOccluder != null) _madeOccluder.Tint = colour;
        }

        private static Mesh NewMesh()
        {
            var mesh = new Mesh { name = "Hair Occluder (player)" };
            // Rebuilt whenever the shape changes, so it is marked as dynamic.
            mesh.MarkDynamic();
            return mesh;
        }

        private static void Fill(Mesh mesh, OccluderMeshDto cutouts)
        {
            // Positions is a flat x, y, z array. For example, 24 floats give 8 vertices. Any
            // trailing floats that do not make a full vertex are dropped by the integer division.
            var count = cutouts.Positions.Length / 3;
            var points = new Vector3[count];
            for (var index = 0; index < count; index++)
                points[index] = new Vector3(cutouts.Positions[index * 3], cutouts.Positions[index * 3 + 1],
                    cutouts.Positions[index * 3 + 2]);
            // Clearing first stops the old triangles from indexing past a shorter new vertex
            // array.
            mesh.Clear();
            mesh.vertices = points;
            mesh.triangles = cutouts.Triangles;
            mesh.RecalculateBounds();
        }

        private IReadOnlyList<OccluderPartDto> Parts(Quaternion frame)
        {
            var parts = new List<OccluderPartDto>();
            if (_instance == null) return parts;
            var root = _instance.transform;
            // Back out the shell's slot rotation too, so the part set does not depend on
            // the turn the hat was mounted at.
            var toShell = Matrix4x4.Rotate(Quaternion.Inverse(frame)) * root.worldToLocalMatrix;
            foreach (var renderer in _instance.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are not skinned or filtered mesh renderers, or that have no mesh,
                // give no part.
                var shared = MeshOf(renderer);
                if (shared == null) continue;
                parts.Add(new OccluderPartDto
                {
                    Id = PathOf(root, renderer.transform),
                    Name = renderer.name,
                    MeshName = shared.name,
                    Positions = CornersOf(shared.bounds, toShell * MeshToWorld(renderer)),
                    Triangles = Array.Empty<int>(),
                });
            }
            return parts;
        }

        private static float[] CornersOf(Bounds bounds, Matrix4x4 toRoot)
        {
            var corners = new float[Corners.Length * 3];
            for (var index = 0; index < Corners.Length; index++)
            {
                // Each corner is the centre plus the extents multiplied by that corner's signs,
                // for example center + (-ex, -ey, -ez).
                var point = toRoot.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, Corners[index]));
                corners[index * 3] = point.x;
                corners[index * 3 + 1] = point.y;
                corners[index * 3 + 2] = point.z;
            }
            return corners;
        }

        private static Mesh MeshOf(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
            return renderer is MeshRenderer && renderer.TryGetComponent<MeshFilter>(out var filter)
                ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Where a bent mesh was authored, taken from its first bone and bind pose, rather
        /// than where the body has posed it.
        /// </summary>
        private static Matrix4x4 MeshToWorld(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned && IsBent(skinned))
            {
                try
                {
                    var bindposes = skinned.sharedMesh.bindposes;
                    // The first bone's world matrix times the first bind pose gives the mesh's
                    // authored placement. With no bind poses, or when reading them throws, the
                    // renderer's own transform is used instead.
                    if (bindposes.Length != 0) return skinned.bones[0].localToWorldMatrix * bindposes[0];
                }
                catch (Exception exception) when (exception is UnityException or InvalidOperationException)
                {
                }
            }
            return renderer.transform.localToWorldMatrix;
        }

        private static bool IsBent(SkinnedMeshRenderer skinned)
        {
            var bones = skinned.bones;
            // A mesh counts as bent only with exactly two bones, named "Follow Head" and then
            // "Follow Body".
            return skinned.sharedMesh != null
                   && bones.Length == 2
                   && bones[0] != null && bones[0].name == "Follow Head"
                   && bones[1] != null && bones[1].name == "Follow Body";
        }

        private bool IsOnBody()
        {
            // The hat is on the body when its parent is the neck anchor's parent or lies anywhere
            // below it.
            var attached = _instance != null ? _instance.transform.parent : null;
            var neck = _anchors != null ? _anchors.GetAnchor("neck") : null;
            var body = neck != null ? neck.parent : null;
            return attached != null && body != null && (attached == body || attached.IsChildOf(body));
        }

        private static string PathOf(Transform root, Transform target)
        {
            var indices = new List<string>();
            // Walks up from target to root collecting sibling indices, then reverses them so the
            // path reads root first, such as "0/2". A target equal to root gives an empty string.
            for (var current = target; current != null && current != root; current = current.parent)
                indices.Add(current.GetSiblingIndex().ToString());
            indices.Reverse();
            return string.Join("/", indices);
        }
    }
}
