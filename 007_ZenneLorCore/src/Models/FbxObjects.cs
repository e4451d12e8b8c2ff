using VelvoVo.ZenneLor.Contracts.Models;
using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Shapes the objects — names, parents, placement and meshes — that make up an FBX model.</summary>
internal sealed class FbxObjects
{
    readonly FbxScene _scene;
    readonly ModelDto _model;
    readonly FbxMaterials _materials;
    readonly FbxMeshes _meshes;
    readonly Dictionary<long, int> _indices = new();
    readonly Dictionary<long, FbxPlacement> _placements = new();

    public FbxObjects(FbxScene scene, ModelDto model, FbxMaterials materials)
    {
        _scene = scene;
        _model = model;
        _materials = materials;
        _meshes = new FbxMeshes(scene, model);
    }

    /// <summary>The ZENNELOR index an FBX object became, with -1 for anything that never did.</summary>
    public int IndexOf(long id) => _indices.TryGetValue(id, out int index) ? index : -1;

    public FbxPlacement PlacementOf(long id) => _placements[id];

    public void Read(string name)
    {
        _model.Objects.Add(new ModelObjectDto
        {
            Name = name,
            // The root turns the file's own up and forward axes into place and scales
            // the file's units, a hundredth of the unit scale factor
            Rotation = UpRotation(_scene.Settings),
            Scale = Vector3.One * (float)(_scene.Settings.Number("UnitScaleFactor", 1) / 100)
        });

        foreach (var item in _scene.ChildrenOf(0, "Model")) Add(item, 0);

        // Models the root does not list and that hang under no other model
        foreach (var item in _scene.All("Model").Where(node => !_indices.ContainsKey(node.Long(0))
            && !_scene.ParentsOf(node.Long(0)).Any(link => _scene.Find(link.Id)?.Name == "Model")))
            Add(item, 0);

        foreach (var (id, index) in _indices)
            AddMesh(id, _model.Objects[index]);
    }

    void Add(FbxNode item, int parent)
    {
        long id = item.Long(0);
        if (_indices.ContainsKey(id)) return;

        var placement = new FbxPlacement(_scene.PropertiesOf(item));
        var rotation = placement.RotationFor(placement.Rotation);
        _placements.Add(id, placement);
        _indices.Add(id, _model.Objects.Count);
        _model.Objects.Add(new ModelObjectDto
        {
            Name = FbxScene.NameOf(item),
            Parent = parent,
            Position = placement.PositionFor(placement.Translation, rotation, placement.Scaling),
            Rotation = rotation,
            Scale = placement.Scaling
        });

        int current = _indices[id];
        foreach (var child in _scene.ChildrenOf(id, "Model")) Add(child, current);
    }

    void AddMesh(long id, ModelObjectDto target)
    {
        var geometry = _scene.ChildrenOf(id, "Geometry").FirstOrDefault(item => item.Find("Vertices") is not null && item.Find("PolygonVertexIndex") is not null);
        if (geometry is null) return;

        var mesh = _meshes.Read(geometry, _scene.PropertiesOf(_scene.Find(id)!), this);
        if (mesh is null) return;

        // The model's materials, in the order its material slots refer to them
        var materials = _scene.ChildrenOf(id, "Material").Select(item => _materials.IndexOf(item)).ToList();
        target.Mesh = mesh.Index;
        target.Skin = mesh.Skin;
        target.BlendWeights = mesh.BlendWeights;
        target.Materials = mesh.MaterialSlots.Select(slot => slot >= 0 && slot < materials.Count ? materials[slot] : -1).ToArray();
    }

    /// <summary>The rotation the file's own up, right and forward axes call for, so the object points the way they do.</summary>
    static Quaternion UpRotation(FbxProperties settings)
    {
        var right = Axis(settings, "CoordAxis", 0);
        var up = Axis(settings, "UpAxis", 1);
        var front = Axis(settings, "FrontAxis", 2);
        // The three axes are where the file's own right, up and forward point, as columns of
        // the rotation they describe; anything that is not a proper rotation is left alone
        var matrix = new Matrix4x4(right.X, up.X, front.X, 0,
                                   right.Y, up.Y, front.Y, 0,
                                   right.Z, up.Z, front.Z, 0,
                                   0, 0, 0, 1);
        if (MathF.Abs(matrix.GetDeterminant() - 1) > 0.001f) return Quaternion.Identity;
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(matrix));
    }

    static Vector3 Axis(FbxProperties settings, string name, int otherwise)
    {
        float sign = settings.Number(name + "Sign", 1) < 0 ? -1 : 1;
        return (int)settings.Number(name, otherwise) switch
        {
            0 => new(sign, 0, 0),
            1 => new(0, sign, 0),
            _ => new(0, 0, sign)
        };
    }
}
