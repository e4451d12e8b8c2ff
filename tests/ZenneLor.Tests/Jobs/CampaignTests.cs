/*
 * Drives the Campaign screen through AppHost with the CampaignSteps helpers, each test starting
 * from a new account signed in and taken past the key gate. The screen opens on sample data such
 * as Campaign 01 with its encounters and library characters, and Campaign 02 with none of its own.
 * Outcomes are checked three ways: screen text, the campaigns JSON that SavedCampaigns reads from
 * playerprefs.json, and the objects Worn finds under the avatar's slot anchor. Rows are found by
 * label with Row, optionally scoped with within to one subtree, and their buttons are pressed with
 * ClickAction.
 */
using UnityEngine;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;
using static ZenneLor.Tests.Jobs.CampaignSteps;
using static ZenneLor.Tests.Jobs.SettingsSteps;

namespace ZenneLor.Tests.Jobs;

// Campaign (jobs 65-75), all local, reached behind the product-key gate.
public class CampaignTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    [Fact]
    public void Campaigns_are_opened_browsed_searched_and_closed()
    {
        using var app = OpenCampaign(server);
        app.WaitFor("Label \"Campaign 01\"", "Label \"Campaign 02\"");

        app.ClickText("Campaign 01");
        // Opening a campaign replaces the list, so Campaign 02 is no longer shown.
        app.WaitFor("Label #campaign-section-title \"Campaign 01\"", "Label \"Encounter 01\"", "Label \"Encounter 02\"", "Label \"+ New Chapter\"");
        Assert.DoesNotContain("Campaign 02", app.Screen);
        app.ClickText("Libraries");
        app.ClickText("All Characters");
        app.WaitFor("Label #campaign-section-title \"All Characters\"", "Label \"Character 1\"", "Label \"Character 3\"");
        app.ClickText("All StageSets");
        app.ClickText("All PostFX");
        app.WaitFor("Label \"Stage Set 2\"", "Label \"PostFX 1\"");
        app.ClickText("PostFX 1");
        app.WaitFor("Label #campaign-section-title \"PostFX 1\"", "Label \"Bloom\"", "Label \"Intensity 4.2\"");

        // Goes back up to the campaign list.
        app.ClickText("..");
        app.WaitFor("Label \"Campaign 01\"", "Label \"Campaign 02\"");
        // Search matches nested items: Campaign 01 shows only its matching Stage Set 2, and
        // Campaign 02 drops out.
        app.Type("campaign-search-input", "Stage Set 2");
        app.WaitFor("Label \"Campaign 01\"", "Label \"Stage Set 2\"");
        Assert.DoesNotContain("Campaign 02", app.Screen);
        Assert.DoesNotContain("Stage Set 1", app.Screen);
        app.Type("campaign-search-input", "nothing like it");
        app.WaitFor("Label \"No matching campaigns\"");
    }

    [Fact]
    public void A_new_campaign_chapter_and_encounter_are_kept_across_a_restart()
    {
        // Not wrapped in using, because the host is disposed by hand partway through so the same
        // data directory can be relaunched.
        var app = OpenCampaign(server);
        app.Click("campaign-add-btn");
        app.Type("name-campaign-input", "Saga");
        app.Click("name-campaign-ok-btn");
        app.ClickText("Saga");
        app.ClickText("+ New Chapter");
        app.WaitFor("Label \"Chapter 1\"");
        // Confirms the default name Chapter 1 unchanged.
        app.Click("name-campaign-ok-btn");
        app.ClickText("+ New Encounter");
        app.Type("name-campaign-input", "Ambush");
        app.Click("name-campaign-ok-btn");
        app.WaitFor("Label \"Chapter 1\"", "Label \"Ambush\"");

        string dataDir = app.DataDir;
        app.Dispose();
        using var next = new AppHost(server.BaseUrl, dataDir);
        // The stored session carries over, so the relaunch reaches the key gate without signing
        // in.
        next.WaitFor("#activate-button");
        next.Show(ScreenId.Campaign);
        next.WaitFor("Label \"Saga\"");
        next.ClickText("Saga");
        next.WaitFor("Label \"Chapter 1\"", "Label \"Ambush\"");
    }

    [Fact]
    public void A_campaign_is_renamed_copied_and_deleted_after_confirming()
    {
        using var app = OpenCampaign(server);
        // Edit opens the in-place rename box that TypeInPlace fills.
        ClickAction(app, "Campaign 02", "campaign-node__edit");
        TypeInPlace(app, "campaign-node__rename", "Side Quest");
        app.WaitFor("Label \"Side Quest\"");
        ClickAction(app, "Campaign 01", "campaign-node__copy");
        // Copy asks for a name; OK accepts the default "Campaign 01 Copy".
        app.Click("name-campaign-ok-btn");
        app.WaitFor("Label \"Campaign 01\"", "Label \"Campaign 01 Copy\"");

        ClickAction(app, "Side Quest", "campaign-node__delete");
        app.WaitFor("Label #confirm-message \"Are you sure you want to delete \"Side Quest\"?\"");
        // Cancel must keep the campaign.
        app.Click("confirm-cancel-btn");
        Assert.Contains("Label \"Side Quest\"", app.Screen);
        ClickAction(app, "Side Quest", "campaign-node__delete");
        app.Click("confirm-ok-btn");
        app.WaitFor("Label \"Campaign 01 Copy\"");
        Assert.DoesNotContain("Side Quest", app.Screen);
        // The saved list holds exactly these two names in this order.
        Assert.Equal(new[] { "Campaign 01", "Campaign 01 Copy" }, SavedCampaigns(app).Select(c => (string)c["name"]));

        app.ClickText("Campaign 01"); // a PostFX renamed in the library is renamed in the encounter using it
        // The toggle expands Encounter 01 so its "+ Add Post Effects" row is shown.
        app.Press(Row(app, "Encounter 01").Q(className: "tree-node__toggle"));
        app.ClickText("+ Add Post Effects");
        app.ClickText("PostFX 1");
        app.ClickText("Libraries");
        app.ClickText("All PostFX");
        // Scoped to the All PostFX subtree, since PostFX 1 now also appears under Encounter 01.
        app.Press(Row(app, "PostFX 1", within: Row(app, "All PostFX").parent).Q(className: "campaign-node__edit"));
        TypeInPlace(app, "campaign-node__rename", "Silver Moon");
        app.ClickText("Encounter 01");
        // Row asserts the label is found, so this line is itself the check under Encounter 01.
        Row(app, "Silver Moon", within: Row(app, "Encounter 01").parent);
        // Campaign 01 is index 0, Encounter 01 its first encounter, and the added effect its first
        // post effect.
        Assert.Equal("Silver Moon", (string)SavedCampaigns(app)[0]["encounters"][0]["post_fx"][0]["name"]);
    }

    [Fact]
    public void Campaign_notes_and_encounter_details_are_saved()
    {
        using var app = OpenCampaign(server);
        app.ClickText("Campaign 01");
        app.Click("campaign-notes-edit-btn");
        app.Type(app.Root.Q<TextField>(className: "campaign-notes-field"), "Bring dice.");
        app.Click("campaign-notes-save-btn");
        app.WaitFor("Label \"Bring dice.\"");

        app.ClickText("Encounter 01");
        app.Press(app.Root.Q(className: "campaign-encounter-details-btn"));
        var description = app.Root.Q(className: "campaign-encounter-field--description");
        app.Press(description.Q(className: "campaign-encounter-field__edit"));
        app.Type(description.Q<TextField>(), "A wagon on the road.");
        // The description is read from the saved JSON after switching to Encounter 02, so the
        // switch is what stores it here.
        app.ClickText("Encounter 02");

        var saved = SavedCampaigns(app)[0];
        Assert.Equal("Bring dice.", (string)saved["notes"]);
        Assert.Equal("A wagon on the road.", (string)saved["encounters"][0]["description"]);
        app.ClickText("Encounter 01");
        app.Press(app.Root.Q(className: "campaign-encounter-details-btn"));
        // Reopening the details must show the stored text in the field.
        Assert.Equal("A wagon on the road.", app.Root.Q(className: "campaign-encounter-field--description").Q<TextField>().value);
    }

    [Fact]
    public void Dragging_reorders_the_campaigns_and_an_encounters_characters()
    {
        using var app = OpenCampaign(server);
        // Dropping Campaign 02 onto Campaign 01 puts it in front.
        app.Drag(app.Text("Campaign 02"), app.Text("Campaign 01"));
        Assert.Equal(new[] { "Campaign 02", "Campaign 01" }, SavedCampaigns(app).Select(c => (string)c["name"]));
        // Screen order is checked alongside the saved order.
        Assert.True(app.Screen.IndexOf("Campaign 02") < app.Screen.IndexOf("Campaign 01"), app.Screen);

        app.ClickText("Campaign 01");
        app.ClickText("Encounter 01");
        var tiles = app.Root.Query(className: "campaign-encounter-roster__item").ToList();
        // The second character tile is dropped onto the first.
        app.Drag(tiles[1], tiles[0]);
        // Index 1, because after the drag Campaign 01 is second in the saved list.
        var encounter = SavedCampaigns(app)[1]["encounters"][0];
        Assert.Equal(new[] { "Character 2", "Character 1" }, encounter["characters"].AsArray().Select(c => (string)c["name"]));
    }

    [Fact]
    public void Elements_are_removed_from_a_character_and_from_an_encounter_after_confirming()
    {
        using var app = OpenCampaign(server);
        app.ClickText("Campaign 01");
        app.ClickText("Libraries");
        app.ClickText("All Characters");
        app.ClickText("Character 1");
        app.WaitFor("Label #campaign-section-title \"Character 1\"", "Label \"Sword\"", "Label \"Shield\"");
        // Thumbs use the campaign-thumb class instead of the tree-row one.
        ClickAction(app, "Shield", "campaign-thumb__remove", "campaign-thumb");
        app.WaitFor("Label #confirm-message \"Are you sure you want to remove \"Shield\" from the campaign?\"");
        app.Click("confirm-ok-btn");
        Assert.DoesNotContain("Shield", app.Screen);
        // Only Sword is left in Character 1's saved equipment.
        Assert.Equal(new[] { "Sword" }, SavedCampaigns(app)[0]["characters"][0]["equipment"].AsArray().Select(e => (string)e["name"]));

        app.Press(Row(app, "Encounter 01").Q(className: "tree-node__toggle"));
        var encounter = Row(app, "Encounter 01").parent;
        app.Press(Row(app, "Character 2", within: encounter).Q(className: "campaign-node__delete"));
        app.WaitFor("Label #confirm-message \"Are you sure you want to remove \"Character 2\" from the encounter?\"");
        app.Click("confirm-ok-btn");
        var saved = SavedCampaigns(app)[0];
        Assert.Equal(new[] { "Character 1" }, saved["encounters"][0]["characters"].AsArray().Select(c => (string)c["name"]));
        // Removing from the encounter leaves all three library characters in place.
        Assert.Equal(3, saved["characters"].AsArray().Count);
    }


    [Fact]
    public void Items_are_imported_from_another_campaign_and_from_the_main_library()
    {
        using var app = OpenCampaign(server);
        // Saves a crowned scene named Crowned, which the Main Library import below lists.
        app.Click("nav-item-build");
        WearCrown(app);
        app.Click("sb-preview-proceed");
        app.Type("save-scene-name-field", "Crowned");
        app.Click("save-scene-confirm-btn");
        app.Click("nav-item-campaign");

        app.ClickText("Campaign 02");
        app.ClickText("Libraries");
        ClickAction(app, "All Characters", "campaign-node__icon--import");
        app.ClickText("Other Campaigns");
        app.ClickText("Campaign 01");
        app.ClickText("Character 3");
        app.ClickText("All Characters");
        app.WaitFor("Label \"Character 3\"");
        // Campaign 02's characters now hold only the imported one.
        Assert.Equal(new[] { "Character 3" }, SavedCampaigns(app)[1]["characters"].AsArray().Select(c => (string)c["name"]));

        app.ClickText("..");
        app.ClickText("Campaign 01");
        app.Press(Row(app, "Encounter 02").Q(className: "tree-node__toggle"));
        app.ClickText("+ Add Character");
        app.ClickText("Main Library");
        // The Main Library lists the scene saved above.
        app.WaitFor("Label \"FaeScapes\"", "Label \"Crowned\"");
        app.ClickText("Crowned");
        var encounter = SavedCampaigns(app)[0]["encounters"][1];
        var imported = encounter["characters"].AsArray().Single(c => (string)c["name"] == "Crowned");
        // The imported character keeps the crown as its first equipment item.
        Assert.Equal("Crystal Crown", (string)imported["equipment"][0]["name"]);
    }

    [Fact]
    public void A_new_character_is_built_in_the_builder_and_saved_back_to_the_campaign()
    {
        using var app = OpenCampaign(server);
        BuildCharacter(app, "Hero");

        app.WaitFor("Label #campaign-section-title \"Campaign 01\"");
        app.ClickText("Libraries");
        app.ClickText("All Characters");
        app.ClickText("Hero");
        app.WaitFor("Label #campaign-section-title \"Hero\"", "Label \"Crystal Crown\"");
        var hero = SavedCampaigns(app)[0]["characters"].AsArray().Single(c => (string)c["name"] == "Hero");
        // Stored by item id, not only by the name the screen shows.
        Assert.Equal("item-crystal-crown", (string)hero["equipment"][0]["item_id"]);
        Assert.NotNull(hero["preset"]);
    }

    [Fact]
    public void A_preset_is_tried_a_category_cleared_and_an_item_hidden_and_shown()
    {
        using var app = OpenCampaign(server);
        BuildCharacter(app, "Hero");
        app.ClickText("Libraries");
        app.ClickText("All Characters");
        // Afterwards nothing is worn in the hat slot.
        app.Press(app.Root.Q(className: "campaign-cluster-add__half"));
        Assert.Empty(Worn(app, "hat"));

        // Pressing the Hero thumb puts the saved preset on, crown included.
        app.Press(Row(app, "Hero", "campaign-thumb"));
        app.Until(() => Worn(app, "hat").Any(), () => "the preset put on");
        app.ClickText("Hero");
        // The thumb's action toggles the item: the first press deactivates it and marks the thumb
        // hidden, the second shows it again.
        ClickAction(app, "Crystal Crown", "campaign-thumb__action", "campaign-thumb");
        Assert.False(Worn(app, "hat").Single().activeInHierarchy);
        Assert.True(Row(app, "Crystal Crown", "campaign-thumb").ClassListContains("campaign-thumb--hidden"));
        ClickAction(app, "Crystal Crown", "campaign-thumb__action", "campaign-thumb");
        Assert.True(Worn(app, "hat").Single().activeInHierarchy);
    }

    [Fact]
    public void New_scene_quick_saves_the_changes_screenshot_saves_a_picture_and_back_returns()
    {
        using var app = OpenCampaign(server);
        app.Click("nav-item-build");
        WearCrown(app);
        app.Click("nav-item-campaign");

        app.Click("campaign-new-scene-btn");
        // Starting a new scene asks whether to save first; OK leads to the save dialog.
        app.WaitFor("Label #confirm-message \"New Scene - Would you like to save the changes on your current scene before clearing?\"");
        app.Click("confirm-ok-btn");
        app.WaitFor("Label #save-scene-title \"FaeScape\"");
        app.Type("save-scene-name-field", "Before the storm");
        app.Click("save-scene-confirm-btn");
        // Saving clears the scene, so the crown comes off.
        app.Until(() => !Worn(app, "hat").Any(), () => "the scene cleared");
        // The saved outfit is found by its name among the JSON files under persistent/Outfits;
        // Single fails if none or several match.
        string saved = Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "Outfits"), "*.json", SearchOption.AllDirectories)
            .Single(file => File.ReadAllText(file).Contains("Before the storm"));
        Assert.Contains("item-crystal-crown", File.ReadAllText(saved));

        string picture = Path.Combine(app.DataDir, "shot.png");
        // Queues the path the save-file dialog will return for the screenshot.
        SFB.StandaloneFileBrowser.Enqueue(picture);
        app.Click("campaign-preview-screenshot");
        app.Until(() => File.Exists(picture), () => "the screenshot saved");
        // The first four bytes of any PNG file are 0x89 followed by the letters P, N and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(picture)[..4]);

        app.Click("campaign-back-btn");
        // Back returns to the builder preview.
        app.WaitFor("#sb-preview-proceed");
    }

    [Fact]
    public void Filter_does_nothing_but_note_that_it_is_not_there_yet()
    {
        using var app = OpenCampaign(server);
        app.ClickText("Campaign 01");
        string before = app.Screen;
        app.Click("campaign-filter-btn");

        // The screen text must be unchanged after clicking Filter.
        Assert.Equal(before, app.Screen);
    }
}
