// Stand-in for the ZenneLor backend: the in-memory accounts, catalogue, outfits and post-FX it answers from.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelvoVo.ZenneLor.Runtime.Adapters.Security;

namespace ZenneLor.Backend.StandIn;

sealed class Account
{
    public readonly string Id = Guid.NewGuid().ToString();
    public readonly string Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public readonly Dictionary<string, string> Agreements = new();
    public string Email;
    private byte[] _salt;
    private byte[] _hash;

    public void SetPassword(string password)
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _hash = Derive(password, _salt);
    }

    public bool Checks(string password) =>
        !string.IsNullOrEmpty(password) && CryptographicOperations.FixedTimeEquals(Derive(password, _salt), _hash);

    // Records each well-formed {document, version}; returns how many there were.
    public int Accept(JsonNode agreements)
    {
        int count = 0;
        foreach (var entry in (agreements as JsonArray) ?? new JsonArray())
        {
            string document = State.Text(entry?["document"]), version = State.Text(entry?["version"]);
            if (!string.IsNullOrEmpty(document) && !string.IsNullOrEmpty(version))
            {
                Agreements[document] = version;
                count++;
            }
        }

        return count;
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

sealed class Item
{
    public string Id, Name, Description, IconUrl, AttributionText, LicenseId, Notes, AssetFolderId;
    public bool IsFree = true, IsPublished = true, IsModified, Active = true;
    public List<string> Slots = new();
    public List<int> Categories = new();
    public List<int> Flags = new();
    public readonly Dictionary<string, (string Name, string Description)> Translations = new();
}

sealed class Bundle
{
    public string Id, BundleId, ItemId, ContentHash;
    public bool Active = true, IsMac, IsWin, IsUrp, IsBuiltin, ApplyOverrides;
    public DateTime Created = DateTime.UtcNow;
    public JsonNode DefaultPosition;
    public Dictionary<string, string> ColorOverrides = new();
    public byte[] Bytes;

    // The content key of a bundle stored encrypted (its grant hands it out); null for a plain bundle.
    public byte[] Cek;

    // Applies the form fields the client sends (bools as "true"/"false", overrides and position as JSON); an error or null.
    public string Apply(IFormCollection form)
    {
        var flags = new Dictionary<string, bool>();
        foreach (string name in new[] { "active", "is_mac", "is_win", "is_urp", "is_builtin", "apply_overrides" })
        {
            if (!form.ContainsKey(name))
            {
                continue;
            }

            if (!bool.TryParse(form[name], out bool value))
            {
                return $"'{name}' must be true or false.";
            }

            flags[name] = value;
        }

        try
        {
            var colors = form.ContainsKey("color_overrides")
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(form["color_overrides"].ToString()) ?? new()
                : ColorOverrides;
            var position = form.ContainsKey("default_position") ? JsonNode.Parse(form["default_position"].ToString()) : DefaultPosition;
            (ColorOverrides, DefaultPosition) = (colors, position);
        }
        catch (JsonException)
        {
            return "color_overrides and default_position must be JSON.";
        }

        Active = flags.GetValueOrDefault("active", Active);
        IsMac = flags.GetValueOrDefault("is_mac", IsMac);
        IsWin = flags.GetValueOrDefault("is_win", IsWin);
        IsUrp = flags.GetValueOrDefault("is_urp", IsUrp);
        IsBuiltin = flags.GetValueOrDefault("is_builtin", IsBuiltin);
        ApplyOverrides = flags.GetValueOrDefault("apply_overrides", ApplyOverrides);
        if (!string.IsNullOrEmpty(form["bundle_id"]))
        {
            BundleId = form["bundle_id"];
        }

        return null;
    }
}

sealed class Owned
{
    public string Owner;
    public JsonObject Body;
    public byte[] Png;
}

sealed class State
{
    public readonly object Gate = new();
    public readonly Dictionary<string, Account> Accounts = new();
    public readonly Dictionary<string, (string Code, DateTime Expires)> SignUpCodes = new();
    public readonly Dictionary<string, (string Code, DateTime Expires)> ResetCodes = new();
    public readonly Dictionary<string, (string AccountId, DateTime Expires)> RefreshTokens = new();
    public readonly Dictionary<string, Item> Items = new();
    public readonly Dictionary<string, Bundle> Bundles = new();
    public readonly Dictionary<string, string> Folders = new();
    public readonly Dictionary<string, Owned> Outfits = new();
    public readonly Dictionary<string, Owned> PostFx = new();

    // Slot ids as the client's SlotRegistry.FromDbId reads them.
    public readonly Dictionary<string, string> Slots = new()
    {
        ["HAT"] = "Hat", ["HAR"] = "Hair", ["MSK"] = "Mask", ["ARM"] = "Armor",
        ["RH"] = "Right hand", ["LH"] = "Left hand", ["BS"] = "Back", ["BG"] = "Background",
    };

    public readonly Dictionary<int, (string Code, string Name)> Categories = new()
    {
        [1] = ("fantasy", "Fantasy"), [2] = ("casual", "Casual"), [3] = ("scenery", "Scenery"),
    };

    public readonly Dictionary<string, string> Licenses = new()
    {
        ["cc0"] = "CC0 1.0", ["cc-by-4.0"] = "CC BY 4.0",
    };

    public readonly Dictionary<int, (string Code, string Name)> Flags = new()
    {
        [1] = ("needs-review", "Needs review"), [2] = ("approved", "Approved"),
    };

    public State()
    {
        Seed("item-iron-helm", "Iron Helm", "A plain iron helmet.", "HAT", 1, "iron_helm",
            "assets/zennelor/hat/iron_helm.prefab", "assets/zennelor/hat/iron_helm.mat");
        Seed("item-braided-hair", "Braided Hair", "Long braided hair.", "HAR", 2, "braided_hair",
            "assets/zennelor/hair/braided_hair.prefab");
        Seed("item-short-sword", "Short Sword", "A short steel sword.", "RH", 1, "short_sword",
            "assets/zennelor/hand/short_sword.prefab");
        Seed("item-starfield", "Starfield", "A night sky backdrop.", "BG", 3, "starfield",
            "assets/zennelor/background/starfield.prefab");
        Encrypt(Seed("item-crystal-crown", "Crystal Crown", "A crown of cut crystal.", "HAT", 1, "crystal_crown",
            "assets/zennelor/hat/crystal_crown.prefab", "assets/zennelor/hat/crystal_crown.mat"));
        Encrypt(Seed("item-velvet-cape", "Velvet Cape", "A long velvet cape.", "BS", 2, "velvet_cape",
            "assets/zennelor/back/velvet_cape.prefab"));
    }

    public Account ByEmail(string email) =>
        email == null ? null : Accounts.GetValueOrDefault(email.Trim().ToLowerInvariant());

    public Account ById(string id) => Accounts.Values.FirstOrDefault(account => account.Id == id);

    public Bundle AddBundle(Bundle bundle, byte[] bytes)
    {
        bundle.Bytes = bytes;
        bundle.ContentHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        Bundles[bundle.Id] = bundle;
        return bundle;
    }

    public IEnumerable<Bundle> BundlesOf(string itemId) => Bundles.Values.Where(bundle => bundle.ItemId == itemId);

    // Applies a JSON patch (or a new item's fields) all-or-nothing; an error or null.
    public string Patch(Item item, JsonObject body)
    {
        var changes = new List<Action>();
        foreach (var (key, value) in body)
        {
            Action change = key switch
            {
                "name" => Set<string>(value, text => item.Name = text),
                "description" => Set<string>(value, text => item.Description = text),
                "icon_url" => Set<string>(value, text => item.IconUrl = text),
                "attribution_text" => Set<string>(value, text => item.AttributionText = text),
                "notes" => Set<string>(value, text => item.Notes = text),
                "license_id" => value == null ? () => { item.LicenseId = null; } : Set<string>(value, id => item.LicenseId = id, Licenses.ContainsKey),
                "is_published" => Set<bool>(value, flag => item.IsPublished = flag),
                "active" => Set<bool>(value, flag => item.Active = flag),
                "is_free" => Set<bool>(value, flag => item.IsFree = flag),
                "is_modified" => Set<bool>(value, flag => item.IsModified = flag),
                "slots" => SetList<string>(value, list => item.Slots = list, Slots.ContainsKey),
                "categories" => SetList<int>(value, list => item.Categories = list, Categories.ContainsKey),
                "workflow_flags" => SetList<int>(value, list => item.Flags = list, Flags.ContainsKey),
                _ => () => { },
            };
            if (change == null)
            {
                return $"Invalid value for '{key}'.";
            }

            changes.Add(change);
        }

        changes.ForEach(change => change());
        return null;
    }

    public object BundleView(Bundle bundle, string url) => new
    {
        id = bundle.Id,
        bundle_id = bundle.BundleId,
        active = bundle.Active,
        item_id = bundle.ItemId,
        created_date = bundle.Created,
        url = bundle.Cek == null ? url : null,
        is_mac = bundle.IsMac,
        is_win = bundle.IsWin,
        is_urp = bundle.IsUrp,
        is_builtin = bundle.IsBuiltin,
        s3_path = $"assetbundles/{bundle.Id}/{bundle.BundleId}",
        content_hash = bundle.ContentHash,
        requires_grant = bundle.Cek != null,
        apply_overrides = bundle.ApplyOverrides,
        default_position = bundle.DefaultPosition?.DeepClone(),
        color_overrides = new Dictionary<string, string>(bundle.ColorOverrides),
    };

    // Name and description in the asked language when a translation exists (exact tag, then its primary subtag).
    public object InventoryView(Item item, string language, IEnumerable<object> bundles)
    {
        var (name, description) = item.Translations.TryGetValue(language, out var exact) ? exact
            : item.Translations.TryGetValue(language.Split('-')[0], out var primary) ? primary
            : (item.Name, item.Description);
        return new
        {
            id = item.Id,
            name,
            description,
            icon_url = item.IconUrl,
            is_free = item.IsFree,
            is_published = item.IsPublished,
            slots = SlotsView(item),
            assetbundles = bundles.ToArray(),
            categories = CategoriesView(item),
        };
    }

    public object RegistryView(Item item, Func<Bundle, string> url) => new
    {
        id = item.Id,
        name = item.Name,
        description = item.Description,
        icon_url = item.IconUrl,
        is_free = item.IsFree,
        is_published = item.IsPublished,
        is_modified = item.IsModified,
        active = item.Active,
        attribution_text = item.AttributionText,
        license = item.LicenseId == null ? null : new { id = item.LicenseId, name = Licenses[item.LicenseId] },
        asset_folder_id = item.AssetFolderId,
        notes = item.Notes,
        workflow_flags = item.Flags.Select(id => FlagView(id)).ToArray(),
        slots = SlotsView(item),
        categories = CategoriesView(item),
        assetbundles = BundlesOf(item.Id).Select(bundle => BundleView(bundle, url(bundle))).ToArray(),
    };

    public object FlagView(int id) => new { id, code = Flags[id].Code, name = Flags[id].Name };

    public object CategoryView(int id) => new { id, code = Categories[id].Code, name = Categories[id].Name };

    public static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

    private object[] SlotsView(Item item) =>
        item.Slots.Select(slot => (object)new { item_id = item.Id, slot_id = slot, default_position = new { } }).ToArray();

    private object[] CategoriesView(Item item) => item.Categories.Select(CategoryView).ToArray();

    private static Action Set<T>(JsonNode node, Action<T> set, Func<T, bool> known = null) =>
        node is JsonValue value && value.TryGetValue(out T parsed) && (known == null || known(parsed)) ? () => set(parsed)
        : node == null && typeof(T) == typeof(string) ? () => set(default)
        : null;

    private static Action SetList<T>(JsonNode node, Action<List<T>> set, Func<T, bool> known)
    {
        if (node is not JsonArray array)
        {
            return null;
        }

        var list = new List<T>();
        foreach (var entry in array)
        {
            if (entry is not JsonValue value || !value.TryGetValue(out T parsed) || !known(parsed))
            {
                return null;
            }

            list.Add(parsed);
        }

        return () => set(list.Distinct().ToList());
    }

    // Seeded items carry one bundle each (every platform, URP) whose bytes name its assets, one per line.
    private Bundle Seed(string id, string name, string description, string slot, int category, string bundleName, params string[] assets)
    {
        Items[id] = new Item { Id = id, Name = name, Description = description, Slots = { slot }, Categories = { category } };
        var bundle = new Bundle { Id = "bundle-" + bundleName.Replace('_', '-'), BundleId = bundleName, ItemId = id, IsMac = true, IsWin = true, IsUrp = true };
        return AddBundle(bundle, Encoding.UTF8.GetBytes(string.Join("\n", assets) + "\n"));
    }

    // Stores the bundle as a FAESAB container under a new content key; its content_hash stays the plaintext's.
    private static void Encrypt(Bundle bundle)
    {
        bundle.Cek = RandomNumberGenerator.GetBytes(32);
        bundle.Bytes = FaesabFormat.WriteContainer(
            new FaesabHeader { bundle_id = bundle.Id, content_hash = bundle.ContentHash }, bundle.Cek, bundle.Bytes);
    }
}
