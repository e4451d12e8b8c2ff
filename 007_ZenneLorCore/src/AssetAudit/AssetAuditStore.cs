using System;
using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.AssetAudit
{
    /// <summary>
    /// The audit window's state, shared by every screen that opens it: a pass running (or
    /// stopped) keeps every tab whole instead of resetting when one reopens.
    /// </summary>
    public sealed class AssetAuditStore
    {
        public event Action Changed;

        public IReadOnlyList<AssetAuditItemResult> Results { get; private set; } = Array.Empty<AssetAuditItemResult>();
        public AssetAuditPhase Phase { get; private set; }

        /// <summary>
        /// Inspecting, or writing a repair pass's resolved props to the server.
        /// </summary>
        public bool IsBusy => Phase == AssetAuditPhase.Inspecting || Phase == AssetAuditPhase.Writing;

        /// <summary>
        /// The queued proposals the report tab fills its commit panel's rows with.
        /// </summary>
        public IReadOnlyList<AuditFlagProposal> Proposals { get; private set; } = Array.Empty<AuditFlagProposal>();

        /// <summary>
        /// The server's workflow flags, the suggestion panel's source of what a flag can be set to.
        /// </summary>
        public IReadOnlyList<WorkflowFlagDto> Catalog { get; private set; } = Array.Empty<WorkflowFlagDto>();

        public int Completed { get; private set; }
        public int Total { get; private set; }
        public string CurrentItem { get; private set; }
        public string Error { get; private set; }

        internal void BeginInspecting()
        {
            Phase = AssetAuditPhase.Inspecting;
            Completed = 0;
            Total = 0;
            CurrentItem = null;
            Error = null;
            Results = Array.Empty<AssetAuditItemResult>();
            Proposals = Array.Empty<AuditFlagProposal>();
            Catalog = Array.Empty<WorkflowFlagDto>();
            Changed?.Invoke();
        }

        internal void SetProgress(int completed, int total, string currentItem)
        {
            Completed = completed;
            Total = total;
            CurrentItem = currentItem;
            Changed?.Invoke();
        }

        internal void BeginReview(
            IReadOnlyList<AssetAuditItemResult> results,
            IReadOnlyList<AuditFlagProposal> proposals,
            IReadOnlyList<WorkflowFlagDto> catalog)
        {
            Phase = AssetAuditPhase.Reviewing;
            CurrentItem = null;
            Results = results ?? Array.Empty<AssetAuditItemResult>();
            Proposals = proposals ?? Array.Empty<AuditFlagProposal>();
            Catalog = catalog ?? Array.Empty<WorkflowFlagDto>();
            Changed?.Invoke();
        }

        internal void BeginWriting(int total)
        {
            Phase = AssetAuditPhase.Writing;
            Completed = 0;
            Total = total;
            CurrentItem = null;
            Changed?.Invoke();
        }

        internal void SetResults(IReadOnlyList<AssetAuditItemResult> results)
        {
            Results = results ?? Array.Empty<AssetAuditItemResult>();
            Changed?.Invoke();
        }

        internal void Finish()
        {
            Phase = AssetAuditPhase.Done;
            CurrentItem = null;
            Proposals = Array.Empty<AuditFlagProposal>();
            Changed?.Invoke();
        }

        internal void Stop(string error)
        {
            Phase = AssetAuditPhase.Stopped;
            CurrentItem = null;
            Error = error;
            Proposals = Array.Empty<AuditFlagProposal>();
            Changed?.Invoke();
        }
    }
}
