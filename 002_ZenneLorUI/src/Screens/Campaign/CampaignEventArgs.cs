/*
 * Plain immutable data holders for the campaign screen: one describes the current selection, most
 * of the others carry the ids and values for an add, edit, remove, rename, copy, notes, move or
 * details request, and CampaignViewState bundles the campaign list, selection, search text and
 * active item ids. Every property is init-only, so an instance is filled once through an object
 * initializer and not changed afterwards. None of these classes contain any logic.
 */
using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Campaign;

namespace VelvoVo.ZenneLor.UI.Screens.Campaign;

/// <summary>
/// Only Kind gets a value type default; CampaignId and ItemId stay null unless an initializer sets
/// them.
/// </summary>
public sealed class CampaignSelection
{
    public CampaignNodeKind Kind { get; init; }
    public String CampaignId { get; init; }
    public String ItemId { get; init; }
}

public sealed class CampaignAddRequest
{
    public CampaignEntity Entity { get; init; }
    public String CampaignId { get; init; }
    public String EncounterId { get; init; }
    public String ChapterId { get; init; }
    public String ParentId { get; init; }
}

public sealed class CampaignEditRequest
{
    public CampaignEntity Entity { get; init; }
    public String CampaignId { get; init; }
    public String TargetId { get; init; }
    public String TargetName { get; init; }
    public String EncounterId { get; init; }
}

public sealed class CampaignRemoveRequest
{
    public CampaignEntity Entity { get; init; }
    public String CampaignId { get; init; }
    public String EncounterId { get; init; }
    public String ParentId { get; init; }
    public String ItemId { get; init; }
    public String ItemName { get; init; }
}

public sealed class CampaignRenameRequest
{
    public CampaignEntity Entity { get; init; }
    public String CampaignId { get; init; }
    public String ItemId { get; init; }
    public String NewName { get; init; }
}

public sealed class CampaignCopyRequest
{
    public String CampaignId { get; init; }
    public String EncounterId { get; init; }
    public String Name { get; init; }
}

public sealed class CampaignNotesRequest
{
    public String CampaignId { get; init; }
    public String Notes { get; init; }
}

/// <summary>
/// Holds a node kind and id together with a chapter id and a before id; nothing here checks which
/// combination is set, so any of the strings may be null.
/// </summary>
public sealed class TreeMoveRequest
{
    public CampaignNodeKind Kind { get; init; }
    public String CampaignId { get; init; }
    public String ItemId { get; init; }
    public String ChapterId { get; init; }
    public String BeforeId { get; init; }
}

public sealed class EncounterMoveRequest
{
    public String CampaignId { get; init; }
    public String EncounterId { get; init; }
    public CampaignEntity Entity { get; init; }
    /// <summary>
    /// From and To are plain ints with no range check in this class, so the code that reads them
    /// must handle out-of-range values itself.
    /// </summary>
    public int From { get; init; }
    public int To { get; init; }
}

public sealed class EncounterDetailsRequest
{
    public String CampaignId { get; init; }
    public String EncounterId { get; init; }
    public String Name { get; init; }
    public String Description { get; init; }
    public String Notes { get; init; }
}

public sealed class ChapterDetailsRequest
{
    public String CampaignId { get; init; }
    public String ChapterId { get; init; }
    public String Name { get; init; }
    public String Description { get; init; }
    public String Notes { get; init; }
}

/// <summary>
/// Collections, Selection and SearchQuery default to empty values, so a default instance needs no
/// null checks on them; ActiveCampaignId has no default and is null until set.
/// </summary>
public sealed class CampaignViewState
{
    public IReadOnlyList<CampaignSummaryDto> Campaigns { get; init; } = Array.Empty<CampaignSummaryDto>();
    public String ActiveCampaignId { get; init; }
    public CampaignSelection Selection { get; init; } = new CampaignSelection();
    public String SearchQuery { get; init; } = String.Empty;
    public IReadOnlyCollection<String> ActiveItemIds { get; init; } = Array.Empty<String>();
}
