using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Reads a Kaydara FBX file into ZENNELOR's own model format — meshes, skin, bones and keys.</summary>
/// <remarks>
/// FBX is what most modeling packages and game engines use, so it is the common denominator
/// for everything that is not already ZENNELOR.
/// </remarks>
public static class FbxReader
{
    /// <summary>The oldest format version that is read, that of FBX 2011.</summary>
    const int OldestVersion = 7000;

    public static ModelDto Read(byte[] bytes, string name, IModelFolder folder)
    {
        var document = FbxDocument.Read(bytes, out int version);
        if (version < OldestVersion)
            throw new ModelFormatException($"The FBX file is too old (version {version / 1000f:0.0}); it has to be FBX 2011 or later.");

        try
        {
            var scene = new FbxScene(document);
            var model = new ModelDto { Name = name };

            var materials = new FbxMaterials(scene, model, folder);
            var objects = new FbxObjects(scene, model, materials);
            objects.Read(name);

            new FbxAnimations(scene, model, objects).Read();

            // The whole model is mirrored along X once everything else sits in its final place
            ModelMath.MirrorX(model);
            return model;
        }
        catch (Exception caught) when (FbxDocument.IsDamage(caught))
        {
            throw new ModelFormatException("The FBX file is damaged: " + caught.Message);
        }
    }
}
