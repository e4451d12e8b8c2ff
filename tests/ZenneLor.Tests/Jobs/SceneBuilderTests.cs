using System.IO.Compression;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The Scene Builder (jobs 18-35), opened behind the product-key gate on the program's router as its Build routes do.
public class SceneBuilderTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    [Fact]
    public void The_item_library_lists_a_slots_items_by_aspect_slot_search_sort_tag_and_other_slots()
    {
        using var app = server.OpenBuilder();

        Assert.Contains("Label #sb-character-aspect \"Equipment,\"", app.Screen);
        Assert.Equal(new[] { "item-crystal-crown", "item-iron-helm" }, app.Listed());
        Assert.DoesNotContain("Iron Helm", app.Screen);
        app.Hover(app.Root.Q("sb-item-item-iron-helm")); // its name shows only in the hover card
        app.WaitFor("Label \"Iron Helm\"");
        app.Click("sb-sort-btn");
        Assert.Equal(new[] { "item-iron-helm", "item-crystal-crown" }, app.Listed());
        Assert.Contains("Button #sb-sort-btn \"Z–A\"", app.Screen);
        app.Click("sb-sort-btn");
        app.Type("sb-search-input", "CROWN");
        Assert.Equal(new[] { "item-crystal-crown" }, app.Listed());
        app.Type("sb-search-input", "");
        app.Click("sb-tab-hand-r");
        Assert.Equal(new[] { "item-short-sword" }, app.Listed());
        app.Click("sb-feature-location");
        Assert.Contains("Label #sb-character-aspect \"Location,\"", app.Screen);
        Assert.Equal(new[] { "item-starfield" }, app.Listed());
        app.Click("sb-other-slots");
        Assert.Equal(new[] { "item-starfield", "|", "item-braided-hair", "item-crystal-crown", "item-iron-helm", "item-short-sword", "item-velvet-cape" }, app.Listed());
        app.Click("sb-tag-btn");
        app.ClickText("Casual");
        Assert.Contains("Label #sb-tag-btn-label \"Casual\"", app.Screen);
        Assert.Equal(new[] { "|", "item-braided-hair", "item-velvet-cape" }, app.Listed());
    }

    [Fact]
    public void Offline_the_item_library_comes_from_the_local_cache()
    {
        string dataDir;
        using (var online = server.OpenBuilder())
        {
            dataDir = online.DataDir;
        }

        using var offline = new AppHost("http://127.0.0.1:" + BackendStandIn.FreePort(), dataDir);
        offline.WaitFor("#activate-button");
        offline.ShowBuilder();

        Assert.Equal(new[] { "item-crystal-crown", "item-iron-helm" }, offline.Listed());
    }

    [Fact]
    public void A_plain_and_an_encrypted_catalogue_item_are_worn_on_their_slot_anchor()
    {
        using var app = server.OpenBuilder();

        app.Wear("item-iron-helm", "Iron Helm");
        app.Click("sb-equipped-add");
        app.Wear("item-crystal-crown", "Crystal Crown");

        Assert.Equal(new[] { "assets/zennelor/hat/iron_helm.prefab(Clone)", "assets/zennelor/hat/crystal_crown.prefab(Clone)" },
            SceneBuilderSteps.Worn("hat"));
        Assert.DoesNotContain("/v1/assetbundles/bundle-iron-helm/grant", server.Requests);
        Assert.Contains("POST /v1/assetbundles/bundle-crystal-crown/grant -> 200", server.Requests);
        Assert.Contains("GET /v1/assetbundles/bundle-crystal-crown/download -> 200", server.Requests);
        Assert.Contains("GET /files/assetbundles/bundle-crystal-crown?", server.Requests);
        // The container is kept encrypted at rest, bound to this device.
        string container = Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "AssetBundleCache"), "*bundle-crystal-crown*").Single();
        Assert.DoesNotContain("crystal_crown.prefab", File.ReadAllText(container));
    }

    [Fact]
    public void Items_come_off_from_the_equipped_row_and_from_the_everything_equipped_view()
    {
        using var app = server.OpenBuilder();
        app.Wear("item-iron-helm", "Iron Helm");
        app.Click("sb-feature-person");
        app.Wear("item-braided-hair", "Braided Hair");

        app.Click("sb-feature-logo");
        app.WaitFor("Label \"Braided Hair\"", "Label \"Iron Helm\"");
        app.Press(app.Root.Q("sb-paper-doll-item-braided-hair-Hair-0").Q(className: "sb-paper-doll-action--delete"));
        Assert.DoesNotContain("Label \"Braided Hair\"", app.Screen);
        Assert.Empty(SceneBuilderSteps.Worn("hair"));
        app.Press(app.Root.Q("sb-paper-doll-item-iron-helm-Hat-0"));
        app.WaitFor("Label #sb-character-aspect \"Equipment,\"", "Label #sb-equipped-name \"Iron Helm\"");
        app.Click("sb-equipped-unequip");

        app.WaitFor("Label #sb-equipped-name \"(no item selected)\"");
        Assert.Empty(SceneBuilderSteps.Worn("hat"));
    }

    [Fact]
    public void A_worn_item_moves_turns_and_scales_live_and_the_draft_keeps_it()
    {
        using var app = server.OpenBuilder();
        app.Wear("item-iron-helm", "Iron Helm");
        Transform helm = SceneBuilderSteps.Anchor("hat").GetChild(0);

        app.Click("sb-transform-position");
        app.Type("stepper-slider-value", "50");
        app.Type(app.Root.Q("sb-transform-vector3").Query<TextField>("stepper-slider-value").ToList()[1], "20"); // the y row
        app.Click("sb-transform-rotate");
        app.Type("stepper-slider-value", "30");
        app.Click("sb-transform-scale");
        app.Type("stepper-slider-value", "0.5");

        Assert.Equal(new Vector3(50f, 20f, 0f), helm.localPosition);
        Assert.Equal(30f, helm.localEulerAngles.x, 3);
        Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), helm.localScale);
        app.Until(() => app.Prefs().Contains("xScale\\u0022:0.5"), () => "the draft autosave:\n" + app.Prefs());
        Assert.Contains("xRot\\u0022:30", app.Prefs());
        Assert.Contains("xPos\\u0022:50", app.Prefs());
    }

    [Fact]
    public void A_draft_left_when_the_session_ended_is_worn_again_after_signing_in_on_the_next_start()
    {
        string email = server.CreateAccount(SceneBuilderSteps.Password);
        string dataDir;
        using (var app = server.OpenBuilder(email))
        {
            app.Wear("item-iron-helm", "Iron Helm");
            app.Until(() => app.Prefs().Contains("item-iron-helm"), () => "the draft autosave:\n" + app.Prefs());
            dataDir = app.DataDir;
        }
        Directory.Delete(Path.Combine(dataDir, "persistent", "Secure"), recursive: true); // the stored session is gone

        using var again = SceneBuilderSteps.SignIn(server.BaseUrl, email, dataDir);
        again.ShowBuilder();
        again.Until(() => SceneBuilderSteps.Worn("hat").Length == 1, () => "the draft's helm:\n" + again.Prefs());
    }

    [Fact]
    public void A_worn_item_is_recoloured_with_the_colour_picker()
    {
        using var app = server.OpenBuilder();
        app.UploadModel(SceneBuilderSteps.WriteGlb(SceneBuilderSteps.Folder(), "Triangle"));

        app.Click("sb-colorable-0");
        app.Type("garvolin-hsv-hex", "3366CC");
        app.Key(KeyCode.Return);
        app.Frames(1);

        Assert.Contains("TextField #garvolin-hsv-hex \"\" = \"3366CC\"", app.Screen);
        Material paint = SceneBuilderSteps.Anchor("hat").gameObject.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        Color colour = paint.GetColor("_BaseColor");
        Assert.Equal((0.2f, 0.4f, 0.8f), ((float)Math.Round(colour.r, 3), (float)Math.Round(colour.g, 3), (float)Math.Round(colour.b, 3)));
    }

    [Fact]
    public void Hide_Hair_shapes_a_hair_occluder_under_a_hair_item_and_tints_its_region()
    {
        using var app = server.OpenBuilder();
        app.Click("sb-feature-person");
        app.UploadModel(SceneBuilderSteps.WriteGlb(SceneBuilderSteps.Folder(), "Wig"));

        app.Click("sb-transform-hair");
        app.Click("sb-hair-on");
        BodyOccluder occluder = SceneBuilderSteps.Anchor("hair").gameObject.GetComponentInChildren<BodyOccluder>(true);
        Assert.True(occluder.enabled);
        Assert.NotNull(occluder.Mesh);
        Assert.Equal(Color.clear, occluder.Tint);
        app.Click("sb-hair-show");

        Assert.Contains("Toggle #sb-hair-show \"Show Region\" = True", app.Screen);
        Assert.NotEqual(Color.clear, occluder.Tint);
        app.Until(() => app.Prefs().Contains("hairOccluder\\u0022:{"), () => "the draft autosave:\n" + app.Prefs());
    }

    [Fact]
    public void An_image_and_a_video_upload_are_copied_into_the_users_content_and_worn_again_from_a_save_and_after_a_restart()
    {
        string dataDir;
        using (var app = server.OpenBuilder())
        {
            dataDir = app.DataDir;
            string folder = SceneBuilderSteps.Folder();
            PlayerPrefs.SetInt("ExperimentalVideoUploads", 1);
            PlayerPrefs.Save();

            app.Choose(SceneBuilderSteps.WritePng(folder, "Sunset"), "sb-upload-btn");
            app.WaitFor("Label #sb-equipped-name \"Sunset\"");
            app.Click("sb-equipped-add");
            app.Choose(SceneBuilderSteps.WriteMp4(folder, "Waves", 640, 360), "sb-upload-btn");
            app.WaitFor("Label #sb-equipped-name \"Waves\"");

            string content = Path.Combine(app.DataDir, "persistent", "UserContent");
            Assert.Single(Directory.GetFiles(content, "*.png", SearchOption.AllDirectories), path => path.Contains("Images"));
            Assert.Single(Directory.GetFiles(content, "*.mp4", SearchOption.AllDirectories));
            Transform hat = SceneBuilderSteps.Anchor("hat");
            Assert.Equal(2, SceneBuilderSteps.Worn("hat").Length);
            RenderTexture video = hat.GetChild(1).GetComponent<VideoPlayer>().targetTexture;
            Assert.Equal((640, 360), (video.width, video.height));

            app.Click("sb-preview-proceed");
            app.Type("save-scene-name-field", "Beach");
            app.Click("save-scene-confirm-btn");
            app.Until(() => !app.Screen.Contains("#save-scene-confirm-btn"), () => "the save:\n" + app.Screen);
            app.Click("sb-new-scene-btn");
            Assert.Empty(SceneBuilderSteps.Worn("hat"));
            app.Click("nav-item-play");
            app.WaitFor("\"Beach\"");
            app.ClickText("Beach");
            app.Until(() => SceneBuilderSteps.Worn("hat").Length == 2, () => "the save's image and video: " + string.Join(", ", SceneBuilderSteps.Worn("hat")));
        }

        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#activate-button");
        again.ShowBuilder();
        again.Until(() => SceneBuilderSteps.Worn("hat").Length == 2, () => "the draft's image and video: " + string.Join(", ", SceneBuilderSteps.Worn("hat")));
    }

    [Fact]
    public void A_3D_model_upload_becomes_a_new_item_worn_in_its_subslot_while_Model_Uploads_is_on()
    {
        using var app = server.OpenBuilder();
        string glb = SceneBuilderSteps.WriteGlb(SceneBuilderSteps.Folder(), "Triangle");
        PlayerPrefs.SetInt("ExperimentalModelUploads", 0);
        PlayerPrefs.Save();
        app.Choose(glb, "sb-upload-btn");
        app.WaitFor("3D Uploads are switched off");
        app.Click("confirm-cancel-btn");
        PlayerPrefs.SetInt("ExperimentalModelUploads", 1);
        PlayerPrefs.Save();

        app.UploadModel(glb);

        string model = Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "UserContent"), "*.glb", SearchOption.AllDirectories).Single();
        string itemId = Path.GetFileNameWithoutExtension(model);
        Assert.Equal(new[] { itemId }, SceneBuilderSteps.Worn("hat"));
        Assert.Contains(itemId, app.Listed());
        Assert.Contains("Label #sb-equipped-description \"Uploaded from Triangle.glb\"", app.Screen);
        app.Until(() => app.Root.Q("sb-item-" + itemId).style.backgroundImage.value.texture != null, () => "the tile's icon");
    }

    [Fact]
    public void An_own_upload_is_worn_again_from_the_grid_and_deleted_everywhere()
    {
        using var app = server.OpenBuilder();
        app.Choose(SceneBuilderSteps.WritePng(SceneBuilderSteps.Folder(), "Sunset"), "sb-upload-btn");
        app.WaitFor("Label #sb-equipped-name \"Sunset\"");
        string upload = app.Listed().Single(id => id.StartsWith("upload-"));
        app.Click("sb-equipped-unequip");
        Assert.Empty(SceneBuilderSteps.Worn("hat"));

        app.Wear(upload, "Sunset");
        Assert.Equal(new[] { upload }, SceneBuilderSteps.Worn("hat"));
        app.Click("sb-item-delete-" + upload);
        app.Click("confirm-ok-btn");

        app.Until(() => !app.Listed().Contains(upload), () => "the upload to go:\n" + app.Screen);
        Assert.Empty(SceneBuilderSteps.Worn("hat"));
        Assert.Empty(Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "UserContent"), upload + ".*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Saving_refuses_an_empty_scene_stores_the_scene_and_asks_before_overwriting_a_save_of_that_name()
    {
        using var app = server.OpenBuilder();
        app.Click("sb-preview-proceed");
        app.Type("save-scene-name-field", "Knight");
        app.Click("save-scene-confirm-btn");
        app.WaitFor("Label #save-scene-status \"Nothing to save — the scene is empty.\"");
        app.Click("save-scene-close-btn");

        app.Wear("item-iron-helm", "Iron Helm");
        app.Click("sb-preview-proceed");
        app.Type("save-scene-name-field", "Knight");
        app.Click("save-scene-confirm-btn");
        app.Until(() => !app.Screen.Contains("#save-scene-confirm-btn"), () => "the save:\n" + app.Screen);
        string outfits = Path.Combine(app.DataDir, "persistent", "Outfits");
        string saved = Directory.GetFiles(outfits, "*.json", SearchOption.AllDirectories).Single(path => File.ReadAllText(path).Contains("\"Knight\""));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(saved)), "Thumbnails", Path.GetFileNameWithoutExtension(saved) + ".png")));
        app.Click("sb-new-scene-btn");
        app.Click("sb-feature-gear");
        app.Wear("item-crystal-crown", "Crystal Crown");
        app.Click("sb-preview-proceed");
        app.Type("save-scene-name-field", "Knight");
        app.Click("save-scene-confirm-btn");
        app.WaitFor("Label #confirm-message \"A save named “Knight” already exists in");
        app.Click("confirm-ok-btn");

        app.Until(() => File.ReadAllText(saved).Contains("item-crystal-crown"), () => "the overwrite:\n" + File.ReadAllText(saved));
        Assert.DoesNotContain("item-iron-helm", File.ReadAllText(saved));
        app.Click("nav-item-play");
        app.WaitFor("\"Knight\"");
    }

    [Fact]
    public void A_new_scene_after_declining_to_save_is_bare_and_unnamed()
    {
        using var app = server.OpenBuilder();
        app.Wear("item-iron-helm", "Iron Helm");

        app.Click("sb-new-scene-btn");
        app.WaitFor("New Scene - Would you like to save the changes on your current scene before clearing?");
        app.Click("confirm-cancel-btn");

        app.WaitFor("Label #sb-character-name \"Unsaved Scene\"", "Label #sb-equipped-name \"(no item selected)\"");
        Assert.Empty(SceneBuilderSteps.Worn("hat"));
    }

    [Fact]
    public void An_outfit_archive_is_imported_into_the_scene_and_not_into_the_library()
    {
        using var app = server.OpenBuilder();
        string zip = Path.Combine(SceneBuilderSteps.Folder(), "knight.faesoutfit.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var entry = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                entry.Write("{\"formatVersion\":2,\"outfitId\":\"knight-1\",\"name\":\"Knight\",\"category\":\"Character\"}");
            using (var entry = new StreamWriter(archive.CreateEntry("outfit.json").Open()))
                entry.Write("{\"id\":\"knight-1\",\"name\":\"Knight\",\"saved_auras\":{\"category\":[{\"category\":\"Character\"}],"
                    + "\"hair\":[{\"item_id\":\"item-braided-hair\"}],\"hat\":[{\"item_id\":\"item-iron-helm\",\"adjustments\":{\"xScale\":0.5,\"yScale\":0.5,\"zScale\":0.5}}]}}");
        }

        app.Click("sb-preview-import");
        app.Choose(zip, "import-browse-btn");

        app.WaitFor("Label #sb-character-name \"Knight\"");
        Assert.Equal(new[] { "assets/zennelor/hat/iron_helm.prefab(Clone)" }, SceneBuilderSteps.Worn("hat"));
        Assert.Equal(new[] { "assets/zennelor/hair/braided_hair.prefab(Clone)" }, SceneBuilderSteps.Worn("hair"));
        Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), SceneBuilderSteps.Anchor("hat").GetChild(0).localScale);
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "Outfits"), "*.json", SearchOption.AllDirectories),
            path => File.ReadAllText(path).Contains("Knight"));
    }

    [Fact]
    public void A_screenshot_is_saved_as_a_1920_by_1080_png_where_the_user_chooses()
    {
        using var app = server.OpenBuilder();
        string shot = Path.Combine(SceneBuilderSteps.Folder(), "shot.png");

        app.Choose(shot, "sb-preview-screenshot");

        app.Until(() => File.Exists(shot), () => "the screenshot");
        var image = new Texture2D(2, 2);
        Assert.True(image.LoadImage(File.ReadAllBytes(shot)));
        Assert.Equal((1920, 1080), (image.width, image.height));
    }

    [Fact]
    public void A_campaign_character_built_in_the_builder_is_saved_to_the_campaign()
    {
        using var app = SceneBuilderSteps.SignIn(server.BaseUrl, server.CreateAccount(SceneBuilderSteps.Password));
        app.Show(ScreenId.Campaign);
        app.ClickText("Campaign 01");
        app.ClickText("Libraries");
        app.Press(CampaignSteps.Row(app, "All Characters").Q(className: "campaign-node__icon--add"));
        app.Type("name-campaign-input", "Hero");
        app.Click("name-campaign-ok-btn");
        app.WaitFor("Label #sb-character-name \"Hero\"", "Label #sb-character-library \" - Campaign 01\"");
        app.Until(() => app.Listed().Length > 0, () => "the item library");
        app.Click("sb-feature-gear");
        app.Wear("item-iron-helm", "Iron Helm");

        app.Click("sb-preview-proceed");
        app.Click("campaign-save-confirm-btn");

        app.WaitFor("#campaign-section-title");
        var hero = JsonNode.Parse((string)JsonNode.Parse(app.Prefs())["Campaign.List"]).AsArray()
            .SelectMany(campaign => campaign["characters"].AsArray()).Single(character => (string)character["name"] == "Hero");
        Assert.Contains("item-iron-helm", hero.ToJsonString());
    }

    [Fact]
    public void Post_Effects_opens_from_the_builder_and_Back_returns_to_it()
    {
        using var app = server.OpenBuilder();

        app.Click("sb-feature-postfx");
        app.WaitFor("#pe-back-btn");
        app.Click("pe-back-btn");

        app.WaitFor("#sb-back-btn", "Label #sb-character-slot \"Hat\"");
    }
}

