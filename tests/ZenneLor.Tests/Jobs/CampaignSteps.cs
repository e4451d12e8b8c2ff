using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The user's steps on the Campaign screen on what has no name: a tree row found by its label, the row's
// action buttons; and what the avatar wears.
static class CampaignSteps
{
    public const string Password = "Camp-pass1";

    // Signs a new account in through Login and opens the Campaign screen behind the product-key gate.
    public static AppHost OpenCampaign(BackendStandIn server)
    {
        string email = server.CreateAccount(Password);
        var app = new AppHost(server.BaseUrl);
        app.WaitFor("#login-button");
        app.Type("email-field", email);
        app.Type("password-field", Password);
        app.Click("login-button");
        app.WaitFor("#activate-button");
        app.Show(VelvoVo.ZenneLor.UI.Navigation.ScreenId.Campaign);
        return app;
    }

    // In the builder: puts the Crystal Crown (a hat) on.
    public static void WearCrown(AppHost app)
    {
        app.Until(() => app.Root.Q("sb-item-item-crystal-crown") != null, () => $"the crown in the builder:\n{app.Screen}");
        app.Click("sb-item-item-crystal-crown");
        app.WaitFor("Label #sb-equipped-name \"Crystal Crown\"");
        app.Until(() => Worn(app, "hat").Any(), () => "the crown mounted");
    }

    // What the avatar wears in a slot: the objects mounted under the slot's anchor.
    public static IEnumerable<GameObject> Worn(AppHost app, string slot)
    {
        Transform anchor = app.Scene.Bootstrapper.transform.parent.gameObject.GetComponentInChildren<SlotAnchors>().GetAnchor(slot);
        for (int i = 0; i < anchor.childCount; i++) yield return anchor.GetChild(i).gameObject;
    }

    // From Campaign 01's All Characters: a new character built in the builder with the crown on, saved back to the campaign.
    public static void BuildCharacter(AppHost app, string name)
    {
        app.ClickText("Campaign 01");
        app.ClickText("Libraries");
        ClickAction(app, "All Characters", "campaign-node__icon--add");
        app.WaitFor("Label #name-campaign-message \"Name your character\"");
        app.Type("name-campaign-input", name);
        app.Click("name-campaign-ok-btn");
        app.WaitFor($"Label #sb-character-name \"{name}\"", "Label #sb-character-library \" - Campaign 01\"");
        app.Click("sb-feature-gear");
        WearCrown(app);
        app.Click("sb-preview-proceed");
        app.WaitFor($"TextField #campaign-save-name-field \"\" = \"{name}\"");
        app.Click("campaign-save-confirm-btn");
        app.WaitFor("#campaign-add-btn");
    }

    // The tree row (or thumb, by its class) holding that label.
    public static VisualElement Row(AppHost app, string label, string rowClass = "tree-node__row", VisualElement within = null)
    {
        var row = ScreenText.Lines(within ?? app.Root).OfType<TextElement>().Where(e => e.text == label)
            .Select(e => Ancestors(e).FirstOrDefault(a => a.ClassListContains(rowClass))).FirstOrDefault(r => r != null);
        Assert.True(row != null, $"No \"{label}\" in a {rowClass} shown:\n{app.Screen}");
        return row;
    }

    // One of a row's action buttons (e.g. "campaign-node__copy").
    public static void ClickAction(AppHost app, string label, string actionClass, string rowClass = "tree-node__row") =>
        app.Press(Row(app, label, rowClass).Q(className: actionClass));

    // Types into the in-place rename box (by its class) and presses Enter.
    public static void TypeInPlace(AppHost app, string fieldClass, string text)
    {
        app.Type(app.Root.Q<TextField>(className: fieldClass), text);
        app.Key(KeyCode.Return);
    }

    // The campaigns as PlayerPrefs holds them.
    public static JsonArray SavedCampaigns(AppHost app)
    {
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(app.DataDir, "playerprefs.json")));
        return JsonNode.Parse((string)prefs["Campaign.List"]).AsArray();
    }

    static IEnumerable<VisualElement> Ancestors(VisualElement e)
    {
        for (var at = e.parent; at != null; at = at.parent) yield return at;
    }
}
