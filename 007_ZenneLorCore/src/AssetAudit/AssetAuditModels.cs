using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Inventory;
using VelvoVo.ZenneLor.Contracts.AssetAudit;

namespace VelvoVo.ZenneLor.Core.AssetAudit;

// One problem found with an item, and what it is evidence for.
public sealed class AuditIssue
{
    public AuditFlag Flag { get; }
    public string Detail { get; }

    public AuditIssue(AuditFlag flag, string detail)
    {
        Flag = flag;
        Detail = detail;
    }
}

// What the sweep concluded about one item, plus what was written on the admin's confirmation. Copied with WithWrite once the admin confirms.
public sealed class AssetAuditItemResult
{
    public string ItemId { get; }
    public string Name { get; }
    public AssetAuditOutcome Outcome { get; }
    public string Form { get; }          // Declared form, for display.
    public string PivotStatus { get; }   // Declared pivot, for display.
    public IReadOnlyList<AuditIssue> Issues { get; }
    public string Note { get; }          // Why the item was left alone.
    public IReadOnlyList<string> FlagsWritten { get; }   // What was actually written, once confirmed.
    public string WriteError { get; }

    public AssetAuditItemResult(
        string itemId,
        string name,
        AssetAuditOutcome outcome,
        string form = null,
        string pivotStatus = null,
        IReadOnlyList<AuditIssue> issues = null,
        string note = null,
        IReadOnlyList<string> flagsWritten = null,
        string writeError = null)
    {
        ItemId = itemId;
        Name = name;
        Outcome = outcome;
        Form = form;
        PivotStatus = pivotStatus;
        Issues = issues ?? Array.Empty<AuditIssue>();
        Note = note;
        FlagsWritten = flagsWritten ?? Array.Empty<string>();
        WriteError = writeError;
    }

    // The same result with what was written after the admin's confirmation.
    public AssetAuditItemResult WithWrite(IReadOnlyList<string> flagsWritten, string writeError, string note = null) =>
        new(ItemId, Name, Outcome, Form, PivotStatus, Issues, note ?? Note, flagsWritten, writeError);
}

// A tag the sweep's findings point at, and the flag it would stand for. Asked once per sweep, not once per item.
public sealed class AuditFlagProposal
{
    public AuditFlag Flag { get; }
    public int ItemCount { get; }               // How many items the sweep found for this flag.
    public WorkflowFlagDto Match { get; }       // The catalogue spelling for it, or null when the code is new for this catalogue.

    public AuditFlagProposal(AuditFlag flag, int itemCount, WorkflowFlagDto match)
    {
        Flag = flag;
        ItemCount = itemCount;
        Match = match;
    }
}

// One admin's decision on one tag: use an existing catalogue tag, create the flag's own tag, or leave the tag out.
public sealed class AuditFlagChoice
{
    public int? ExistingFlagId { get; }
    public bool CreatesFlag { get; }

    private AuditFlagChoice(int? existingFlagId, bool createsFlag)
    {
        ExistingFlagId = existingFlagId;
        CreatesFlag = createsFlag;
    }

    public static AuditFlagChoice Use(int flagId) => new(flagId, false);
    public static readonly AuditFlagChoice Create = new(null, true);
    public static readonly AuditFlagChoice Skip = new(null, false);
}
