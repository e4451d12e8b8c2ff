namespace VelvoVo.ZenneLor.Contracts.Models;

using System.Collections.Generic;
using System.Numerics;

// A loaded 3D model as the app sees it: every object the file carried, its
// meshes, and the materials and textures references resolved to. It is pure
// data.

// A texture map on a material: the texture it samples, the channel it reads,
// and whether the values are inverted.
public sealed class ModelMapDto
{
    public int Texture { get; set; }
    public ModelChannel Channel { get; set; }
    public bool IsInverted { get; set; }
}

public sealed class ModelMaterialDto
{
    public string Name { get; set; }

    // Linear RGBA.
    public Vector4 Colour { get; set; } = Vector4.One;

    public Dictionary<ModelMapKind, ModelMapDto> Maps { get; set; } = new();

    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public float NormalScale { get; set; } = 1f;
    public float OcclusionStrength { get; set; } = 1f;
    public Vector3 Emission { get; set; }

    public ModelAlpha Alpha { get; set; }
    public float Cutoff { get; set; } = 0.5f;

    public bool IsDoubleSided { get; set; }
    public bool IsUnlit { get; set; }

    // UV tiling and offset.
    public Vector2 Tiling { get; set; } = Vector2.One;
    public Vector2 Offset { get; set; }
}

// Image bytes the file carried, with the name and path they came from.
public sealed class ModelTextureDto
{
    public string Name { get; set; }
    public string Path { get; set; }
    public byte[] Bytes { get; set; }
}

public sealed class ModelObjectDto
{
    public string Name { get; set; }

    // -1 for a root.
    public int Parent { get; set; } = -1;

    // The transform the file declared, local to its parent.
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; } = Quaternion.Identity;
    public Vector3 Scale { get; set; } = Vector3.One;

    // Index into Meshes, -1 for a node that is no renderer; Materials indexes
    // the model's materials, the i-th pairing with the i-th submesh.
    public int Mesh { get; set; } = -1;
    public int[] Materials { get; set; }

    // Present on a skinned renderer: what its mesh is weighted to.
    public ModelSkinDto Skin { get; set; }

    // Blend-shape weights at rest, one per blend shape.
    public float[] BlendWeights { get; set; }
}

public sealed class ModelSkinDto
{
    // Joint indices into the model's object list, with their bind poses.
    public int[] Bones { get; set; }
    public Matrix4x4[] BindPoses { get; set; }
}

public sealed class ModelMeshDto
{
    public string Name { get; set; }

    public Vector3[] Positions { get; set; }
    public Vector3[] Normals { get; set; }
    public Vector2[] Uvs { get; set; }
    public Vector4[] Colours { get; set; }

    // One index array per submesh, so materials over primitive sets survive
    // intact.
    public List<int[]> Submeshes { get; set; } = new();

    public int[] BoneIndices { get; set; }
    public float[] BoneWeights { get; set; }

    // The file's morphs. An empty list is a model that has none.
    public List<ModelBlendShapeDto> BlendShapes { get; set; } = new();
}

// One morph target: each listed vertex moved by the delta given against it.
public sealed class ModelBlendShapeDto
{
    public string Name { get; set; }
    public int[] Vertices { get; set; }
    public Vector3[] Positions { get; set; }
    public Vector3[] Normals { get; set; }
}

// A track addresses one thing: an object's transform, or a blend-shape weight on
// the renderer at Object.
public sealed class ModelTrackDto
{
    public int Object { get; set; }
    public ModelTrackTarget Target { get; set; }

    // Ignored unless Target is BlendShapeWeight.
    public int BlendShape { get; set; }

    public float[] Times { get; set; }

    // The keyed values, parallel to `Times`.
    public float[] Values { get; set; }

    public bool IsStepped { get; set; }
}

public sealed class ModelAnimationDto
{
    public string Name { get; set; }
    public float Duration { get; set; }
    public List<ModelTrackDto> Tracks { get; set; } = new();
}

// A whole loaded model: name, objects, meshes, materials, textures,
// animations, and the textures that could not be found.
public sealed class ModelDto
{
    public string Name { get; set; }
    public List<ModelObjectDto> Objects { get; set; } = new();
    public List<ModelMeshDto> Meshes { get; set; } = new();
    public List<ModelMaterialDto> Materials { get; set; } = new();
    public List<ModelTextureDto> Textures { get; set; } = new();
    public List<ModelAnimationDto> Animations { get; set; } = new();
    public List<string> MissingTextures { get; set; } = new();
}

// An alpha grid of Width by Height cells with one byte per cell.
public sealed class ModelAlphaGridDto
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] Alpha { get; set; }
}
