/*
 * Tests CampaignEditUseCase and CampaignStore over an in-memory preferences fake. Edits go through
 * the use case and are read back through the store's Campaigns list, while a second store built on
 * the same preferences shows what was persisted. New campaigns and character versions are appended
 * at the end, which is why Last picks the newest.
 */
using VelvoVo.ZenneLor.Contracts.Campaign;
using VelvoVo.ZenneLor.Core.Campaign;
using Xunit;

namespace ZenneLor.Tests.Core;

public class CampaignStoreTests
{
    static (CampaignEditUseCase, CampaignStore, MemoryCampaignPreferences) Make()
    {
        var preferences = new MemoryCampaignPreferences();
        var store = new CampaignStore(preferences);
        return (new CampaignEditUseCase(store), store, preferences);
    }

    static CampaignSummaryDto Last(CampaignStore store) => store.Campaigns[store.Campaigns.Count - 1];

    [Fact]
    public void Edits_are_saved_and_a_new_store_reads_them_back()
    {
        var (edit, store, preferences) = Make();

        edit.AddCampaign("Winter");
        var campaign = Last(store);
        edit.AddEncounter(campaign.id, "Ambush");
        edit.RenameCampaign(campaign.id, "Winter Court");

        // A new store over the same preferences only sees the edits if each edit saved them, so
        // this checks persistence rather than in-memory state.
        var reloaded = new CampaignStore(preferences);
        var saved = Last(reloaded);
        Assert.Equal("Winter Court", saved.name);
        Assert.Equal("Ambush", Assert.Single(saved.encounters).name);
    }

    [Fact]
    public void Saving_a_shared_character_from_an_encounter_makes_that_encounter_its_own_version()
    {
        var (edit, store, _) = Make();
        edit.AddCampaign("C");
        var id = Last(store).id;
        edit.AddEncounter(id, "First");
        edit.AddEncounter(id, "Second");
        edit.AddCharacter(id);
        var campaign = Last(store);
        var character = Assert.Single(campaign.characters);
        // Linking the single campaign character into both encounters sets up the shared case: one
        // character referenced by two encounters.
        foreach (var encounter in campaign.encounters)
            edit.AddEncounterCharacterFromCampaign(id, encounter.id, character.id);

        var first = campaign.encounters[0];
        var versionName = CampaignStore.EncounterVersionName(character.name, "First");
        // Saving from the first encounter forks a version. It is appended as a second campaign
        // character, and only the first encounter's reference moves to it; the second encounter
        // keeps the original.
        edit.SaveCharacterForEncounter(id, first.id, character.id, versionName, null, [], []);

        campaign = Last(store);
        Assert.Equal(2, campaign.characters.Count);
        var version = campaign.characters[1];
        Assert.Equal(versionName, version.name);
        Assert.Equal(version.id, Assert.Single(campaign.encounters[0].characters).id);
        Assert.Equal(character.id, Assert.Single(campaign.encounters[1].characters).id);

        // Saved again from the same encounter, its own version is replaced in place.
        edit.SaveCharacterForEncounter(id, first.id, version.id, versionName, "icon.png", [], []);
        campaign = Last(store);
        Assert.Equal(2, campaign.characters.Count);
        Assert.Equal("icon.png", campaign.characters[1].icon_url);
    }

    [Fact]
    public void Removing_a_campaign_leaves_the_others()
    {
        var (edit, store, _) = Make();
        var before = store.Campaigns.Count;
        edit.AddCampaign("Gone");

        edit.RemoveCampaign(Last(store).id);

        Assert.Equal(before, store.Campaigns.Count);
        Assert.DoesNotContain(store.Campaigns, c => c.name == "Gone");
    }
}
