using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.PostEffects;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Equipment;
using VelvoVo.ZenneLor.Core.Files;
using VelvoVo.ZenneLor.Core.Inventory;
using VelvoVo.ZenneLor.Core.PostEffects;
using VelvoVo.ZenneLor.Core.Scenes;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Applies a saved outfit to the player's avatar.
    ///
    /// Two phases. STAGE loads every item for its slot without placing it, so
    /// several items can be loaded side by side. SWAP then clears the whole
    /// category, places the staged set, applies each item's saved adjustments and
    /// switches each mount on with a single SetActive: the avatar always wears a
    /// complete outfit, never an item mounted over its default.
    ///
    /// A second request stages at once but waits for the previous swap before
    /// swapping, so the avatar never passes through a state holding parts of two
    /// outfits.
    /// </summary>
    public sealed class LoadOutfitUseCase
    {
        // A staged item awaiting the SWAP phase, still detached.
        private sealed class StagedItem
        {
            public readonly StagedMount Mount;
            public readonly string ItemId;
            public readonly SavedAdjustmentsDto Adjustments;

            public StagedItem(StagedMount mount, string itemId, SavedAdjustmentsDto adjustments)
            {
                Mount = mount;
                ItemId = itemId;
                Adjustments = adjustments;
            }
        }

        private readonly IGearMounter _mounter;
        private readonly EquipmentStore _store;
        private readonly GearLoadStore _gearLoadStore;
        private readonly InventoryStore _inventory;
        private readonly UserContentStore _userContent;
        private readonly LoadInventoryUseCase _loadInventory;
        private readonly LoadUserContentUseCase _loadUserContent;
        private readonly PostEffectsStore _postEffects;
        private readonly IPostEffectsService _postEffectsService;
        private readonly DraftStore _draftStore;
        private readonly BuilderSelectionStore _builderSelection;
        private readonly ILogger _logger;

        // Chains each load's SWAP after the previous one; CompletedTask until one runs.
        private Task _lastSwap = Task.CompletedTask;

        public LoadOutfitUseCase(
            IGearMounter mounter, EquipmentStore store, GearLoadStore gearLoadStore,
            InventoryStore inventory, UserContentStore userContent,
            LoadInventoryUseCase loadInventory, LoadUserContentUseCase loadUserContent,
            PostEffectsStore postEffects, IPostEffectsService postEffectsService,
            DraftStore draftStore, BuilderSelectionStore builderSelection, ILogger logger)
        {
            _mounter = mounter;
            _store = store;
            _gearLoadStore = gearLoadStore;
            _inventory = inventory;
            _userContent = userContent;
            _loadInventory = loadInventory;
            _loadUserContent = loadUserContent;
            _postEffects = postEffects;
            _postEffectsService = postEffectsService;
            _draftStore = draftStore;
            _builderSelection = builderSelection;
            _logger = logger;
        }

        public async Task<Result<bool>> ExecuteAsync(EquippableGroupDto outfit)
        {
            if (outfit == null)
            {
                return Result<bool>.Fail("outfit is required.");
            }

            Task previousSwap = _lastSwap;
            TaskCompletionSource<bool> swapped = new TaskCompletionSource<bool>();
            _lastSwap = swapped.Task;

            int loadTicket = _gearLoadStore.Begin(outfit.name);
            try
            {
                SlotAspect category = OutfitContentReader.SavedCategory(outfit);
                _logger.Log($"[LoadOutfit] Loading '{outfit.name}' as {category} ...");

                // Stage first — independent of the in-flight swap, so it overlaps the
                // outfit ahead of this one staging too.
                Result<IReadOnlyList<StagedItem>> staged = await StageItemsAsync(outfit);

                await previousSwap;

                if (!staged.IsSuccess)
                {
                    return Result<bool>.Fail(staged.Error);
                }

                Swap(outfit, category, staged.Value);

                _logger.Log($"[LoadOutfit] '{outfit.name}' loaded.");
                return Result<bool>.Ok(true);
            }
            finally
            {
                _gearLoadStore.End(loadTicket);
                swapped.SetResult(true);
            }
        }

        // --- Stage -------------------------------------------------------------

        private async Task<Result<IReadOnlyList<StagedItem>>> StageItemsAsync(EquippableGroupDto outfit)
        {
            Result<bool> loaded = await _loadInventory.EnsureLoadedAsync();
            if (!loaded.IsSuccess)
            {
                return Result<IReadOnlyList<StagedItem>>.Fail(
                    $"The inventory could not be loaded: {loaded.Error}");
            }
            await _loadUserContent.EnsureLoadedAsync();

            List<Task<StagedItem>> tasks = new List<Task<StagedItem>>();
            if (outfit.saved_auras != null)
            {
                foreach (KeyValuePair<string, List<EquippableDto>> entry in outfit.saved_auras)
                {
                    string slotKey = entry.Key;
                    if (OutfitKeys.IsReserved(slotKey) || string.IsNullOrEmpty(slotKey) || entry.Value == null)
                    {
                        continue;
                    }

                    foreach (EquippableDto equippable in entry.Value)
                    {
                        tasks.Add(StageOneAsync(slotKey, equippable));
                    }
                }
            }

            StagedItem[] results = await Task.WhenAll(tasks);
            List<StagedItem> items = new List<StagedItem>(results.Length);
            foreach (StagedItem item in results)
            {
                if (item != null)
                {
                    items.Add(item);
                }
            }

            return Result<IReadOnlyList<StagedItem>>.Ok(items);
        }

        // --- Swap --------------------------------------------------------------

        private void Swap(EquippableGroupDto outfit, SlotAspect category, IReadOnlyList<StagedItem> items)
        {
            // Clear only this category's own slots and components — never the whole
            // avatar — so loading an outfit leaves every other category as worn.
            foreach (Slot ownedSlot in SlotRegistry.SlotsFor(category))
            {
                ClearSlot(SlotRegistry.Kebab(ownedSlot));
            }

            foreach (SlotAspect ownedComponent in SlotRegistry.ComponentsOf(category))
            {
                _builderSelection.ClearAspect(ownedComponent);
            }

            // Place each item at the next vacant sub-slot of its own slot, so several
            // saved items sharing one slot all come out equipped rather than each
            // overwriting the last.
            Dictionary<string, int> nextVacant = new Dictionary<string, int>();
            for (int i = 0; i < items.Count; i++)
            {
                StagedItem item = items[i];
                string slotKey = item.Mount.SlotKey;

                nextVacant.TryGetValue(slotKey, out int subslotIndex);
                if (Place(item, subslotIndex))
                {
                    nextVacant[slotKey] = subslotIndex + 1;
                }
            }

            // Post-fx is outfit-global, but it is applied only when the loaded
            // outfit's category owns the post-effects component.
            if (OwnsPostFx(category))
            {
                ApplyPostEffects(OutfitContentReader.PostFx(outfit));
            }

            // The builder now matches what is staged: loading an outfit is not a
            // change to reconcile, so it must not raise the dirty banner.
            _draftStore.ClearDirty();
        }

        /// <summary>True when this category is the one that owns the post-fx outfit.</summary>
        private static bool OwnsPostFx(SlotAspect category)
        {
            foreach (SlotAspect owned in SlotRegistry.ComponentsOf(category))
            {
                if (owned == SlotAspect.PostFX)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the saved post-fx, or the four component defaults when the
        /// outfit carries none. Components are independent: the absent ones reset
        /// while the present ones load, so a colour-only outfit leaves bloom,
        /// distortion, and vignette at defaults rather than as worn last.
        /// </summary>
        private void ApplyPostEffects(PostFxSettingsDto settings)
        {
            if (settings == null)
            {
                _logger.LogWarning("[LoadOutfit] Outfit carries no post-fx settings — resetting effects to defaults.");
            }

            ColorAdjustmentsState color = settings?.color ?? ColorAdjustmentsState.Default;
            BloomState bloom = settings?.bloom ?? BloomState.Default;
            DistortionState distortion = settings?.distortion ?? DistortionState.Default;
            VignetteState vignette = settings?.vignette ?? VignetteState.Default;

            _logger.Log(
                $"[LoadOutfit] Post-fx → color.intensity={color.Intensity}, bloom.intensity={bloom.Intensity}, " +
                $"distortion.intensity={distortion.Intensity}, vignette.intensity={vignette.Intensity}");

            _postEffects.SetColor(color);
            _postEffectsService.ApplyColorAdjustments(color);

            _postEffects.SetBloom(bloom);
            _postEffectsService.ApplyBloom(bloom);

            _postEffects.SetDistortion(distortion);
            _postEffectsService.ApplyDistortion(distortion);

            _postEffects.SetVignette(vignette);
            _postEffectsService.ApplyVignette(vignette);
        }

        /// <summary>
        /// Unmounts and forgets every sub-slot of one slot. Walks from the top so
        /// RemoveAt never shifts an index still to be cleared.
        /// </summary>
        private void ClearSlot(string slotKey)
        {
            for (int i = _store.GetEquipped(slotKey).Count - 1; i >= 0; i--)
            {
                _mounter.UnmountAt(slotKey, i);
                _store.RemoveAt(slotKey, i);
            }
        }

        private async Task<StagedItem> StageOneAsync(string slotKey, EquippableDto equippable)
        {
            string itemId = equippable?.item_id;
            InventoryItemDto item = FindInventoryItem(itemId);
            if (item == null)
            {
                _logger.Log($"[LoadOutfit] Item '{itemId}' in slot '{slotKey}' is not in the inventory; dropping it.");
                return null;
            }

            Result<StagedMount> staged;

            if (item.is_local_upload)
            {
                staged = await EquipUploadedItemUseCase.StageAsync(_mounter, slotKey, item);

                if (!staged.IsSuccess)
                {
                    _logger.LogWarning($"[LoadOutfit] Local upload load failed for '{item.id}': {staged.Error}");
                    return null;
                }

                return new StagedItem(staged.Value, item.id, equippable.adjustments);
            }

            if (item.assetbundles == null || item.assetbundles.Length == 0)
            {
                _logger.LogWarning($"[LoadOutfit] Item '{item.id}' has no asset bundles; skipping.");
                return null;
            }

            InventoryAssetBundleDto bundle = item.assetbundles[0];
            if (string.IsNullOrEmpty(bundle.id))
            {
                _logger.LogWarning($"[LoadOutfit] Item '{item.id}' bundle is missing an id; skipping.");
                return null;
            }
            if (!bundle.requires_grant && string.IsNullOrEmpty(bundle.url))
            {
                _logger.LogWarning($"[LoadOutfit] Item '{item.id}' unencrypted bundle is missing a url; skipping.");
                return null;
            }

            BundleRef bundleRef = new BundleRef(bundle.id, bundle.url, bundle.content_hash, bundle.requires_grant);

            TransformOverride? transformOverride = BundleTransformOverride.From(bundle);

            staged = await _mounter.StageAsync(
                slotKey, bundleRef, bundle.color_overrides, transformOverride);
            if (!staged.IsSuccess)
            {
                _logger.LogWarning($"[LoadOutfit] Load failed for '{item.id}' → '{slotKey}': {staged.Error}");
                return null;
            }

            return new StagedItem(staged.Value, item.id, equippable.adjustments);
        }

        private bool Place(StagedItem item, int subslotIndex)
        {
            string slotKey = item.Mount.SlotKey;

            Result<bool> placed = _mounter.PlaceStaged(item.Mount, subslotIndex);
            if (!placed.IsSuccess)
            {
                _logger.LogWarning(
                    $"[LoadOutfit] Could not place '{item.ItemId}' → '{slotKey}'[{subslotIndex}]: {placed.Error}");
                return false;
            }

            _store.SetAt(slotKey, subslotIndex, item.ItemId);
            ApplyAdjustments(slotKey, subslotIndex, item.Adjustments);
            // Active last: a deactivated child does not run Start(), so it must not be
            // switched on before its transform is set — it would render one frame at
            // origin and then jump.
            _mounter.SetMountActive(slotKey, subslotIndex, true);
            _logger.Log($"[LoadOutfit] Equipped '{item.ItemId}' → '{slotKey}'[{subslotIndex}].");
            return true;
        }

        // --- Lookup & maths ----------------------------------------------------

        private InventoryItemDto FindInventoryItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return null;
            }

            foreach (InventoryItemDto userUpload in _userContent.Items)
            {
                if (userUpload.id == itemId)
                {
                    return userUpload;
                }
            }

            foreach (InventoryItemDto catalogItem in _inventory.Items)
            {
                if (catalogItem.id == itemId)
                {
                    return catalogItem;
                }
            }

            return null;
        }

        private void ApplyAdjustments(string slotKey, int subslotIndex, SavedAdjustmentsDto adjustments)
        {
            if (adjustments == null)
            {
                return;
            }

            TransformDelta delta = BuildDelta(adjustments);
            _store.SetTransform(slotKey, subslotIndex, delta);
            _mounter.ApplyTransform(slotKey, subslotIndex, delta);

            ApplyColors(slotKey, subslotIndex, adjustments.colors);

            HairOccluderSettingsDto hairOccluder = HairOccluderSettings.FromSaved(adjustments.hairOccluder);
            if (hairOccluder != null)
            {
                _store.SetHairOccluder(slotKey, subslotIndex, hairOccluder);
                _mounter.ApplyHairOccluder(slotKey, subslotIndex, hairOccluder);
            }
        }

        private void ApplyColors(string slotKey, int subslotIndex, List<float[]> colors)
        {
            if (colors == null)
            {
                return;
            }

            for (int i = 0; i < colors.Count; i++)
            {
                float[] c = colors[i];
                if (c == null || c.Length < 4)
                {
                    continue;
                }

                Rgba rgba = new Rgba(c[0], c[1], c[2], c[3]);
                _store.SetColor(slotKey, subslotIndex, i, rgba);
                _mounter.ApplyColor(slotKey, subslotIndex, i, rgba);
            }
        }

        /// <summary>
        /// Reconstructs the editor's internal delta from the saved wire shape.
        /// </summary>
        private static TransformDelta BuildDelta(SavedAdjustmentsDto adj)
        {
            AxisVec3 position = new AxisVec3(
                MetersToPercent(adj.xPos), MetersToPercent(adj.yPos), MetersToPercent(adj.zPos));

            AxisVec3 rotation = new AxisVec3(adj.xRot, adj.yRot, adj.zRot);

            AxisVec3 scale = new AxisVec3(adj.xScale, adj.yScale, adj.zScale);

            AxisVec3 shoulders = new AxisVec3(
                MetersToPercent(adj.xShoulders), MetersToPercent(adj.yShoulders), MetersToPercent(adj.zShoulders));

            return new TransformDelta(position, rotation, scale, shoulders);
        }

        private static float MetersToPercent(float meters)
        {
            return meters / TransformDelta.MaxPositionOffsetMeters * 100f;
        }
    }
}
