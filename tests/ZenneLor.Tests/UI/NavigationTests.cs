/*
 * Checks back navigation. ScreenRouter shows registered screens in _layer and records them in
 * NavigationHistory. BackNavigator walks that history, skipping screens that are not back targets,
 * putting the captured selection into PlayEntryIntent and waiting for NavigationGuard to let it go
 * on. Each screen is a VisualElement named after its ScreenId, so Shown reads the name of the
 * layer's first child.
 */
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;

namespace ZenneLor.Tests.UI;

public class NavigationTests
{
    readonly VisualElement _layer = new();
    readonly NavigationHistory _history = new();
    readonly PlayEntryIntent _playEntry = new();
    readonly NavigationGuard _guard = new();
    readonly ScreenRouter _router;
    readonly BackNavigator _back;

    public NavigationTests()
    {
        _router = new ScreenRouter(_layer, _history);
        foreach (var id in new[] { ScreenId.Login, ScreenId.Build, ScreenId.Settings, ScreenId.Play, ScreenId.CharacterBuilder })
        {
            _router.Register(id, () => new VisualElement { name = id.ToString() });
        }
        _back = new BackNavigator(_history, _router, new BuilderEntryIntent(), _playEntry, _guard);
    }

    string Shown => _layer[0].name;

    [Fact]
    public void Back_skips_screens_that_are_not_back_targets_and_returns_to_the_one_before()
    {
        _router.Show(ScreenId.Build);
        _router.Show(ScreenId.Settings);
        _router.Show(ScreenId.Play);

        // From Play, back skips Settings and lands on Build.
        _back.GoBack();

        Assert.Equal("Build", Shown);
        Assert.Equal(1, _layer.childCount);
        // Build was the first screen shown, so no history is left.
        Assert.False(_back.CanGoBack);
    }

    [Fact]
    public void Back_restores_the_selection_captured_when_the_screen_was_left()
    {
        _router.Show(ScreenId.Play);
        // The captor is called when Play is left, and its snapshot is stored for the way back.
        _back.SetCaptor(() => new SelectionSnapshot { PlayTarget = new PlayEntryIntent.PlayTarget { OutfitId = "outfit-7", AllSaves = true } });
        _router.Show(ScreenId.CharacterBuilder);

        _back.GoBack();

        Assert.Equal("Play", Shown);
        var restored = _playEntry.Consume();
        Assert.Equal("outfit-7", restored?.OutfitId);
        Assert.True(restored?.AllSaves);
    }

    [Fact]
    public void Back_waits_for_the_unsaved_changes_guard_to_proceed()
    {
        Action proceed = null;
        // The guard keeps the navigate action instead of running it, so the screen stays until
        // proceed is called.
        _guard.Set(navigate => proceed = navigate);
        _router.Show(ScreenId.Build);
        _router.Show(ScreenId.CharacterBuilder);

        _back.GoBack();
        Assert.Equal("CharacterBuilder", Shown);
        Assert.True(_back.CanGoBack);

        proceed();
        Assert.Equal("Build", Shown);
        Assert.False(_back.CanGoBack);
    }

    [Fact]
    public void Showing_login_clears_the_history()
    {
        _router.Show(ScreenId.Build);
        _router.Show(ScreenId.Play);
        // Showing Login empties the history, so GoBack changes nothing.
        _router.Show(ScreenId.Login);

        _back.GoBack();

        Assert.False(_back.CanGoBack);
        Assert.Equal("Login", Shown);
    }
}
