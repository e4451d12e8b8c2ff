using System;

namespace VelvoVo.ZenneLor.Contracts.Inventory;

/// <summary>
/// Snapshot of the registry tables the inventory window needs.
/// Multi-valued relations are nested per item so the UI renders each
/// inventory table as one self-contained array.
/// </summary>
public sealed class RegistrySnapshotDto
{
	public DateTime read_utc { get; init; }

	/// <summary>
	/// Items in the inventory — rows of <c>inventory_items</c>, embedding
	/// the slots and bundles that currently fit them (empty when none).
	/// </summary>
	public InventoryItemDto[] inventory { get; init; }

	/// <summary>Every row of <c>workflow_flags</c> (small lookup).</summary>
	public WorkflowFlagDto[] workflow_flags { get; init; }

	/// <summary>Registry entries (full hierarchy).</summary>
	public RegistryItemDto[] items { get; init; }

	/// <summary>Global folder dictionary (id → root-relative path).</summary>
	public AssetFolderDto[] asset_folders { get; init; }
}

/// <summary>
/// One inventory row — inventory-table fields plus the slots and bundles
/// used to test "fits these settings". The category list is parsed from
/// the inventory row's "asset_categories" column (DvCategory codes).
/// </summary>
public sealed class InventoryItemDto
{
	public string id { get; init; }
	public string name { get; init; }
	public string description { get; init; }
	public string icon_url { get; init; }
	public bool is_free { get; init; }
	public bool is_published { get; init; }

	/// <summary>"Settings that fit" slots. Empty when none.</summary>
	public InventoryItemSlotDto[] slots { get; init; }

	/// <summary>Asset bundles associated with the item. Empty when none.</summary>
	public InventoryAssetBundleDto[] assetbundles { get; init; }

	/// <summary>Categories parsed from the row's asset_categories column.</summary>
	public InventoryCategoryDto[] categories { get; init; }

	// ── local-upload preview (the local build's rows only ever BUILT;
	//    is_local_upload marks them as not yet on the server) ─────────
	public bool is_local_upload { get; init; }
	public string? local_image_path { get; init; }
	public string? local_video_path { get; init; }
	public string? local_model_path { get; init; }
	public string local_slot_key { get; init; }
}

/// <summary>One <c>categories</c> row — either a code from the row's category list, or DvCategory.Unset</summary>
public sealed class InventoryCategoryDto
{
	public int id { get; init; }
	public string code { get; init; }
	public string name { get; init; }
}

public sealed class InventoryItemSlotDto
{
	public string item_id { get; init; }
	public string slot_id { get; init; }
	public DefaultTransformDto? default_position { get; init; }
}

/// <summary>Default placement for one slot (empty object when none).</summary>
public sealed class DefaultTransformDto
{
	public Vec3Dto? pos { get; init; }
	public Vec3Dto? rot { get; init; }
	public Vec3Dto? scale { get; init; }
}

public sealed class Vec3Dto
{
	public float x { get; init; }
	public float y { get; init; }
	public float z { get; init; }
}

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

	/// <summary>
	/// Map size and color overrides. When false, no overrides should be applied to the bundle
	/// </summary>
	public bool apply_overrides { get; init; }

	/// <summary>Applied to the model instance after spawn.</summary>
	public DefaultTransformDto? default_position { get; init; }

	/// <summary>Config-item ref → replacement color (hex).</summary>
	public System.Collections.Generic.Dictionary<string, string>? color_overrides { get; init; }
}

/// <summary>Registry entry — the unified set of fields.</summary>
public sealed class RegistryItemDto
{
	public string id { get; init; }
	public string name { get; init; }
	public string description { get; init; }
	public string icon_url { get; init; }

	/// <summary>NULL on rows seeded without a read access.</summary>
	public bool? is_free { get; init; }

	public bool? is_published { get; init; }
	public bool? is_modified { get; init; }
	public bool? active { get; init; }
	public string attribution_text { get; init; }

	/// <summary>Assigned licence, or null.</summary>
	public RegistryLicenseDto? license { get; init; }

	public string dvc_asset_name { get; init; }

	/// <summary>Folder id (match against the asset_folders dictionary).</summary>
	public string asset_folder_id { get; init; }

	public WorkflowFlagDto[] workflow_flags { get; init; }
	public InventoryItemSlotDto[] slots { get; init; }
	public InventoryCategoryDto[] categories { get; init; }
	public InventoryAssetBundleDto[] assetbundles { get; init; }
}

/// <summary>Editable registry-item fields — only non-empty ones are applied.</summary>
public sealed class RegistryItemEditDto
{
	public string Name { get; init; }
	public string Description { get; init; }

	/// <summary>Raw png/jpg/gif bytes for the icon blob.</summary>
	public byte[] Icon { get; init; }

	/// <summary>"png.", "jpg." or "gif." — icon_type per the file extension.</summary>
	public string IconType { get; init; }

	public string AttributionText { get; init; }

	/// <summary>True when the form was submitted with a licence chosen — null, an empty LicenseId clears it.</summary>
	public bool SetsLicense { get; init; }
	public string LicenseId { get; init; }

	/// <summary>Full desired link set (not a merge) — the whole un-share-able set.</summary>
	public string[] SlotIds { get; init; }

	public int[] CategoryIds { get; init; }
	public int[] WorkflowFlagIds { get; init; }
}

public sealed class RegistryLicenseDto
{
	public string id { get; init; }
	public string name { get; init; }
}

public sealed class AssetFolderDto
{
	public string id { get; init; }
	public string path { get; init; }
}

public sealed class NewAssetFolderDto
{
	public string Path { get; init; }
	public string ContentHash { get; init; }
	public string S3Key { get; init; }
	public int FileCount { get; init; }
}

public sealed class RegistrySlotDto
{
	public string id { get; init; }
	public string name { get; init; }
}

/// <summary>Fields for a brand-new registry row (icon handled separately).</summary>
public sealed class NewRegistryItemDto
{
	public string Name { get; init; }
	public string Description { get; init; }
	public string SlotId { get; init; }
	public byte[] IconPng { get; init; }
	public bool IsFree { get; init; } = true;
	public bool IsPublished { get; init; } = true;
	public string AttributionText { get; init; }
	public string LicenseId { get; init; }

	/// <summary>
	/// New uploads start unmodified (payload-stripped path-export rule).
	/// Kept on the contract for wire-compat — the server no longer writes it.
	/// </summary>
	public bool IsModified { get; init; }

	public string Notes { get; init; }
}

public sealed class WorkflowFlagDto
{
	public int id { get; init; }
	public string code { get; init; }
	public string name { get; init; }
}
