using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>An FBX object's named properties — its own, with the object type's defaults behind them.</summary>
internal sealed class FbxProperties
{
    // A property is its name, its type, its label and its flags before the values it carries
    const int FirstValue = 4;

    readonly Dictionary<string, FbxNode> _own = new(StringComparer.Ordinal);
    readonly Dictionary<string, FbxNode> _defaults = new(StringComparer.Ordinal);

    public FbxProperties(FbxNode? own, FbxNode? defaults = null)
    {
        Fill(_own, own);
        Fill(_defaults, defaults);
    }

    static void Fill(Dictionary<string, FbxNode> properties, FbxNode? source)
    {
        foreach (var property in source?.FindAll("P") ?? Enumerable.Empty<FbxNode>())
            if (property.Text(0) is { } name)
                properties[name] = property;
    }

    /// <summary>The names of the properties the object sets itself, leaving everything else on the type's defaults.</summary>
    public IEnumerable<string> OwnNames => _own.Keys;

    /// <summary>Whether a property carries any value at all, on the object itself or its defaults.</summary>
    public bool Has(string name) => Find(name) is not null;

    public double Number(string name, double otherwise = 0) => Find(name)?.Number(FirstValue) ?? otherwise;

    public Vector3 Vector(string name, Vector3 otherwise = default)
    {
        var item = Find(name);
        return item is null ? otherwise : new Vector3((float)item.Number(FirstValue), (float)item.Number(FirstValue + 1), (float)item.Number(FirstValue + 2));
    }

    FbxNode? Find(string name)
    {
        if (_own.TryGetValue(name, out var item) && item.Values.Count > FirstValue) return item;
        return _defaults.TryGetValue(name, out var preset) && preset.Values.Count > FirstValue ? preset : null;
    }
}
