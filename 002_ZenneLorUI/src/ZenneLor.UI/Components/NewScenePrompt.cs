using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Starting a new scene straight over unsaved changes would throw the changes away,
/// so this asks first whether to save them. With no unsaved changes it clears at once.
/// </summary>
public static class NewScenePrompt
{
    public static void Run(VisualElement host, DraftStore draftStore,
        System.Action<System.Action> saveThen, System.Action clear)
    {
        if (!draftStore.IsDirty)
        {
            clear();
            return;
        }

        var confirm = new ConfirmModal(
            "New Scene - Would you like to save the changes on your current scene before clearing?",
            "Yes", "No", false, "Cancel");
        confirm.Confirmed += () =>
        {
            confirm.RemoveFromHierarchy();
            saveThen(clear);
        };
        confirm.Cancelled += () =>
        {
            confirm.RemoveFromHierarchy();
            clear();
        };
        confirm.Dismissed += () => confirm.RemoveFromHierarchy();
        host.Add(confirm);
    }
}
