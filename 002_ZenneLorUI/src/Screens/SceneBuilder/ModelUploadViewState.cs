using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelvoVo.ZenneLor.UI.Screens.SceneBuilder
{
    /// <summary>
    /// The FBX offer, exactly as the user left it, in a form Unity can display:
    /// the point selection, the mapped materials, the answered questions and the
    /// missing textures and names.
    /// </summary>
    public sealed class ModelUploadViewState
    {
        public string Title { get; init; }
        public string Status { get; init; }
        public string Error { get; init; }

        public bool CanChoose { get; init; }
        public bool CanCreate { get; init; }
        public bool CanCancel { get; init; }

        /// <summary>The parsed FBX rendered as depth- and group-flagged point rows.</summary>
        public IReadOnlyList<ModelUploadPartState> Parts { get; init; } = Array.Empty<ModelUploadPartState>();

        /// <summary>e.g. "3 of 7 visible".</summary>
        public string PartsSummary { get; init; }

        public IReadOnlyList<ModelUploadMaterialState> Materials { get; init; } = Array.Empty<ModelUploadMaterialState>();

        public ModelUploadQuestionState Animation { get; init; }
        public ModelUploadQuestionState BlendShapes { get; init; }

        public string MissingTextures { get; init; }
        public string MissingNames { get; init; }
    }

    public sealed class ModelUploadPartState
    {
        public string Name { get; init; }

        /// <summary>Hierarchy depth for indentation (depth flag).</summary>
        public int Depth { get; init; }

        /// <summary>True for a branch that stands together; toggling it moves the whole branch.</summary>
        public bool IsGroup { get; init; }

        public bool IsIn { get; init; }

        /// <summary>A group whose members were not all taken the same way.</summary>
        public bool IsMixed { get; init; }

        /// <summary>Short suffix for mixed groups, e.g. "2 of 5 in".</summary>
        public string Info { get; init; }

        /// <summary>The part's size, e.g. "1,204 triangles".</summary>
        public string Triangles { get; init; }
    }

    public sealed class ModelUploadMaterialState
    {
        public string Name { get; init; }

        /// <summary>Source maps this material can name, one per well-known slot it actually has.</summary>
        public IReadOnlyList<ModelUploadMapState> Maps { get; init; }
    }

    public sealed class ModelUploadMapState
    {
        public string Label { get; init; }
        public string Tooltip { get; init; }

        /// <summary>True when this map is a texture (not a plain colour).</summary>
        public bool HasTexture { get; init; }

        /// <summary>Encoded preview image bytes.</summary>
        public byte[] Thumbnail { get; init; }

        /// <summary>When not a texture: the colour the editable part would take.</summary>
        public Color? Colour { get; init; }
    }

    public sealed class ModelUploadQuestionState
    {
        public string Text { get; init; }
        public string Hint { get; init; }
        public IReadOnlyList<string> Answers { get; init; }
        public int Selected { get; init; }
    }
}
