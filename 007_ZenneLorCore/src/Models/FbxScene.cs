using System.Numerics;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>The parts of an FBX file a model is stitched together from, and how they connect.</summary>
internal sealed class FbxScene
{
    internal readonly struct Link(long id, string? property)
    {
        /// <summary>The other end of the link — the object holding this one, or held by it.</summary>
        public readonly long Id = id;

        /// <summary>The property a link feeds, when it connects a value (an animation curve, say) rather than another object.</summary>
        public readonly string? Property = property;
    }

    /// <summary>The file's own default settings, such as its unit scale and which axis is up.</summary>
    public FbxProperties Settings { get; }

    readonly Dictionary<long, FbxNode> _objects = new();
    readonly Dictionary<long, List<Link>> _children = new();
    readonly Dictionary<long, List<Link>> _parents = new();
    readonly Dictionary<string, FbxNode> _templates = new(StringComparer.Ordinal);

    public FbxScene(FbxNode document)
    {
        Settings = new FbxProperties(document.Find("GlobalSettings")?.Find("Properties70"), null);

        foreach (var template in document.Find("Definitions")?.FindAll("ObjectType") ?? Enumerable.Empty<FbxNode>())
        {
            var properties = template.Find("PropertyTemplate")?.Find("Properties70");
            if (template.Text(0) is { } type && properties is not null)
                _templates[type] = properties;
        }

        foreach (var item in document.Find("Objects")?.Children ?? new List<FbxNode>())
            _objects[item.Long(0)] = item;

        foreach (var connection in document.Find("Connections")?.FindAll("C") ?? Enumerable.Empty<FbxNode>())
        {
            long from = connection.Long(1);
            long to = connection.Long(2);
            string? property = connection.Text(0) == "OP" ? connection.Text(3) : null;
            Add(_children, to, new Link(from, property));
            Add(_parents, from, new Link(to, property));
        }
    }

    static void Add(Dictionary<long, List<Link>> links, long key, Link link)
    {
        if (!links.TryGetValue(key, out var list)) links.Add(key, list = new List<Link>());
        list.Add(link);
    }

    /// <summary>Every object of a kind, such as "Model", "Geometry" or "NodeAttribute".</summary>
    public IEnumerable<FbxNode> All(string kind) => _objects.Values.Where(item => item.Name == kind);

    public FbxNode? Find(long id) => _objects.TryGetValue(id, out var item) ? item : null;

    public IReadOnlyList<Link> ChildrenOf(long id) => _children.TryGetValue(id, out var links) ? links : NoLinks;

    /// <summary>The objects of a given kind that feed into an object.</summary>
    public IEnumerable<FbxNode> ChildrenOf(long id, string kind) =>
        ChildrenOf(id).Select(link => Find(link.Id)).Where(item => item?.Name == kind)!;

    public IReadOnlyList<Link> ParentsOf(long id) => _parents.TryGetValue(id, out var links) ? links : NoLinks;

    static readonly List<Link> NoLinks = new();

    /// <summary>An object's own values, with the type's shared defaults behind them.</summary>
    public FbxProperties PropertiesOf(FbxNode item) =>
        new(item.Find("Properties70"), _templates.TryGetValue(item.Name, out var defaults) ? defaults : null);

    /// <summary>An object's name — its second value, cut off at a NUL or taken after a "::" that sets the object's class apart.</summary>
    public static string NameOf(FbxNode item)
    {
        string raw = item.Text(1) ?? string.Empty;
        int nul = raw.IndexOf('\0');
        if (nul >= 0) return raw.Substring(0, nul);
        int split = raw.IndexOf("::", StringComparison.Ordinal);
        return split < 0 ? raw : raw.Substring(split + 2);
    }
}
