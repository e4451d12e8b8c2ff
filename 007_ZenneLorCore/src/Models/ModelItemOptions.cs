using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using VelvoVo.ZenneLor.Contracts.Models;

namespace VelvoVo.ZenneLor.Core.Models;

public sealed class ModelItemOptions
{
    /// <summary>
    /// Which objects to write - null for all of them.
    /// </summary>
    public IReadOnlyCollection<int> Objects { get; init; }

    /// <summary>
    /// How the model's materials are said - null for the importer's own reading from the
    /// values in the file.
    /// </summary>
    public IReadOnlyList<ModelMaterialDto> Materials { get; init; }

    /// <summary>
    /// Whether the model's blend shapes stand.
    /// </summary>
    public bool KeepsBlendShapes { get; init; }

    /// <summary>
    /// The key the model's slot is asked for by.
    /// </summary>
    public string SlotKey { get; init; }

    /// <summary>
    /// The animation of the model - -1 by default.
    /// </summary>
    public int Animation { get; init; } = -1;
}
