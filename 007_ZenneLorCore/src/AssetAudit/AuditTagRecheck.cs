using System;
using System.Collections.Generic;
using System.Linq;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

public enum AuditTagRecheckPhase
{
    Idle,
    Checking,
    Reviewing,
    Writing,
    Done,
    Stopped
}

/// <summary>
/// What one checked tag makes of an item: the tag comes off when the item now passes, and stays
/// when it still fails.
/// </summary>
public sealed class RecheckedTag
{
    public WorkflowFlagDto Tag { get; }

    /// <summary>True when the tag comes off: the item now passes what it failed.</summary>
    public bool ComesOff { get; }

    /// <summary>
    /// What the outcome is about: the icon's size, the thumbnail issue found, why the icon couldn't
    /// be checked, or that the item is a background.
    /// </summary>
    public string Detail { get; }

    public RecheckedTag(WorkflowFlagDto tag, bool comesOff, string detail)
    {
        Tag = tag;
        ComesOff = comesOff;
        Detail = detail;
    }
}

/// <summary>
/// One registry item the re-check looked at: which of its checked tags comes off, and whether it
/// gets the pending tag.
/// </summary>
public sealed class RecheckedItem
{
    public string ItemId { get; }
    public string Name { get; }
    public IReadOnlyList<RecheckedTag> Tags { get; }
    public bool GetsPending { get; }
    public IReadOnlyList<string> Removed { get; }

    /// <summary>True when <see cref="GetsPending"/> actually puts the pending tag on the item.</summary>
    public bool PendingAdded { get; }
    public string? WriteNote { get; }

    /// <summary>True when any of the item's tags comes off.</summary>
    public bool Changes => System.Linq.Enumerable.Any(Tags, tag => tag.ComesOff);

    public RecheckedItem(string itemId, string name, IReadOnlyList<RecheckedTag> tags, bool getsPending)
        : this(itemId, name, tags, getsPending, Array.Empty<string>(), false, null)
    {
    }

    private RecheckedItem(
        string itemId,
        string name,
        IReadOnlyList<RecheckedTag> tags,
        bool getsPending,
        IReadOnlyList<string> removed,
        bool pendingAdded,
        string? writeNote)
    {
        ItemId = itemId;
        Name = name;
        Tags = tags ?? Array.Empty<RecheckedTag>();
        GetsPending = getsPending;
        Removed = removed ?? Array.Empty<string>();
        PendingAdded = pendingAdded;
        WriteNote = writeNote;
    }

    /// <summary>The item with what writing to it resolved: the tags it lost, and the pending tag.</summary>
    public RecheckedItem WithWrite(IReadOnlyList<string> removed, bool pendingAdded, string? writeNote) =>
        new(ItemId, Name, Tags, GetsPending, removed, pendingAdded, writeNote);
}
public sealed class AuditTagRecheckStore
{
    public event Action? Changed;

    public AuditTagRecheckPhase Phase { get; private set; }
    public bool IsBusy => Phase is AuditTagRecheckPhase.Checking or AuditTagRecheckPhase.Writing;

    public int Completed { get; private set; }
    public int Total { get; private set; }
    public string? CurrentItem { get; private set; }
    public string? Error { get; private set; }

    public WorkflowFlagDto? ThumbnailTag { get; private set; }
    public WorkflowFlagDto? TextureTag { get; private set; }

    /// <summary>The tags the checks bring fresh: the thumbnail tag, then the texture size tag.</summary>
    public IReadOnlyList<WorkflowFlagDto> CheckedTags => new[] { ThumbnailTag, TextureTag }.Where(tag => tag is not null).ToList()!;

    public WorkflowFlagDto? PendingTag { get; private set; }
    public IReadOnlyCollection<int> AuditTagIds { get; private set; } = Array.Empty<int>();

    /// <summary>Items with a cleared asset, which a re-check leaves alone.</summary>
    public int SkippedCleared { get; private set; }

    public IReadOnlyList<RecheckedItem> Items { get; private set; } = Array.Empty<RecheckedItem>();

    internal void BeginChecking()
    {
        Phase = AuditTagRecheckPhase.Checking;
        Completed = 0;
        Total = 0;
        CurrentItem = null;
        Error = null;
        ThumbnailTag = null;
        TextureTag = null;
        PendingTag = null;
        AuditTagIds = Array.Empty<int>();
        SkippedCleared = 0;
        Items = Array.Empty<RecheckedItem>();
        Changed?.Invoke();
    }

    internal void SetProgress(int completed, int total, string? currentItem)
    {
        Completed = completed;
        Total = total;
        CurrentItem = currentItem;
        Changed?.Invoke();
    }

    internal void BeginReview(
        WorkflowFlagDto? thumbnailTag,
        WorkflowFlagDto? textureTag,
        WorkflowFlagDto? pendingTag,
        IReadOnlyCollection<int> auditTagIds,
        int skippedCleared,
        IReadOnlyList<RecheckedItem> items)
    {
        Phase = AuditTagRecheckPhase.Reviewing;
        CurrentItem = null;
        ThumbnailTag = thumbnailTag;
        TextureTag = textureTag;
        PendingTag = pendingTag;
        AuditTagIds = auditTagIds ?? Array.Empty<int>();
        SkippedCleared = skippedCleared;
        Items = items ?? Array.Empty<RecheckedItem>();
        Changed?.Invoke();
    }

    internal void BeginWriting(int total)
    {
        Phase = AuditTagRecheckPhase.Writing;
        Completed = 0;
        Total = total;
        CurrentItem = null;
        Changed?.Invoke();
    }

    internal void Finish(IReadOnlyList<RecheckedItem> items)
    {
        Phase = AuditTagRecheckPhase.Done;
        CurrentItem = null;
        Items = items ?? Array.Empty<RecheckedItem>();
        Changed?.Invoke();
    }

    internal void Reset()
    {
        Phase = AuditTagRecheckPhase.Idle;
        CurrentItem = null;
        Changed?.Invoke();
    }

    internal void Stop(string? error, IReadOnlyList<RecheckedItem>? items = null)
    {
        Phase = AuditTagRecheckPhase.Stopped;
        CurrentItem = null;
        Error = error;
        if (items is not null)
        {
            Items = items;
        }

        Changed?.Invoke();
    }
}
