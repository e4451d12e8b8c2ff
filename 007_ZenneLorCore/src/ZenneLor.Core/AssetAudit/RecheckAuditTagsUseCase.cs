using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.AssetAudit;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

/// <summary>
/// Re-checks the workflow tags the asset checks decide, instead of waiting for the next audit run:
/// an item whose icon fits now comes off Thumbnail, and a background comes off Texture Over 1024.
/// Nothing is written here; the outcome goes to review.
///
/// Only items that already carry one of the tags are looked at. A tag is never put on: the only
/// tag that changes on arrival is the pending tag an item gets once none of its audit tags are
/// left. Items with a cleared asset are left alone: a clear is a deliberate verdict.
/// </summary>
public sealed class RecheckAuditTagsUseCase
{
    private readonly IItemAdminRepository _itemAdminRepository;
    private readonly IAssetInspector _assetInspector;
    private readonly AuditTagRecheckStore _store;
    private readonly SessionStore _sessionStore;
    private readonly ILogger _logger;

    public RecheckAuditTagsUseCase(
        IItemAdminRepository itemAdminRepository,
        IAssetInspector assetInspector,
        AuditTagRecheckStore store,
        SessionStore sessionStore,
        ILogger logger)
    {
        _itemAdminRepository = itemAdminRepository;
        _assetInspector = assetInspector;
        _store = store;
        _sessionStore = sessionStore;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(CancellationToken cancellationToken)
    {
        if (!_sessionStore.IsAdmin)
        {
            return Result<bool>.Fail(Localizable.Text("The asset audit is for admins only."));
        }

        if (_store.IsBusy || _store.Phase == AuditTagRecheckPhase.Reviewing)
        {
            return Result<bool>.Ok(false);
        }

        _store.BeginChecking();
        try
        {
            return await RecheckAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError($"[AuditTags] Stopped by an error: {ex}");
            _store.Stop(Localizable.Text("The re-check stopped because of an error. See the log for details."));
            return Result<bool>.Fail(ex.Message);
        }
    }

    private async Task<Result<bool>> RecheckAsync(CancellationToken cancellationToken)
    {
        var catalog = await _itemAdminRepository.GetWorkflowFlagCatalogAsync();
        if (!catalog.IsSuccess)
        {
            return Stop(Localizable.Text("Couldn't load the registry's workflow tags."), catalog.Error);
        }

        var thumbnailTag = RunAssetAuditUseCase.Match(catalog.Value!, AuditFlag.Thumbnail);
        var textureTag = RunAssetAuditUseCase.Match(catalog.Value!, AuditFlag.TextureSize);
        var checkedTags = new[] { thumbnailTag, textureTag }.Where(entry => entry is not null).ToList()!;
        if (checkedTags.Count == 0)
        {
            return Stop(Localizable.Text("The registry has neither a thumbnail tag nor a texture size tag."));
        }

        var pendingTag = RunAssetAuditUseCase.Match(catalog.Value!, AuditFlag.AuditPending);
        var auditTagIds = new HashSet<int>(
            AuditFlags.All
                .Where(flag => flag != AuditFlag.None)!
                .Select(flag => RunAssetAuditUseCase.Match(catalog.Value!, flag))
                .Where(entry => entry is not null)
                .Select(entry => entry!.id));

        var items = await _itemAdminRepository.ListItemsAsync();
        if (!items.IsSuccess)
        {
            return Stop(Localizable.Text("Couldn't load the registry's items."), items.Error);
        }

        var candidates = items.Value!
            .Where(item => item is not null && checkedTags.Any(tag => HasTag(item.workflow_flags, tag)))
            .ToList();
        var skippedCleared = candidates.Count(item => RunAssetAuditUseCase.HasCode(item.workflow_flags, AuditFlags.ClearedCode));
        var toCheck = candidates
            .Where(item => !RunAssetAuditUseCase.HasCode(item.workflow_flags, AuditFlags.ClearedCode))
            .OrderBy(item => item.name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _logger.Log($"[AuditTags] Re-checking {string.Join(" and ", checkedTags.Select(tag => tag.code))} on {toCheck.Count} items.");

        var rechecked = new List<RecheckedItem>();
        for (var index = 0; index < toCheck.Count; index++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _store.Stop(null);
                return Result<bool>.Ok(false);
            }

            var item = toCheck[index];
            _store.SetProgress(index, toCheck.Count, item.name);
            var tags = new List<RecheckedTag>();
            if (thumbnailTag is not null && HasTag(item.workflow_flags, thumbnailTag))
            {
                var icon = string.IsNullOrWhiteSpace(item.icon_url)
                    ? null
                    : await _assetInspector.MeasureImageAsync(item.icon_url!);
                tags.Add(RecheckThumbnail(item, icon, thumbnailTag));
            }

            if (textureTag is not null && HasTag(item.workflow_flags, textureTag) && AssetAuditRules.IsBackground(item.slots))
            {
                tags.Add(new RecheckedTag(textureTag, comesOff: true, "a background"));
            }

            if (tags.Count == 0)
            {
                continue;
            }

            var removed = tags.Where(tag => tag.ComesOff).Select(tag => tag.Tag.id).ToList();
            var getsPending = removed.Count > 0 && GetsPending(item.workflow_flags, removed, pendingTag, auditTagIds);
            rechecked.Add(new RecheckedItem(item.id, item.name, tags, getsPending));
        }

        _logger.Log($"[AuditTags] Tags come off {rechecked.Count(item => item.Changes)} of {rechecked.Count} items.");
        _store.BeginReview(thumbnailTag, textureTag, pendingTag, auditTagIds, skippedCleared, rechecked);
        return Result<bool>.Ok(true);
    }

    /// <summary>
    /// Whether an item gets the pending tag once the removed tags come off: only when none of the
    /// tags left is the pending tag itself or another audit tag. Tags the app doesn't know stay
    /// where they are and don't stand in the way.
    /// </summary>
    public static bool GetsPending(
        IEnumerable<WorkflowFlagDto>? flags,
        IReadOnlyCollection<int> removed,
        WorkflowFlagDto? pendingTag,
        IReadOnlyCollection<int> auditTagIds)
    {
        if (pendingTag is null)
        {
            return false;
        }

        return (flags ?? Enumerable.Empty<WorkflowFlagDto>())
            .Where(entry => entry is not null && (removed is null || !removed.Contains(entry.id)))
            .All(entry => entry.id != pendingTag.id && (auditTagIds == null || !auditTagIds.Contains(entry.id)));
    }

    /// <summary>
    /// Whether the thumbnail tag still belongs: it comes off when the icon shows no thumbnail issue.
    /// An icon that couldn't be measured keeps its tag.
    /// </summary>
    private static RecheckedTag RecheckThumbnail(RegistryItemDto item, Result<ImageSizeDto>? icon, WorkflowFlagDto tag)
    {
        var issue = AssetAuditRules.ThumbnailIssueOf(item.icon_url, icon);
        if (issue is not null)
        {
            return new RecheckedTag(tag, comesOff: false, issue.Detail);
        }

        if (icon is null || !icon.IsSuccess)
        {
            return new RecheckedTag(tag, comesOff: false, $"its icon couldn't be checked: {icon?.Error}");
        }

        return new RecheckedTag(tag, comesOff: true, $"{icon.Value!.Width}x{icon.Value.Height}");
    }

    private static bool HasTag(IEnumerable<WorkflowFlagDto>? flags, WorkflowFlagDto tag) =>
        flags is not null && flags.Any(entry => entry is not null && entry.id == tag.id);

    private Result<bool> Stop(string message, string? error = null)
    {
        _logger.LogWarning($"[AuditTags] {message} {error}");
        _store.Stop(message);
        return Result<bool>.Fail(message);
    }
}
