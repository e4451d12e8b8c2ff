using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Inventory;

namespace VelvoVo.ZenneLor.Core.Inventory
{
    /// <summary>
    /// The full workflow-tag catalog alongside the tags currently assigned
    /// to one item, as the picker needs both to render.
    /// </summary>
    public sealed class WorkflowTagsView
    {
        public IReadOnlyList<WorkflowFlagDto> Catalog { get; }
        public IReadOnlyList<WorkflowFlagDto> Current { get; }

        public WorkflowTagsView(
            IReadOnlyList<WorkflowFlagDto> catalog,
            IReadOnlyList<WorkflowFlagDto> current)
        {
            Catalog = catalog;
            Current = current;
        }
    }
}
