using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;

namespace VelvoVo.ZenneLor.Contracts.Outfits
{
    // A self-contained outfit archive: a manifest with the display name, category,
    // thumbnail marker and export time, the outfit itself, and an optional
    // thumbnail PNG.
    public sealed class OutfitArchiveManifestDto
    {
        public int formatVersion { get; init; }
        public string outfitId { get; init; }
        public string name { get; init; }
        public string category { get; init; }
        public bool hasThumbnail { get; init; }
        // UTC time the archive was made.
        public DateTime exportedAtUtc { get; init; }
        public string appVersion { get; init; }
    }

    public sealed class OutfitArchiveDto
    {
        public OutfitArchiveManifestDto manifest { get; init; }
        public EquippableGroupDto outfit { get; init; }
        public byte[] thumbnailPng { get; init; }
    }

    public static class OutfitKeys
    {
        // Reserved top-level outfit map keys: the post-FX settings and the
        // category ride beside the items.
        public const string PostFx = "postfx";
        public const string Category = "category";

        public static bool IsReserved(string key) => key == PostFx || key == Category;
    }

    // A saved outfit: its identity and scope, and the items saved under each key.
    public sealed class EquippableGroupDto
    {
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
        public PostFxSettingsDto settings { get; init; }
        // Free string, not enum, so an unknown value does not fail the whole
        // group's deserialize.
        public string category { get; init; }
    }

    // An item's saved adjustments: scale, rotation and position per axis, plus
    // one [r,g,b,a] quad per item color slot.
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
        public List<float[]> colors { get; init; }
    }

    public sealed class OutfitIdResponseDto
    {
        public string id { get; init; }
    }

    // An imported outfit with its thumbnail, if any.
    public sealed class ImportedOutfitDto
    {
        public EquippableGroupDto outfit { get; init; }
        public byte[] thumbnailPng { get; init; }
    }

    // A packed outfit file ready to write: the archive bytes and a suggested
    // file name.
    public sealed class OutfitExportDto
    {
        public byte[] archive { get; init; }
        public string suggestedFileName { get; init; }
    }
}
