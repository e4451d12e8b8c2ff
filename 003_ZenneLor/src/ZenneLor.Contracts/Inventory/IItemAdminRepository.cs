using System.Collections.Generic;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Inventory
{
    public interface IItemAdminRepository
    {
        /// <summary>
        /// Publish/unpublish an item.
        /// </summary>
        Task<Result<bool>> UpdateItemAsync(string itemId, bool isPublished);

        /// <summary>
        /// Name/description edit.
        /// </summary>
        Task<Result<bool>> UpdateItemDetailsAsync(string itemId, string name, string description);

        /// <summary>
        /// Append one timestamped note — POST /items/{id}/notes.
        /// The server prepends the timestamp, so existing notes are never rewritten.
        /// </summary>
        Task<Result<bool>> AppendNoteAsync(string itemId, string note);

        /// <summary>
        /// GET /workflow-flags — the admin's flag catalog.
        /// </summary>
        Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetWorkflowFlagCatalogAsync();

        /// <summary>
        /// GET /items/{uuid}/workflow-flags — flags already set on one item.
        /// </summary>
        Task<Result<IReadOnlyList<WorkflowFlagDto>>> GetItemWorkflowFlagsAsync(string itemId);

        /// <summary>
        /// PATCH /items/{uuid}/workflow-flags — the whole desired set as flag ids.
        /// </summary>
        Task<Result<bool>> SetItemWorkflowFlagsAsync(string itemId, IReadOnlyList<int> flagIds);
    }
}
