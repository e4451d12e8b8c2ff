using VelvoVo.ZenneLor.UI.Screens.Campaign;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Two-phase hand-off of the campaign + epoch being edited from the Campaign screen
    /// into the builder, and the epoch's theft-target id out again at save time. Same
    /// shape as <see cref="PasswordResetIntent"/>: request → navigate → consumed once.
    /// </summary>
    public sealed class CampaignBuildSession
    {
        private CampaignSelection _returnSelection;

        /// <summary>True while the builder was entered from the Campaign screen.</summary>
        public bool Active { get; private set; }
        public string CampaignId { get; private set; }
        public string CampaignName { get; private set; }
        public CampaignBuildKind Kind { get; private set; }
        public bool IsNew { get; private set; }
        /// <summary>The epoch's theft-target id; null for a new epoch (minted on save).</summary>
        public string TargetId { get; private set; }
        public string TargetName { get; private set; }
        /// <summary>The encounter's id in edit-item mode; null for a whole-encounter flow.</summary>
        public string EncounterId { get; private set; }
        public string EncounterName { get; private set; }

        /// <summary>True when the builder edits one encounter's item, not the whole encounter.</summary>
        public bool EditsEncounterItem => Active && !IsNew && !string.IsNullOrEmpty(EncounterId);

        public void Begin(
            string campaignId,
            string campaignName,
            CampaignBuildKind kind,
            string targetId,
            string targetName,
            string encounterId = null,
            string encounterName = null,
            CampaignSelection returnTo = null)
        {
            Active = true;
            CampaignId = campaignId;
            CampaignName = campaignName;
            Kind = kind;
            TargetId = targetId;
            TargetName = targetName;
            IsNew = string.IsNullOrEmpty(targetId);
            EncounterId = encounterId;
            EncounterName = encounterName;
            _returnSelection = returnTo;
        }

        /// <summary>
        /// Hands the return selection over once — the Campaign screen restores it so the
        /// expanded epoch with its tile and items panel reopens after an edit.
        /// </summary>
        public CampaignSelection ConsumeReturn()
        {
            var consumed = _returnSelection;
            _returnSelection = null;
            return consumed;
        }

        public void End()
        {
            Active = false;
            CampaignId = null;
            CampaignName = null;
            TargetId = null;
            TargetName = null;
            IsNew = false;
            EncounterId = null;
            EncounterName = null;
        }
    }
}
