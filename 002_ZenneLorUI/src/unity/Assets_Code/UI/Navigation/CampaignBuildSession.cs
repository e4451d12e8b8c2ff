namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// The kind of campaign outfit being built — a player deck or an encounter's enemy outfit.
    /// </summary>
    public enum CampaignBuildKind
    {
        PlayerDeck,
        EncounterDeck,
    }

    /// <summary>
    /// Transient record of an active campaign build session, set when the player enters a
    /// campaign outfit builder and cleared when they leave.
    /// </summary>
    public sealed class CampaignBuildSession
    {
        public bool Active { get; private set; }
        public string CampaignId { get; private set; }
        public string CampaignName { get; private set; }
        public CampaignBuildKind Kind { get; private set; }
        public bool IsNew { get; private set; }
        public string TargetId { get; private set; }
        public string TargetName { get; private set; }

        /// <summary>The encounter this session is building for, if any.</summary>
        public string EncounterId { get; private set; }

        public void Begin(string campaignId, string campaignName, CampaignBuildKind kind, string targetId, string targetName, string encounterId = null)
        {
            Active = true;
            CampaignId = campaignId;
            CampaignName = campaignName;
            Kind = kind;
            TargetId = targetId;
            TargetName = targetName;
            IsNew = string.IsNullOrEmpty(targetId);
            EncounterId = encounterId;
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
        }
    }
}