// The admin tools in the builder, for an admin account with Edit Mode switched on in Settings.
public class SceneBuilderAdminTests(BuilderAdminBackend backend) : IClassFixture<BuilderAdminBackend>
{
    BackendStandIn Server => backend.Server;

    AppHost OpenInEditMode()
    {
        var app = SceneBuilderSteps.SignIn(Server.BaseUrl, BuilderAdminBackend.Admin);
        app.Show(ScreenId.Settings);
        app.Click("settings-edit-mode-toggle");
        app.ShowBuilder();
        return app;
    }

    [Fact]
    public void An_admin_unpublishes_and_after_confirming_publishes_a_catalogue_item()
    {
        using var app = OpenInEditMode();
        Button Publish() => app.Root.Q("sb-item-item-crystal-crown").Q<Button>(className: "sb-item-card__publish");

        app.Press(Publish());
        app.Until(() => Publish().text == "DRAFT", () => "the item to be a draft:\n" + app.Screen);
        Assert.False((bool)Server.RegistryItem(BuilderAdminBackend.Admin, "item-crystal-crown")["is_published"]);
        app.Press(Publish());
        app.WaitFor("Publish “Crystal Crown”? It will become visible to all users.");
        app.Click("confirm-ok-btn");

        app.Until(() => Publish().text == "LIVE", () => "the item to be live:\n" + app.Screen);
        Assert.True((bool)Server.RegistryItem(BuilderAdminBackend.Admin, "item-crystal-crown")["is_published"]);
    }

