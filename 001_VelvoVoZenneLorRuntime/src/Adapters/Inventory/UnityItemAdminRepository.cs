/*
 * Implements the item-administration contract on top of the registry HTTP API through the injected
 * IApiClient, which is the only state the class holds, so calls do not depend on each other or on
 * their order. Each method that takes an id or a payload checks it first and returns a failed
 * Result without any request when it is missing. Otherwise it builds a small dictionary body,
 * makes one call and maps the API result into a Result. AppendNoteAsync is the exception: it reads
 * the item, then patches it. List methods fetch a single window sized by the two page constants
 * and turn a null payload into an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Http;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Inventory
{
    /// <summary>
    /// Item administration against the shared registry API — the write side
    /// (publish flags, details, translations, notes, workflow tags, new items
    /// and asset folders) plus the catalog lists the editors need.
    /// </summary>
    public sealed class UnityItemAdminRepository : IItemAdminRepository
    {
        /// <summary>
        /// Upper bound of the single request made for the small lookup catalogs: workflow flags,
        /// slots, categories and licenses.
        /// </summary>
        private const int CatalogPageSize = 1000;
        /// <summary>
        /// Upper bound of the single request made for items and asset folders. A list is only as
        /// complete as this one window of 0 to 100000 rows.
        /// </summary>
        private const int ItemPageSize = 100000;

        /// <summary>
        /// Used by every method. The constructor stores it as given and does not check it for null.
        /// </summary>
        private readonly IApiClient _apiClient;

        public UnityItemAdminRepository(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<Result<bool>> UpdateItemAsync(string itemId, bool isPublished)
        {
            // An empty or null id fails here, before any request is made.
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // This single flag is the whole publish.
            var body = new Dictionary<string, object>
            {
                ["is_published"] = isPublished
            };

            // The response is read as InventoryItemDto, but only its success is used. The caller
            // gets true or the error text, and any status code is dropped.
            var result = await _apiClient.PatchAsync<InventoryItemDto>($"/v1/items/{itemId}", body);
            return result.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(result.Error);
        }

        /// <summary>
        /// Sets one boolean policy flag on an item — the publish / provenance
        /// (is_free) / pipeline (active) toggle.
        /// </summary>
        public async Task<Result<RegistryItemDto>> SetItemFieldAsync(string itemId, RegistryItemField field,
            bool value)
        {
            // The id is URL-escaped below, so an id containing '/' or spaces stays one path
            // segment.
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<RegistryItemDto>.Fail("itemId is required.");
            }

            // The body has exactly one key. For example, field Active with value false sends
            // {"active": false}.
            var body = new Dictionary<string, object> { [FieldName(field)] = value };
            var result = await _apiClient.PatchAsync<RegistryItemDto>(
                $"/v1/items/{Uri.EscapeDataString(itemId)}", body);
            // On success the updated item from the response is passed back as-is. On failure the
            // status code and server message travel with the error.
            return result.IsSuccess
                ? Result<RegistryItemDto>.Ok(result.Value)
                : Result<RegistryItemDto>.Fail(result.Error, result.StatusCode, result.ServerMessage);
        }

        /// <summary>
        /// Maps the enum to the JSON key. Published gives "is_published" and Active gives "active".
        /// Any other value, including values not named in the switch, falls through to "is_free".
        /// </summary>
        private static string FieldName(RegistryItemField field) => field switch
        {
            RegistryItemField.Published => "is_published",
            RegistryItemField.Active => "active",
            _ => "is_free"
        };

        /// <summary>
        /// Saves the catalog fields of an item — name and description.
        /// A null value is sent as an empty string.
        /// </summary>
        public async Task<Result<bool>> UpdateItemDetailsAsync(string itemId, string name, string description)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // Both keys are always sent, so a null name or description turns into an empty string
            // on the server rather than being left unchanged.
            var body = new Dictionary<string, object>
            {
                ["name"] = name ?? string.Empty,
                ["description"] = description ?? string.Empty
            };

            var result = await _apiClient.PatchAsync<ItemReadDto>($"/v1/items/{itemId}", body);
            return result.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(result.Error);
        }

        /// <summary>
        /// Writes the catalog name/description of one language — the route
        /// carries the language code.
        /// </summary>
        public async Task<Result<bool>> UpdateItemTranslationAsync(string itemId, string language, string name,
            string description)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // The language code becomes a route segment, so it is required as well as the item id.
            if (string.IsNullOrEmpty(language))
            {
                return Result<bool>.Fail("language is required.");
            }

            var body = new Dictionary<string, object>
            {
                ["name"] = name ?? string.Empty,
                ["description"] = description ?? string.Empty
            };

            // PUT replaces the translation for that language. The language is escaped, so a code
            // such as "pt-BR" or one with odd characters stays a single segment.
            var result = await _apiClient.PutAsync<Dictionary<string, object>>(
                $"/v1/items/{itemId}/translations/{Uri.EscapeDataString(language)}", body);
            return result.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(result.Error);
        }

        /// <summary>
        /// Appends one dated note to the item's notes — reads the current notes
        /// first and puts the new line below them.
        /// </summary>
        public async Task<Result<bool>> AppendNoteAsync(string itemId, string note)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // Trimming first means a note of only whitespace is rejected just like a null or empty
            // one.
            var line = note?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return Result<bool>.Fail("note is required.");
            }

            // Reads the item's current notes first. If this read fails, nothing is written and the
            // read error is returned.
            var item = await _apiClient.GetAsync<ItemReadDto>($"/v1/items/{itemId}");
            if (!item.IsSuccess)
            {
                return Result<bool>.Fail(item.Error);
            }

            // Trailing whitespace and newlines are removed from the stored notes, so the join
            // below adds exactly one newline.
            var current = item.Value?.notes?.TrimEnd();
            // Uses the local clock's date. For example, a note "fixed UVs" on 2 March 2024 becomes
            // "[2024-03-02] fixed UVs".
            var dated = $"[{System.DateTime.Now:yyyy-MM-dd}] {line}";
            // With no current notes the dated line alone is stored. Otherwise the existing notes
            // "a" become "a\n[date] line".
            var merged = string.IsNullOrEmpty(current) ? dated : $"{current}\n{dated}";

            var body = new Dictionary<string, object> { ["notes"] = merged };
            // The whole merged text replaces the notes field. A note written by someone else
            // between the read above and this patch is overwritten.
            var update = await _apiClient.PatchAsync<ItemReadDto>($"/v1/items/{itemId}", body);
            return update.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(update.Error);
        }

        /// <summary>
        /// The whole workflow-tag catalog, read as one page.
        /// </summary>
        public async Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetWorkflowFlagCatalogAsync()
        {
            // One request for at most CatalogPageSize (1000) rows. A null payload on success
            // becomes an empty list instead of a failure.
            var result = await _apiClient.GetAsync<WorkflowFlagDto[]>(
                $"/v1/workflow-flags?_start=0&_end={CatalogPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<WorkflowFlagDto>>.Ok(result.Value ?? Array.Empty<WorkflowFlagDto>())
                : Result<IReadOnlyList<WorkflowFlagDto>>.Fail(result.Error);
        }

        /// <summary>
        /// Creates a workflow tag by code. The registry returns the new row
        /// with its id.
        /// </summary>
        public async Task<Result<WorkflowFlagDto>> CreateWorkflowFlagAsync(string code, string name)
        {
            // Both values must contain something other than whitespace. They are trimmed before
            // sending, so " qa " is stored as "qa".
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                return Result<WorkflowFlagDto>.Fail("A workflow tag needs a code and a name.");
            }

            var body = new Dictionary<string, string> { ["code"] = code.Trim(), ["name"] = name.Trim() };
            // Sent as a form post, not JSON, which is why this body is a string-to-string
            // dictionary.
            var result = await _apiClient.PostFormAsync<WorkflowFlagDto>("/v1/workflow-flags", body);
            if (!result.IsSuccess)
            {
                return Result<WorkflowFlagDto>.Fail(result.Error, result.StatusCode, result.ServerMessage);
            }

            // A success with no body, or with id 0, is treated as a failure because the caller
            // needs the new row's id.
            if (result.Value == null || result.Value.id == 0)
            {
                return Result<WorkflowFlagDto>.Fail(
                    $"The registry didn't return the new workflow tag '{code}'.");
            }

            return Result<WorkflowFlagDto>.Ok(result.Value);
        }

        public async Task<Result<RegistryItemDto>> GetItemAsync(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<RegistryItemDto>.Fail("itemId is required.");
            }

            // The id is not escaped in this route, unlike in SetItemFieldAsync and EditItemAsync.
            var result = await _apiClient.GetAsync<RegistryItemDto>($"/v1/items/{itemId}");
            if (!result.IsSuccess)
            {
                return Result<RegistryItemDto>.Fail(result.Error, result.StatusCode);
            }

            // A successful call with a null body is still reported as a failure, so callers can
            // rely on Ok carrying an item.
            if (result.Value == null)
            {
                return Result<RegistryItemDto>.Fail($"The registry returned nothing for item '{itemId}'.");
            }

            return Result<RegistryItemDto>.Ok(result.Value);
        }

        public async Task<Result<IReadOnlyList<RegistryItemDto>>> ListItemsAsync()
        {
            // Uses the large ItemPageSize window. The status code is kept on failure, but the
            // server message is not.
            var result =
                await _apiClient.GetAsync<RegistryItemDto[]>($"/v1/items?_start=0&_end={ItemPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<RegistryItemDto>>.Ok(result.Value ?? Array.Empty<RegistryItemDto>())
                : Result<IReadOnlyList<RegistryItemDto>>.Fail(result.Error, result.StatusCode);
        }

        public async Task<Result<IReadOnlyList<AssetFolderDto>>> ListAssetFoldersAsync()
        {
            // Asset folders share the large ItemPageSize window rather than the catalog size.
            var result =
                await _apiClient.GetAsync<AssetFolderDto[]>(
                    $"/v1/asset-folders?_start=0&_end={ItemPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<AssetFolderDto>>.Ok(result.Value ?? Array.Empty<AssetFolderDto>())
                : Result<IReadOnlyList<AssetFolderDto>>.Fail(result.Error, result.StatusCode);
        }

        public async Task<Result<IReadOnlyList<RegistrySlotDto>>> ListSlotsAsync()
        {
            var result = await _apiClient.GetAsync<RegistrySlotDto[]>(
                $"/v1/slots?_start=0&_end={CatalogPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<RegistrySlotDto>>.Ok(result.Value ?? Array.Empty<RegistrySlotDto>())
                : Result<IReadOnlyList<RegistrySlotDto>>.Fail(result.Error, result.StatusCode);
        }

        public async Task<Result<IReadOnlyList<InventoryCategoryDto>>> ListCategoriesAsync()
        {
            // This is the only list method that also forwards the server message on failure.
            var result = await _apiClient.GetAsync<InventoryCategoryDto[]>(
                $"/v1/categories?_start=0&_end={CatalogPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<InventoryCategoryDto>>.Ok(result.Value ?? Array.Empty<InventoryCategoryDto>())
                : Result<IReadOnlyList<InventoryCategoryDto>>.Fail(result.Error, result.StatusCode,
                    result.ServerMessage);
        }

        /// <summary>
        /// Edits an item's own fields and replaces its slot / category /
        /// workflow-flag sets in one call.
        /// Image bytes travel base64-encoded in the patch as a data-URL string.
        /// </summary>
        public async Task<Result<RegistryItemDto>> EditItemAsync(string itemId, RegistryItemEditDto edit)
        {
            if (string.IsNullOrEmpty(itemId) || edit == null)
            {
                return Result<RegistryItemDto>.Fail("An item and its changes are needed.");
            }

            // Starts empty and gets only the keys whose edit values are set. A null Name,
            // Description, AttributionText or id list is left out of the patch entirely.
            var body = new Dictionary<string, object>();
            if (edit.Name != null)
            {
                body["name"] = edit.Name;
            }

            if (edit.Description != null)
            {
                body["description"] = edit.Description;
            }

            // Only a non-empty byte array is sent, and the MIME type defaults to image/png when
            // IconType is null. Base64 grows the payload by about a third: a 3000-byte icon
            // becomes 4000 characters after the "data:...;base64," prefix.
            if (edit.Icon is { Length: > 0 })
            {
                body["icon_url"] =
                    $"data:{edit.IconType ?? "image/png"};base64,{Convert.ToBase64String(edit.Icon)}";
            }

            if (edit.AttributionText != null)
            {
                body["attribution_text"] = edit.AttributionText;
            }

            // The license is only written when the edit says so; an empty id
            // detaches it (sent as null).
            if (edit.SetsLicense)
            {
                // With SetsLicense true, a LicenseId of "lic-7" sends "lic-7" and an empty or null
                // id sends null. With SetsLicense false the key is not sent at all.
                body["license_id"] = string.IsNullOrEmpty(edit.LicenseId) ? null : edit.LicenseId;
            }

            // The set lists are passed as they are. An empty, non-null list is still sent and so
            // replaces the set with nothing, while null leaves the key out.
            if (edit.SlotIds != null)
            {
                body["slots"] = edit.SlotIds;
            }

            if (edit.CategoryIds != null)
            {
                body["categories"] = edit.CategoryIds;
            }

            if (edit.WorkflowFlagIds != null)
            {
                body["workflow_flags"] = edit.WorkflowFlagIds;
            }

            var result = await _apiClient.PatchAsync<RegistryItemDto>(
                $"/v1/items/{Uri.EscapeDataString(itemId)}", body);
            return result.IsSuccess
                ? Result<RegistryItemDto>.Ok(result.Value)
                : Result<RegistryItemDto>.Fail(result.Error, result.StatusCode, result.ServerMessage);
        }

        /// <summary>
        /// Creates a new item in the shared registry — the whole metadata set,
        /// icon bytes as a base64 data URL. An item lives in at most one slot,
        /// written as a one-element slots array.
        /// </summary>
        public async Task<Result<RegistryItemDto>> CreateItemAsync(NewRegistryItemDto item)
        {
            // The name must contain some non-whitespace. It is trimmed when sent, while the
            // description is sent untrimmed, with null becoming an empty string.
            if (item == null || string.IsNullOrWhiteSpace(item.Name))
            {
                return Result<RegistryItemDto>.Fail("A new item needs a name.");
            }

            // Unlike EditItemAsync, creation always sends every core key, including the three
            // booleans.
            var body = new Dictionary<string, object>
            {
                ["name"] = item.Name.Trim(),
                ["description"] = item.Description ?? string.Empty,
                ["slots"] = string.IsNullOrEmpty(item.SlotId)
                    ? Array.Empty<string>()
                    : new[] { item.SlotId },
                ["is_modified"] = item.IsModified,
                ["is_free"] = item.IsFree,
                ["is_published"] = item.IsPublished,
                // New items go straight into the pipeline.
                ["active"] = true
            };

            // The icon is always sent as a PNG data URL.
            if (item.IconPng is { Length: > 0 })
            {
                // The MIME type is fixed to image/png here, because this payload carries no type
                // field for the icon.
                body["icon_url"] = $"data:image/png;base64,{Convert.ToBase64String(item.IconPng)}";
            }

            // Optional text fields are added only when they hold non-whitespace text, and the
            // license only when its id is non-empty.
            if (!string.IsNullOrWhiteSpace(item.AttributionText))
            {
                body["attribution_text"] = item.AttributionText;
            }

            if (!string.IsNullOrEmpty(item.LicenseId))
            {
                body["license_id"] = item.LicenseId;
            }

            if (!string.IsNullOrWhiteSpace(item.Notes))
            {
                body["notes"] = item.Notes;
            }

            var result = await _apiClient.PostAsync<RegistryItemDto>("/v1/items", body);
            if (!result.IsSuccess)
            {
                return Result<RegistryItemDto>.Fail(result.Error, result.StatusCode, result.ServerMessage);
            }

            // A success without a non-empty id counts as failure, so an Ok result always holds an
            // item with an id.
            if (string.IsNullOrEmpty(result.Value?.id))
            {
                return Result<RegistryItemDto>.Fail(
                    $"The registry didn't return the new item '{item.Name}'.");
            }

            return Result<RegistryItemDto>.Ok(result.Value);
        }

        /// <summary>
        /// Binds the item to its asset folder — a link call with an empty body.
        /// </summary>
        public async Task<Result<bool>> AssignAssetFolderAsync(string itemId, string assetFolderId)
        {
            // Both ids are escaped into the route. The empty dictionary is the request body,
            // because the link lives entirely in the URL.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(assetFolderId))
            {
                return Result<bool>.Fail("An item and a folder are required.");
            }

            var result = await _apiClient.PutAsync<RegistryItemDto>(
                $"/v1/items/{Uri.EscapeDataString(itemId)}/asset-folder/{Uri.EscapeDataString(assetFolderId)}",
                new Dictionary<string, object>());
            return result.IsSuccess
                ? Result<bool>.Ok(true)
                : Result<bool>.Fail(result.Error, result.StatusCode, result.ServerMessage);
        }

        /// <summary>
        /// Registers an asset folder with its path, DVC content hash and S3 key.
        /// </summary>
        public async Task<Result<AssetFolderDto>> RegisterAssetFolderAsync(NewAssetFolderDto folder)
        {
            // A null folder makes folder?.Path null, which fails the first test. The ||
            // short-circuits, so folder.ContentHash is never read on a null folder.
            if (string.IsNullOrWhiteSpace(folder?.Path) || string.IsNullOrEmpty(folder.ContentHash)
                                                        || string.IsNullOrEmpty(folder.S3Key))
            {
                return Result<AssetFolderDto>.Fail("A folder needs its path, DVC hash and S3 key.");
            }

            var body = new Dictionary<string, object>
            {
                ["path"] = folder.Path,
                ["content_hash"] = folder.ContentHash,
                ["s3_key"] = folder.S3Key
            };
            // meta is sent only for a positive count. For example, FileCount 12 adds
            // {"meta":{"nfiles":12}}, while 0 or a negative count omits meta.
            if (folder.FileCount > 0)
            {
                body["meta"] = new Dictionary<string, object> { ["nfiles"] = folder.FileCount };
            }

            var result = await _apiClient.PostAsync<AssetFolderDto>("/v1/asset-folders", body);
            if (!result.IsSuccess)
            {
                return Result<AssetFolderDto>.Fail(result.Error, result.StatusCode, result.ServerMessage);
            }

            // As with item creation, the folder is only returned when the registry supplies a
            // non-empty id.
            if (string.IsNullOrEmpty(result.Value?.id))
            {
                return Result<AssetFolderDto>.Fail($"The registry didn't return the folder '{folder.Path}'.");
            }

            return Result<AssetFolderDto>.Ok(result.Value);
        }

        public async Task<Result<IReadOnlyList<RegistryLicenseDto>>> ListLicensesAsync()
        {
            // Licenses use the smaller CatalogPageSize window, and a null payload becomes an empty
            // list.
            var result = await _apiClient.GetAsync<RegistryLicenseDto[]>(
                $"/v1/licenses?_start=0&_end={CatalogPageSize}");
            return result.IsSuccess
                ? Result<IReadOnlyList<RegistryLicenseDto>>.Ok(result.Value ?? Array.Empty<RegistryLicenseDto>())
                : Result<IReadOnlyList<RegistryLicenseDto>>.Fail(result.Error, result.StatusCode);
        }

        public async Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetItemWorkflowFlagsAsync(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<IReadOnlyList<WorkflowFlagDto>>.Fail("itemId is required.");
            }

            // Reads the item through the private ItemReadDto, which takes only notes and
            // workflow_flags from the response.
            var result = await _apiClient.GetAsync<ItemReadDto>($"/v1/items/{itemId}");
            if (!result.IsSuccess)
            {
                return Result<IReadOnlyList<WorkflowFlagDto>>.Fail(result.Error);
            }

            // A missing body or a missing flags array gives an empty list, not a failure.
            return Result<IReadOnlyList<WorkflowFlagDto>>.Ok(
                result.Value?.workflow_flags ?? Array.Empty<WorkflowFlagDto>());
        }

        public async Task<Result<bool>> SetItemWorkflowFlagsAsync(string itemId,
            IReadOnlyList<int> flagIds)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return Result<bool>.Fail("itemId is required.");
            }

            // The list replaces the item's whole flag set. A null list is sent as an empty array,
            // so it clears all flags rather than leaving them unchanged.
            var body = new Dictionary<string, object> { ["workflow_flags"] = flagIds ?? Array.Empty<int>() };
            var result = await _apiClient.PatchAsync<ItemReadDto>($"/v1/items/{itemId}", body);
            return result.IsSuccess ? Result<bool>.Ok(true) : Result<bool>.Fail(result.Error);
        }

        /// <summary>
        /// Minimal read model, private to this class and used by the notes and workflow-flag
        /// methods and as the discarded response type of some patches.
        /// </summary>
        private sealed class ItemReadDto
        {
            public string notes { get; set; }
            public WorkflowFlagDto[] workflow_flags { get; set; }
        }
    }
}
