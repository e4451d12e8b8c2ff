using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// Post Effects Builder (jobs 36-40) and Play (41-52), each opened behind the product-key gate on the program's router.
public partial class PlayAndPostEffectsTests(BackendStandIn server) : IClassFixture<BackendStandIn>
{
    [Fact]
    public void Post_effects_change_live_through_sliders_keypad_and_pickers_into_the_volume_and_the_draft()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.PostEffectsBuilder);
        app.WaitFor("Label #pe-edit-title \"Color\"");

        TypeInto(app, Stepper(app, "pe-color-editor", "Exposure").Q<TextField>(), "1.5");
        app.Type("garvolin-hsv-hex", "FF0000");
        app.Key(KeyCode.Return);
        app.Click("pe-submenu-bloom");
        var bloom = Stepper(app, "pe-bloom-editor", "Intensity");
        app.Press(bloom.PlusButton);
        app.Press(bloom.PlusButton);
        app.Click("pe-submenu-distortion");
        app.Type(Stepper(app, "pe-distortion-editor", "Intensity").Q<TextField>(), "-0.5");
        app.Click("pe-submenu-vignette");
        TypeInto(app, Stepper(app, "pe-vignette-editor", "Intensity").Q<TextField>(), "0.45");
        app.Type("garvolin-hsv-hex", "0000FF");
        app.Key(KeyCode.Return);

        Assert.Equal(1.5f, Override<ColorAdjustments>(app).postExposure.value);
        Assert.Equal(new Color(1, 0, 0, 1), Override<ColorAdjustments>(app).colorFilter.value);
        Assert.Equal(0.4f, Override<Bloom>(app).intensity.value, 3);
        Assert.Equal(-0.5f, Override<LensDistortion>(app).intensity.value);
        Assert.Equal(0.45f, Override<Vignette>(app).intensity.value, 3);
        Assert.Equal(new Color(0, 0, 1, 1), Override<Vignette>(app).color.value);
        // Waits until the vignette stepper's own text field shows the committed 0.45, not just the
        // override behind it.
        app.WaitFor("TextField #stepper-slider-value \"\" = \"0.45\"");

        // 2.5 seconds is longer than the two quiet seconds the autosave waits for, so the
        // Scene.Draft pref is written before it is read.
        QuietSeconds(2.5f);
        // The draft stores the post effects as the first postfx aura's settings, with one object
        // per effect under lowercase keys.
        var draft = Pref(app, "Scene.Draft")["saved_auras"]["postfx"][0]["settings"];
        Assert.Equal(1.5, (double)draft["color"]["exposure"]);
        Assert.Equal(0.4, (double)draft["bloom"]["intensity"], 3);
        Assert.Equal(-0.5, (double)draft["distortion"]["intensity"]);
        // The blue channel of 1.0 comes from the 0000FF typed for the vignette colour.
        Assert.Equal(1.0, (double)draft["vignette"]["color"]["b"]);
    }

    [Fact]
    public void Follow_face_takes_the_distortion_centre_off_X_and_Y_and_no_face_leaves_it_where_it_was()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.PostEffectsBuilder);
        app.Click("pe-submenu-distortion");
        // X is set to 0.7 before following is switched on, so the test can show that following
        // leaves the centre as it was.
        TypeInto(app, Stepper(app, "pe-distortion-editor", "X").Q<TextField>(), "0.7");

        app.Press(app.Root.Q("pe-distortion-editor").Query<Toggle>().ToList().Single(t => t.label == "Follow Face"));
        QuietSeconds(2.5f);

        app.WaitFor("Toggle \"Follow Face\" = True");
        // While Follow Face is on, the X and Y steppers are disabled through their hierarchy.
        Assert.False(Stepper(app, "pe-distortion-editor", "X").enabledInHierarchy);
        Assert.False(Stepper(app, "pe-distortion-editor", "Y").enabledInHierarchy);
        // No face is found, so the centre keeps the typed X of 0.7 and the Y of 0.5 that was never
        // touched.
        Assert.Equal(new Vector2(0.7f, 0.5f), Override<LensDistortion>(app).center.value);
        Assert.True((bool)Pref(app, "Scene.Draft")["saved_auras"]["postfx"][0]["settings"]["distortion"]["followFace"]);
    }

    [Fact]
    public void A_post_fx_look_saved_as_PostFX_lands_in_the_library()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.PostEffectsBuilder);
        app.Click("pe-submenu-vignette");
        TypeInto(app, Stepper(app, "pe-vignette-editor", "Intensity").Q<TextField>(), "0.6");

        // Proceed opens the save modal. The advanced toggle shows the radio buttons, and Save
        // PostFX among them picks the library category.
        app.Click("pe-preview-proceed");
        app.Type("save-scene-name-field", "Dusk Look");
        app.Click("save-scene-advanced-toggle");
        app.Press(app.Root.Query<RadioButton>().ToList().Single(r => r.label == "Save PostFX"));
        app.Click("save-scene-confirm-btn");
        // Waits until the save modal is gone before reading the save files from disk.
        app.Until(() => app.Root.Q("save-scene-modal") == null, () => app.Screen);

        // Assert.Single returns the one save named Dusk Look. Its category is the name of the
        // folder the file sits in.
        var (category, saved) = Assert.Single(Saves(app), save => (string)save.Record["name"] == "Dusk Look");
        Assert.Equal("PostFX", category);
        Assert.Equal(0.6, (double)saved["saved_auras"]["postfx"][0]["settings"]["vignette"]["Intensity"], 3);
        app.Show(ScreenId.Play);
        app.Click("play-feature-postfx");
        // The Play PostFX category lists its Clear Post FX row next to the new save.
        app.WaitFor("Label \"Clear Post FX\"", "Label \"Dusk Look\"");
    }

    [Fact]
    public void The_feature_bar_opens_the_builder_of_each_aspect()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.PostEffectsBuilder);

        // The feature bar switches between builders. Location and gear open the scene builder on
        // that aspect, and the scene builder's postfx button leads back to this editor.
        app.Click("pe-feature-location");
        app.WaitFor("Label #sb-character-aspect \"Location,\"");
        app.Click("sb-feature-postfx");
        app.WaitFor("#pe-edit-title");
        app.Click("pe-feature-gear");
        app.WaitFor("Label #sb-character-aspect \"Equipment,\"");
    }

    [Fact]
    public void A_post_fx_built_for_a_campaign_is_saved_into_it_and_listed_there()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.Campaign);
        // Each tree row is pressed in turn to expand it, so the All PostFX add icon only exists
        // after the two rows above it.
        app.Press(TreeRow(app, "Campaign 01"));
        app.Press(TreeRow(app, "Libraries"));
        app.Press(TreeRow(app, "All PostFX").Q(className: "campaign-node__icon--add"));
        app.Type("name-campaign-input", "Moonlit");
        app.Click("name-campaign-ok-btn");

        // In campaign mode the header shows the new name and the campaign it belongs to, and the
        // Person feature button is absent.
        app.WaitFor("Label #pe-header-title \"Moonlit\"", "Label #pe-header-library \" - Campaign 01\"");
        Assert.DoesNotContain("#pe-feature-person", app.Screen);
        app.Click("pe-submenu-vignette");
        TypeInto(app, Stepper(app, "pe-vignette-editor", "Intensity").Q<TextField>(), "0.6");
        app.Click("pe-preview-proceed");
        // The campaign save dialog opens already filled with the name given at creation.
        app.WaitFor("TextField #campaign-save-name-field \"\" = \"Moonlit\"");
        app.Click("campaign-save-confirm-btn");

        app.WaitFor("Label #campaign-section-title \"Campaign 01\"");
        app.Press(TreeRow(app, "Libraries"));
        app.Press(TreeRow(app, "All PostFX"));
        app.WaitFor("Label \"Moonlit\"");
        // The campaign keeps its post effects in the Campaign.List pref. Each entry holds a
        // readable summary of its settings, the full preset and an icon file URI.
        var saved = Pref(app, "Campaign.List")[0]["post_fx"].AsArray().Single(p => (string)p["name"] == "Moonlit");
        Assert.Equal("Intensity 0.6", (string)saved["settings"][0]["value"]);
        Assert.Equal(0.6, (double)saved["preset"]["saved_auras"]["postfx"][0]["settings"]["vignette"]["intensity"], 3);
        // The icon URL is a file URI, and its local path must exist on disk.
        Assert.True(File.Exists(new Uri((string)saved["icon_url"]).LocalPath));
    }

    [Fact]
    public void The_library_takes_in_the_server_outfits_once_adds_the_starters_and_groups_and_searches_them()
    {
        string email = server.CreateAccount(Password);
        string knight = ServerOutfit(server, email, new { name = "Knight", saved_auras = new { hat = new[] { new { item_id = "item-iron-helm" } } } });
        int listed = Count(server, " GET /v1/outfits -> 200");
        string dataDir;
        using (var app = SignIn(server, email))
        {
            app.Show(ScreenId.Play);
            app.Click("play-feature-logo");
            // The logo feature shows every category: the server's Knight under Equipment, and
            // Golden Hour under PostFX, which was never sent to the server.
            app.WaitFor("Label \"Equipment\"", "Label \"Knight\"", "Label \"PostFX\"", "Label \"Golden Hour\"");
            app.Type("side-search-input", "gold");
            // Search dims the cards that do not match "gold" but leaves them in the panel.
            Assert.True(Card(app, "Knight").ClassListContains("side-card--dimmed"));
            Assert.False(Card(app, "Golden Hour").ClassListContains("side-card--dimmed"));
            app.Click("play-feature-equipment");
            app.WaitFor("Label \"Clear Equipment\"", "Label \"Knight\"");
            // Picking Equipment drops other categories' cards altogether, so Card finds nothing
            // and returns null.
            Assert.Null(Card(app, "Golden Hour"));
            Assert.Contains(Saves(app), save => save.Category == "Equipment" && (string)save.Record["id"] == knight);
            // The server picture is stored as a PNG named by the outfit's id somewhere under the
            // Outfits folder.
            Assert.True(File.Exists(Directory.GetFiles(Path.Combine(app.DataDir, "persistent", "Outfits"), knight + ".png", SearchOption.AllDirectories).Single()));
            dataDir = app.DataDir;
        }

        // A second AppHost on the same data folder goes straight to the product-key gate without a
        // login.
        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#activate-button");
        again.Show(ScreenId.Play);
        again.Click("play-feature-logo");
        again.WaitFor("Label \"Knight\"", "Label \"Golden Hour\"");
        // Exactly two save files, Knight and Golden Hour, so the second run added no copies.
        Assert.Equal(2, Saves(again).Count);
        // Only one more outfit list request was made across both runs, so the second run did not
        // fetch the list again.
        Assert.Equal(listed + 1, Count(server, " GET /v1/outfits -> 200"));
    }

    [Fact]
    public void A_save_is_worn_whole_in_one_step()
    {
        string email = server.CreateAccount(Password);
        Knight(server, email);
        using var app = OnPlay(server, email, "play-feature-equipment", "Knight");
        int grants = Count(server, "/grant -> 200");

        app.Press(Card(app, "Knight"));

        // The condition is checked on every poll. The crown and sword labels, and the hat and
        // right-hand mount counts, must always agree, so a state with only one piece worn fails
        // the test at once.
        app.Until(() =>
        {
            bool crown = app.Screen.Contains("Label \"Crystal Crown\""), sword = app.Screen.Contains("Label \"Short Sword\"");
            Assert.Equal(crown, sword);
            Assert.Equal(Worn(app, "hat"), Worn(app, "hand-r"));
            return crown && sword;
        }, () => app.Screen);
        app.WaitFor("Label #play-section-title \"Knight\"", "Label #play-section-type \"  - Equipment\"");
        Assert.Equal((1, 1), (Worn(app, "hat"), Worn(app, "hand-r")));
        Assert.Equal(grants + 1, Count(server, "/grant -> 200"));
    }

    [Fact]
    public void A_save_renamed_on_its_card_keeps_the_new_name()
    {
        string email = server.CreateAccount(Password);
        string id = Knight(server, email);
        using var app = OnPlay(server, email, "play-feature-equipment", "Knight");

        // The rename button swaps the card caption for a text field, and committing it with Return
        // renames the save.
        app.Press(Card(app, "Knight").Q(className: "side-card-action--rename"));
        TypeInto(app, Card(app, "Knight").Q<TextField>(className: "side-card-rename"), "Paladin");

        app.WaitFor("Label \"Paladin\"");
        Assert.DoesNotContain("Label \"Knight\"", app.Screen);
        // The record on disk is found by its id, since its name has changed.
        Assert.Equal("Paladin", (string)Saves(app).Single(save => (string)save.Record["id"] == id).Record["name"]);
    }

    [Fact]
    public void A_save_deleted_after_the_confirmation_is_gone_and_what_it_put_on_stays()
    {
        using var app = WearingKnight(server);

        app.Press(Card(app, "Knight").Q(className: "side-card-action--delete"));
        app.WaitFor("Label #confirm-message \"Are you sure you want to delete \"Knight\"?\"");
        app.Click("confirm-ok-btn");

        app.Until(() => Card(app, "Knight") == null, () => app.Screen);
        Assert.DoesNotContain(Saves(app), save => save.Category == "Equipment");
        app.WaitFor("Label #play-section-title \"Main Library\"", "Label \"Crystal Crown\"", "Label \"Short Sword\"");
    }

    [Fact]
    public void A_save_exported_through_the_file_dialog_is_a_zip_of_manifest_outfit_and_thumbnail()
    {
        string email = server.CreateAccount(Password);
        string id = Knight(server, email);
        using var app = OnPlay(server, email, "play-feature-equipment", "Knight");
        string zip = Path.Combine(app.DataDir, "knight.zip");
        // Queues the path that the next file dialog returns, so the export writes there without
        // user input.
        SFB.StandaloneFileBrowser.Enqueue(zip);

        app.Press(Card(app, "Knight").Q(className: "side-card-action--export"));

        app.Until(() => File.Exists(zip), () => "the zip at " + zip);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        // Order sorts the entry names, so the comparison does not depend on the order the entries
        // were written.
        Assert.Equal(new[] { "manifest.json", "outfit.json", "thumbnail.png" }, archive.Entries.Select(e => e.FullName).Order());
        using var outfit = new StreamReader(archive.GetEntry("outfit.json").Open());
        Assert.Equal(id, (string)JsonNode.Parse(outfit.ReadToEnd())["id"]);
    }

    [Fact]
    public void A_save_loaded_from_a_zip_overwrites_its_namesake_after_asking_and_a_bad_file_is_refused_in_the_modal()
    {
        string email = server.CreateAccount(Password);
        string id = Knight(server, email);
        using var app = OnPlay(server, email, "play-feature-equipment", "Knight");
        // The bad file has a .zip name but plain text inside. The good one is built with the id
        // "shared-knight" and an iron helm.
        string bad = Path.Combine(app.DataDir, "notes.zip"), good = Path.Combine(app.DataDir, "knight.zip");
        File.WriteAllText(bad, "not an outfit");
        OutfitZip(good, new { name = "Knight", id = "shared-knight", saved_auras = new { hat = new[] { new { item_id = "item-iron-helm" } } } });

        app.Click("play-load-btn");
        // Each path is queued just before the browse click whose dialog uses it.
        SFB.StandaloneFileBrowser.Enqueue(bad);
        app.Click("import-browse-btn");
        // A refused file leaves the modal open with a status message, so a second file can be
        // tried in the same modal.
        app.WaitFor("Label #import-outfit-status \"'notes.zip' is not a Garvolin outfit file.\"");
        SFB.StandaloneFileBrowser.Enqueue(good);
        app.Click("import-browse-btn");
        app.WaitFor("Label #confirm-message \"A save named \u201cKnight\u201d already exists in Equipment. Overwrite it?\"");
        app.Click("confirm-ok-btn");

        app.WaitFor("Label #play-section-title \"Knight\"", "Label \"Iron Helm\"");
        Assert.Null(app.Root.Q("import-outfit-modal"));
        var (_, saved) = Assert.Single(Saves(app), save => save.Category == "Equipment");
        // The overwrite keeps the existing save's id rather than "shared-knight", and takes the
        // imported helm in place of the crown and sword.
        Assert.Equal((id, "item-iron-helm"), ((string)saved["id"], (string)saved["saved_auras"]["hat"][0]["item_id"]));
        Assert.True(Card(app, "Knight").ClassListContains("side-card--selected"));
    }

    [Fact]
    public void A_new_save_in_a_category_is_named_saved_and_opens_that_category_builder()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.Play);
        app.Click("play-feature-person");

        // A new save is first named in a prompt. It is then filed under the open category and that
        // category's builder opens.
        app.Click("side-new-outfit");
        app.WaitFor("Label #name-campaign-message \"Name your person\"");
        app.Type("name-campaign-input", "Fae Self");
        app.Click("name-campaign-ok-btn");

        app.WaitFor("Label #sb-character-aspect \"Person,\"");
        Assert.Equal("Person", Assert.Single(Saves(app), save => (string)save.Record["name"] == "Fae Self").Category);
    }

    [Fact]
    public void Clearing_a_category_takes_off_what_it_wears_and_changes_no_save()
    {
        using var app = WearingKnight(server);
        string before = Saves(app).Single(save => save.Category == "Equipment").Record.ToJsonString();

        app.Press(app.Root.Q("side-clear-all"));

        app.Until(() => !app.Screen.Contains("Label \"Crystal Crown\"") && !app.Screen.Contains("Label \"Short Sword\""), () => app.Screen);
        // Clearing switches off every mount under both slots.
        Assert.Equal((0, 0), (Worn(app, "hat"), Worn(app, "hand-r")));
        Assert.Equal(before, Saves(app).Single(save => save.Category == "Equipment").Record.ToJsonString());
    }

    [Fact]
    public void Hotkeys_assigned_cleared_and_the_hotbar_stepped_are_kept_across_a_restart()
    {
        string email = server.CreateAccount(Password);
        string id = Knight(server, email);
        string dataDir;
        using (var app = OnPlay(server, email, "play-feature-equipment", "Knight"))
        {
            // Key 0 is bound by dragging the card onto it. Key 1 is bound through its menu and
            // then cleared again.
            app.Drag(Card(app, "Knight"), Hotkey(app, 0));
            Bind(app, 1, "Equipment", "Knight");
            app.RightClick(Hotkey(app, 1));
            app.Press(MenuItem(app, "Clear"));
            // Stepping the hotbar up shows hotbar 2, whose first key is labelled Shift-1.
            app.Click("play-hotbar-up");
            app.WaitFor("Label #play-hotbar-number \"2\"", "Label \"Shift-1\"");
            dataDir = app.DataDir;
        }

        using var again = new AppHost(server.BaseUrl, dataDir);
        again.WaitFor("#activate-button");
        again.Show(ScreenId.Play);
        again.Click("play-feature-equipment");
        again.WaitFor("Label \"Knight\"", "Label #play-hotbar-number \"2\"", "Label \"Shift-1\"");
        var bindings = Pref(again, "Play.Hotkeys");
        // Play.Hotkeys keeps key 0's outfit id and a null for the cleared key 1. Play.ShownHotbar
        // stores 1 while the label reads 2.
        Assert.Equal((id, null, 1), ((string)bindings[0]["outfit_id"], bindings[1], (int)Pref(again, "Play.ShownHotbar")));
        again.Click("play-hotbar-down");
        again.WaitFor("Label #play-hotbar-number \"1\"", "Label \"1\"");
        // After stepping back down, key 0's binding from before the restart still wears the
        // Knight.
        again.Press(Hotkey(again, 0));
        again.WaitFor("Label \"Crystal Crown\"", "Label \"Short Sword\"");
    }

    [Fact]
    public void A_hotkey_press_wears_its_save_and_a_narrowed_binding_only_its_scope()
    {
        string email = server.CreateAccount(Password);
        Knight(server, email);
        ServerOutfit(server, email, new { name = "Adventurer", saved_auras = new { hair = new[] { new { item_id = "item-braided-hair" } }, hat = new[] { new { item_id = "item-iron-helm" } } } });
        using var app = OnPlay(server, email, "play-feature-logo", "Adventurer");
        // Adventurer holds hair and a helm but is bound to key 1 only for Person, so its press
        // puts on the hair and not the helm.
        Bind(app, 1, "Person", "Adventurer");
        app.Click("play-hotbar-up");
        Bind(app, 0, "Equipment", "Knight"); // Shift-1

        // Alpha2 fires the first hotbar's key 1 even though hotbar 2 is shown.
        app.Key(KeyCode.Alpha2);
        app.WaitFor("Label \"Braided Hair\"");
        Assert.DoesNotContain("Label \"Iron Helm\"", app.Screen);
        // Shift with keypad 1 fires hotbar 2's key 0. The Knight goes on and the braided hair from
        // the earlier press stays.
        app.Key(KeyCode.Keypad1, EventModifiers.Shift);
        app.WaitFor("Label \"Braided Hair\"", "Label \"Crystal Crown\"", "Label \"Short Sword\"");
    }

    [Fact]
    public void Everything_Equipped_removes_a_piece_and_opens_the_builder_to_edit_one_or_add()
    {
        using var app = WearingKnight(server);

        app.Press(Equipped(app, "Crystal Crown").Q(className: "play-equipped-action--delete"));
        app.Until(() => !app.Screen.Contains("Label \"Crystal Crown\""), () => app.Screen);
        // Deleting the crown switches off only the hat mount, and the sword in the right hand
        // stays.
        Assert.Equal((0, 1), (Worn(app, "hat"), Worn(app, "hand-r")));

        // Edit opens the scene builder on the Equipment aspect and the Weapon slot with the sword
        // selected.
        app.Press(Equipped(app, "Short Sword").Q(className: "play-equipped-action--edit"));
        app.WaitFor("Label #sb-character-aspect \"Equipment,\"", "Label #sb-character-slot \"Weapon\"", "Label #sb-equipped-name \"Short Sword\"");
        app.Show(ScreenId.Play);
        // The add row in the Location list opens the builder on the Location aspect.
        app.Press(app.Root.Q("play-equipped-list-location").Q(className: "play-equipped-item--add"));
        app.WaitFor("Label #sb-character-aspect \"Location,\"");
    }

    [Fact]
    public void The_post_effect_buttons_open_the_PostFX_editor_on_their_effect_and_PostFX_on_the_save_first_one()
    {
        using var app = SignIn(server, out _);
        app.Show(ScreenId.Play);
        // An effect button on Play opens the post effects editor on that effect.
        app.Click("play-effect-distortion");
        app.WaitFor("Label #pe-edit-title \"Distortion\"");

        app.Show(ScreenId.Play);
        app.Click("play-feature-postfx");
        app.WaitFor("Label \"Golden Hour\"");
        app.Press(Card(app, "Golden Hour"));
        app.WaitFor("Label #play-section-title \"Golden Hour\"");
        // With a PostFX save worn, this button opens the editor on its first effect, and the
        // volume already holds the save's bloom intensity of 1.5.
        app.Click("play-postfx-btn");
        app.WaitFor("Label #pe-edit-title \"Bloom\"");
        Assert.Equal(1.5f, Override<Bloom>(app).intensity.value);
    }

    // Requests the stand-in has answered so far whose log line holds the text; tests run one at a time.
    static int Count(BackendStandIn server, string request) => server.Requests.Split('\n').Count(line => line.Contains(request));
}