    [Fact]
    public void An_admin_appends_review_notes_and_sets_workflow_tags()
    {
        using var app = OpenInEditMode();

        foreach (string note in new[] { "Check the visor.", "Visor fixed." })
        {
            app.Click("sb-item-note-item-iron-helm");
            app.WaitFor("Label #add-note-title \"Notes & Tags — Iron Helm\"");
            app.Type("add-note-field", note);
            if (note == "Visor fixed.")
            {
                app.WaitFor("Button #add-note-add-tag \"+ Add tag\"\n");
                app.Click("add-note-add-tag");
                app.ClickText("Approved");
            }
            app.Click("add-note-confirm-btn");
            app.WaitFor("Saved.");
            app.Until(() => !app.Screen.Contains("#add-note-title"), () => "the notes to close:\n" + app.Screen);
        }

        JsonNode item = Server.RegistryItem(BuilderAdminBackend.Admin, "item-iron-helm");
        Assert.Contains("Check the visor.", (string)item["notes"]);
        Assert.Contains("Visor fixed.", (string)item["notes"]);
        Assert.Equal("approved", (string)item["workflow_flags"][0]["code"]);
    }

    [Fact]
    public void An_admin_saves_an_items_default_placement_and_details_for_the_next_inventory_load()
    {
        using (var app = OpenInEditMode())
        {
            app.Click("sb-tab-hand-r");
            app.Wear("item-short-sword", "Short Sword");
            Transform sword = SceneBuilderSteps.Anchor("hand-r").GetChild(0);

            app.Click("sb-transform-toggle-btn");
            var panel = app.Root.Q(className: "admin-xform");
            app.Type(panel.Q<TextField>(className: "admin-xform__text"), "Steel Sword");
            app.Type(panel.Q<FloatField>(className: "admin-xform__field"), "0.25");
            Assert.Equal(0.25f, sword.localPosition.x);
            app.Click("admin-xform-save");

            app.WaitFor("Label #admin-xform-status \"Saved to registry.\"");
        }

        using var next = SceneBuilderSteps.SignIn(Server.BaseUrl, BuilderAdminBackend.Admin);
        next.ShowBuilder();
        next.Click("sb-tab-hand-r");
        next.Wear("item-short-sword", "Steel Sword");
        Assert.Equal(0.25f, SceneBuilderSteps.Anchor("hand-r").GetChild(0).localPosition.x);
    }

    [Fact]
    public void Details_typed_after_another_item_is_worn_in_the_edited_cell_are_saved_to_that_item()
    {
        using var app = OpenInEditMode();
        app.Wear("item-iron-helm", "Iron Helm");
        app.Click("sb-transform-toggle-btn");
        app.Wear("item-crystal-crown", "Crystal Crown");

        var description = app.Root.Q(className: "admin-xform").Query<TextField>(className: "admin-xform__text").ToList()[1];
        app.Type(description, "Cut from one crystal.");
        app.Click("admin-xform-save");

        app.WaitFor("Label #admin-xform-status \"Saved to registry.\"");
        Assert.Equal("Cut from one crystal.", (string)Server.RegistryItem(BuilderAdminBackend.Admin, "item-crystal-crown")["description"]);
        Assert.Equal("A plain iron helmet.", (string)Server.RegistryItem(BuilderAdminBackend.Admin, "item-iron-helm")["description"]);
    }
}
