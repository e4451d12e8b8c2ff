using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Runtime.Adapters.Equipment;
using Xunit;
using ZenneLor.Tests.App;
using ZenneLor.Tests.Runtime;

namespace ZenneLor.Tests.Jobs;

// The user's steps on the Campaign screen that the screen text has no name for: a tree row found by its
// label, the row's action buttons, a drag with the pointer; and what the avatar wears.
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
        ClickOn(app, app.Root.Q("sb-item-item-crystal-crown"));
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
        ClickText(app, "Campaign 01");
        ClickText(app, "Libraries");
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

    // The shown element with that text: a label, or a button whose text it is.
    public static TextElement Text(AppHost app, string text, VisualElement within = null) =>
        Shown(within ?? app.Root).OfType<TextElement>().FirstOrDefault(e => e.text == text);

    // A click where the text is: on the element the pointer picks there (an ignored label passes it to its parent).
    public static void ClickText(AppHost app, string text)
    {
        VisualElement target = Text(app, text);
        Assert.True(target != null, $"No \"{text}\" shown to click:\n{app.Screen}");
        while (target.pickingMode == PickingMode.Ignore) target = target.parent;
        ClickOn(app, target);
    }

    // A left click on the element: pointer down, up, then the click.
    public static void ClickOn(AppHost app, VisualElement target)
    {
        Assert.True(target != null && target.enabledInHierarchy, $"Nothing enabled to click:\n{app.Screen}");
        target.Focus();
        using (var down = PointerDownEvent.GetPooled()) { down.target = target; down.pressedButtons = 1; down.clickCount = 1; target.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled()) { up.target = target; up.clickCount = 1; target.SendEvent(up); }
        using (var click = ClickEvent.GetPooled()) { click.target = target; click.clickCount = 1; target.SendEvent(click); }
        app.Frames(1);
    }

    // The tree row (or thumb, by its class) holding that label.
    public static VisualElement Row(AppHost app, string label, string rowClass = "tree-node__row", VisualElement within = null)
    {
        var row = Shown(within ?? app.Root).OfType<TextElement>().Where(e => e.text == label)
            .Select(e => Ancestors(e).FirstOrDefault(a => a.ClassListContains(rowClass))).FirstOrDefault(r => r != null);
        Assert.True(row != null, $"No \"{label}\" in a {rowClass} shown:\n{app.Screen}");
        return row;
    }

    // One of a row's action buttons (e.g. "campaign-node__copy").
    public static void ClickAction(AppHost app, string label, string actionClass, string rowClass = "tree-node__row") =>
        ClickOn(app, Row(app, label, rowClass).Q(className: actionClass));

    // Types into the in-place rename box (by its class) and presses Enter.
    public static void TypeInPlace(AppHost app, string fieldClass, string text) =>
        TypeInto(app, app.Root.Q<TextField>(className: fieldClass), text, KeyCode.Return);

    // Focuses a field and types into it; a key, when given, is pressed there after.
    public static void TypeInto(AppHost app, TextField field, string text, KeyCode? key = null)
    {
        Assert.True(field != null, $"No field to type into:\n{app.Screen}");
        field.Focus();
        field.value = text;
        app.Frames(1);
        if (key != null) Key(app, key.Value);
    }

    public static void Key(AppHost app, KeyCode key)
    {
        var target = app.Root.focusController?.focusedElement as VisualElement ?? app.Root;
        using (var down = KeyDownEvent.GetPooled(key == KeyCode.Return ? '\n' : '\0', key, EventModifiers.None)) { down.target = target; target.SendEvent(down); }
        app.Frames(1);
    }

    // The campaigns as PlayerPrefs holds them.
    public static JsonArray SavedCampaigns(AppHost app)
    {
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(app.DataDir, "playerprefs.json")));
        return JsonNode.Parse((string)prefs["Campaign.List"]).AsArray();
    }

    // The stand-in lays nothing out: the tree gets a plain column, each row 20 px high with its children below.
    public static void LayOutTree(AppHost app) => Stack(app.Root.Q<ScrollView>("campaign-tree").contentContainer, 0f);

    static float Stack(VisualElement e, float top)
    {
        if (e.resolvedStyle.display == DisplayStyle.None) return 0f;
        float height = 0f;
        if (e.ClassListContains("tree-node__row") || e.childCount == 0) height = 20f;
        else foreach (var child in e.Children()) height += Stack(child, height);
        e.style.left = 0f;
        e.style.top = top;
        e.style.width = 300f;
        e.style.height = height;
        return height;
    }

    public static Vector2 Centre(VisualElement e) => e.worldBound.center;

    // A press on an element, a move to the point (past the drag threshold) and the release there.
    public static void Drag(AppHost app, VisualElement from, Vector2 to)
    {
        Vector2 start = Centre(from);
        void Send<T>(Vector2 at, int pressed) where T : PointerEventBase<T>, new()
        {
            using var e = PointerEventBase<T>.GetPooled();
            e.target = from;
            e.position = new Vector3(at.x, at.y, 0f);
            e.pressedButtons = pressed;
            from.SendEvent(e);
        }
        Send<PointerDownEvent>(start, 1);
        Send<PointerMoveEvent>(new Vector2((start.x + to.x) / 2f, (start.y + to.y) / 2f), 1);
        Send<PointerMoveEvent>(to, 1);
        Send<PointerUpEvent>(to, 0);
        app.Frames(1);
    }

    static IEnumerable<VisualElement> Ancestors(VisualElement e)
    {
        for (var at = e.parent; at != null; at = at.parent) yield return at;
    }

    static IEnumerable<VisualElement> Shown(VisualElement e)
    {
        if (e.resolvedStyle.display == DisplayStyle.None || !e.visible) yield break;
        yield return e;
        foreach (var child in e.Children().ToArray())
            foreach (var shown in Shown(child)) yield return shown;
    }
}
