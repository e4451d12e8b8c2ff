using System;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>Says how a model material breathes its alpha channel.</summary>
public static class ModelAlphas
{
    //one byte of opacity and two cuts in it. at or above Solid the channel is pure white,
    //no transparency at all; at or below Clear the pixel is glass
    private const int Solid = 240, Clear = 16;

    //and how much of the material has to be somewhere in between before we call the
    //channel mostly transparent. a sliver of soft edge in an opaque material is no
    //crime, but an alpha channel that is nowhere near solid is for glass and opacity
    //maps
    private const float LeastSeen = 0.005f, MostlyBetween = 0.8f;

    public static ModelAlpha Of(ModelDto model, int materialIndex, ModelMaterialDto material, ModelAlphaGridDto alpha)
    {
        if (material.Colour.W < 1f) return ModelAlpha.Blend;  //the material was tinted to glass
        if (alpha == null) return ModelAlpha.Opaque;                //and no opinion of its own

        var total = 0; var between = 0; var clear = 0;
        void Count(Vector2[] uvs, int[] triangles)
        {
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = uvs[triangles[i]]; var b = uvs[triangles[i + 1]]; var c = uvs[triangles[i + 2]];
                var centre = (a + b + c) / 3;
                Look(centre); Look((centre + a) / 2); Look((centre + b) / 2); Look((centre + c) / 2);
            }
        }
        void Look(Vector2 uv)
        {
            //the UVs may run past one - the map is tiled - but the alpha below is one
            //un-tiled picture, so the tiling and offset are put back before it is looked
            //at
            uv = uv * material.Tiling + material.Offset;
            var u = Math.Clamp((int)((uv.X - MathF.Floor(uv.X)) * alpha.Width), 0, alpha.Width - 1);
            var v = Math.Clamp((int)((uv.Y - MathF.Floor(uv.Y)) * alpha.Height), 0, alpha.Height - 1);
            var opacity = alpha.Alpha[v * alpha.Width + u];

            total++;
            if (opacity <= Clear) clear++;
            else if (opacity < Solid) between++;
        }

        //every object and submesh of every mesh that uses this material: they share, and
        //a shared map has to be read through the same set of surfaces it is known by
        foreach (var o in model.Objects.Where(item => item.Mesh >= 0))
        {
            var mesh = model.Meshes[o.Mesh];
            if (mesh.Uvs == null) continue;
            for (var s = 0; s < mesh.Submeshes.Count && s < (o.Materials?.Length ?? 0); s++)
                if (o.Materials[s] == materialIndex) Count(mesh.Uvs, mesh.Submeshes[s]);
        }

        if (total == 0) return ModelAlpha.Opaque;                       //never drawn at all: nothing to see
        if (between + clear < total * LeastSeen) return ModelAlpha.Opaque; //a sliver of soft edge, not a channel

        //a feathered edge may fade through the middle, but a channel that is mostly
        //never at all solid is one to draw through rather than one to read
        return between > (between + clear) * MostlyBetween ? ModelAlpha.Blend : ModelAlpha.Cutout;
    }
}
