using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Inventory
{
    // Wire-contract mirrors for the item-inventory surfaces: catalogue items,
    // their slots and asset bundles, and workflow flags.
    public sealed class InventoryItemDto
    {
        public string id { get; init; }
        public string name { get; init; }
        public string description { get; init; }
        public string icon_url { get; init; }
        public bool is_free { get; init; }
        public bool is_published { get; init; }
        public InventoryItemSlotDto[] slots { get; init; }
        public InventoryAssetBundleDto[] assetbundles { get; init; }

        // Locally created items: these fields have no wire source and point at
        // local image/model files and the slot key the item files under.
        public bool is_local_upload { get; init; }
        public string local_image_path { get; init; }
        public string local_model_path { get; init; }
        public string local_slot_key { get; init; }
    }

    public sealed class InventoryItemSlotDto
    {
        public string item_id { get; init; }
        public string slot_id { get; init; }
        public DefaultTransformDto default_position { get; init; }
    }

    public sealed class DefaultTransformDto
    {
        public Vec3Dto pos { get; init; }
        public Vec3Dto rot { get; init; }
        public Vec3Dto scale { get; init; }
    }

    public sealed class Vec3Dto
    {
        public float x { get; init; }
        public float y { get; init; }
        public float z { get; init; }
    }

    // One asset bundle of an item, with its platform availability, the
    // protected-bundle fields and the per-asset mount/look overrides.
    public sealed class InventoryAssetBundleDto
    {
        public string id { get; init; }
        public string bundle_id { get; init; }
        public bool active { get; init; }
        public string item_id { get; init; }
        public DateTime created_date { get; init; }
        public string url { get; init; }
        public bool is_mac { get; init; }
        public bool is_win { get; init; }
        public bool is_urp { get; init; }
        public bool is_builtin { get; init; }

        public string s3_path { get; init; }
        public string content_hash { get; init; }
        public bool requires_grant { get; init; }

        public bool apply_overrides { get; init; }
        public DefaultTransformDto default_position { get; init; }
        public Dictionary<string, string> color_overrides { get; init; }
    }

    // One catalogue workflow flag: a category tag (code) a catalogue item can carry.
    public sealed class WorkflowFlagDto
    {
        public int id { get; init; }
        public string code { get; init; }
        public string name { get; init; }
    }
}
