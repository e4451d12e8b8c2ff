using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Campaign;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The user's steps on the Play and Post Effects screens on what has no name: a row's keypad, a card's action
// buttons, a hotbar's menu.
public partial class PlayAndPostEffectsTests
{
    const string Password = "Play-pass1";

    // Signs a new account in through Login; the product-key gate is where it lands.
    static AppHost SignIn(BackendStandIn server, out string email, string dataDir = null)
    {
        email = server.CreateAccount(Password);
        return SignIn(server, email, dataDir);
    }

    static AppHost SignIn(BackendStandIn server, string email, string dataDir = null)
    {
        var app = new AppHost(server.BaseUrl, dataDir);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        return app;
    }

    // Types into a field and, as Enter does, commits it.
    static void TypeInto(AppHost app, TextField field, string text)
    {
        app.Type(field, text);
        app.Key(KeyCode.Return);
    }

    // A frame that takes that long, as when the user waits: the draft autosave writes after two quiet seconds.
    static void QuietSeconds(float seconds) => UnityEngine.StandIn.Player.Frame(seconds);

    // The stepper slider of an effect editor's row ("pe-bloom-editor", "Intensity").
    static StepperSliderElement Stepper(AppHost app, string editor, string label) =>
        app.Root.Q(editor).Query(className: "pe-edit-row").ToList()
            .Single(row => row.Q<Label>().text == label).Q<StepperSliderElement>();

    static VolumeProfile Profile(AppHost app) =>
        app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<Volume>().sharedProfile;

    static T Override<T>(AppHost app) where T : VolumeComponent
    {
        Assert.True(Profile(app).TryGet(out T component));
        return component;
    }

    // A PlayerPrefs value as the data folder holds it, parsed when it is JSON.
    static JsonNode Pref(AppHost app, string key)
    {
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(app.DataDir, "playerprefs.json")));
        var value = prefs?[key];
        return value is JsonValue text && text.TryGetValue(out string json) && (json.StartsWith('{') || json.StartsWith('[')) ? JsonNode.Parse(json) : value;
    }

    static VisualElement TreeRow(AppHost app, string label) =>
        app.Root.Query(className: "tree-node__row").ToList().First(row => row.Q<Label>()?.text == label);

    // The account's library on disk: each save's category folder and record.
    static List<(string Category, JsonNode Record)> Saves(AppHost app)
    {
        var root = Path.Combine(app.DataDir, "persistent", "Outfits");
        return !Directory.Exists(root) ? new() : Directory.GetFiles(root, "*.json", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).StartsWith('_'))
            .Select(path => (Path.GetFileName(Path.GetDirectoryName(path)), JsonNode.Parse(File.ReadAllText(path))))
            .ToList();
    }

    // An outfit the account saved on the server (another device, an older version), with its picture.
    static string ServerOutfit(BackendStandIn server, string email, object outfit)
    {
        using var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        var login = http.PostAsync("/v1/auth/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = email, ["password"] = Password })).Result;
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)JsonNode.Parse(login.Content.ReadAsStringAsync().Result)["access_token"]);
        string id = (string)JsonNode.Parse(http.PostAsJsonAsync("/v1/outfits", outfit).Result.Content.ReadAsStringAsync().Result)["id"];
        http.PostAsync("/v1/outfits/image/" + id, new ByteArrayContent(new Texture2D(2, 2).EncodeToPNG())).Result.EnsureSuccessStatusCode();
        return id;
    }

    // The save card in the side panel whose caption reads that name.
    static VisualElement Card(AppHost app, string name) =>
        app.Root.Query(className: "side-card").ToList().FirstOrDefault(card => card.Q<Label>(className: "side-card-title")?.text == name);

    // A save of a hat and a sword, on the server for this account: the library takes it in at the first Play.
    static string Knight(BackendStandIn server, string email) => ServerOutfit(server, email, new
    {
        name = "Knight",
        saved_auras = new Dictionary<string, object>
        {
            ["hat"] = new[] { new { item_id = "item-crystal-crown" } },
            ["hand-r"] = new[] { new { item_id = "item-short-sword" } },
        },
    });

    // Play, signed in, opened on a category whose save shows.
    static AppHost OnPlay(BackendStandIn server, string email, string feature, string shows)
    {
        var app = SignIn(server, email);
        app.Show(ScreenId.Play);
        app.Click(feature);
        app.WaitFor($"Label \"{shows}\"");
        return app;
    }

    // Play, with the Knight save worn from its card.
    static AppHost WearingKnight(BackendStandIn server)
    {
        string email = server.CreateAccount(Password);
        Knight(server, email);
        var app = OnPlay(server, email, "play-feature-equipment", "Knight");
        app.Press(Card(app, "Knight"));
        app.WaitFor("Label \"Crystal Crown\"");
        return app;
    }

    // The mounts switched on under a slot's anchor.
    static int Worn(AppHost app, string slot)
    {
        var anchor = app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<SlotAnchors>().GetAnchor(slot);
        return Enumerable.Range(0, anchor.childCount).Count(i => anchor.GetChild(i).gameObject.activeInHierarchy);
    }

    // An outfit file as another player's export would be: a zip of manifest.json, outfit.json and thumbnail.png.
    static void OutfitZip(string path, object outfit)
    {
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        void Entry(string name, byte[] bytes)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
        Entry("manifest.json", JsonSerializer.SerializeToUtf8Bytes(new { formatVersion = 2, name = "Knight", category = "Equipment", hasThumbnail = true }));
        Entry("outfit.json", JsonSerializer.SerializeToUtf8Bytes(outfit));
        Entry("thumbnail.png", new Texture2D(2, 2).EncodeToPNG());
    }

    // A Quick Save Key on the first shown hotbar row (0-7).
    static VisualElement Hotkey(AppHost app, int index) => app.Root.Query<Button>(className: "play-hotkey").ToList()[index];

    // The open popup menu's row with that label.
    static VisualElement MenuItem(AppHost app, string label) =>
        app.Root.Query(className: "popup-menu__item").ToList().Single(row => row.Q<Label>().text == label);

    // A card of the open library picker.
    static VisualElement PickerCard(AppHost app, string title) =>
        app.Root.Q<ImportLibraryModal>().Query(className: "side-card").ToList().Single(card => card.Q<Label>(className: "side-card-title").text == title);

    // A right click on a Quick Save Key, a category in its menu, and a save in the picker that opens.
    static void Bind(AppHost app, int key, string category, string save)
    {
        app.RightClick(Hotkey(app, key));
        app.Press(MenuItem(app, category));
        app.Press(PickerCard(app, save));
    }

    // An Everything Equipped piece, by the name it shows.
    static VisualElement Equipped(AppHost app, string name) =>
        app.Root.Query(className: "play-equipped-item").ToList().Single(item => item.Q<Label>()?.text == name);
}
