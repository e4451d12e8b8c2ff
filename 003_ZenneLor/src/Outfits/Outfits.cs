namespace VelvoVo.ZenneLor.Contracts.Outfits;

using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Slots;

// A hotkey binding to a saved outfit. `campaign_id`, `campaign_item_id` and
// `scope` are optional; a plain outfit binding leaves them unset.
public sealed class HotkeyBindingDto
{
    public string outfit_id { get; init; }
    public string campaign_id { get; init; }

    // Present only when the binding targets a campaign item rather than a
    // saved outfit matched by outfit_id.
    public string campaign_item_id { get; init; }
    public SlotAspect? scope { get; init; }
}

// A portable outfit file. `manifest` is plain data the website can index,
// tag and filter without unpacking anything; `outfit` and `thumbnail` are the
// bytes actually needed to put the outfit back on a profile.
public sealed class OutfitArchiveManifestDto
{
    public int formatVersion { get; init; }
    public string outfitId { get; init; }
    public string name { get; init; }
    public string category { get; init; }
    public bool hasThumbnail { get; init; }
    public DateTime exportedAtUtc { get; init; }
    public string appVersion { get; init; }
}

public sealed class OutfitArchiveDto
{
    public OutfitArchiveManifestDto manifest { get; init; }
    public EquippableGroupDto outfit { get; init; }
    public byte[] thumbnailPng { get; init; }
}

// The group keys that carry metadata rather than slots, exposed so no client
// copies the literals; either is withheld from a slot's equippable list.
public static class OutfitKeys
{
    public const string PostFx = "postfx";
    public const string Category = "category";

    public static bool IsReserved(string key) => key == PostFx || key == Category;
}

public sealed class EquippableGroupDto
{
    // A saved outfit's display name — one shape for the catalog, its parts, the export and the archive
    public string name { get; init; }
    public SlotAspect type { get; init; }
    public string id { get; init; }
    public string url { get; init; }
    public DateTime created_date { get; init; }
    public Dictionary<string, List<EquippableDto>> saved_auras { get; init; }
}

public sealed class EquippableDto
{
    public string item_id { get; init; }
    public string sku { get; init; }
    public SavedAdjustmentsDto adjustments { get; init; }
    public VelvoVo.ZenneLor.Contracts.PostEffects.PostFxSettingsDto settings { get; init; }

    // Conserved when present. It is presentation metadata only; no attachment logic may branch on it.
    public string category { get; init; }
}

public sealed class SavedAdjustmentsDto
{
    public float xScale { get; init; }
    public float yScale { get; init; }
    public float zScale { get; init; }
    public float xRot { get; init; }
    public float yRot { get; init; }
    public float zRot { get; init; }
    public float xPos { get; init; }
    public float yPos { get; init; }
    public float zPos { get; init; }
    public float xShoulders { get; init; }
    public float yShoulders { get; init; }
    public float zShoulders { get; init; }
    public List<float[]> colors { get; init; }
    public SavedHairOccluderDto hairOccluder { get; init; }
}

// A hair occluder's saved settings: on, falloff edge/radius, tilt/head angles,
// lift / height offsets, then the slots excluded from it.
public sealed class SavedHairOccluderDto
{
    public bool on { get; init; }
    public float edge { get; init; }
    public float radius { get; init; }
    public float tilt { get; init; }
    public float head { get; init; }
    public float lift { get; init; }
    public float height { get; init; }
    public List<string> excluded { get; init; }
}

public sealed class OutfitIdResponseDto
{
    public string id { get; init; }
}

public sealed class ImportedOutfitDto
{
    public EquippableGroupDto outfit { get; init; }
    public byte[] thumbnailPng { get; init; }
}

public sealed class OutfitExportDto
{
    public byte[] archive { get; init; }
    public string suggestedFileName { get; init; }
}
