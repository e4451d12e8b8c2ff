/*
 * Clears the scene draft on request, asking first only when it has unsaved changes: a clean draft
 * clears at once, while a dirty one gets a modal on host whose outcomes save then clear, clear
 * without saving, or keep the draft.
 */
using System;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The New Scene button's prompt. A dirty draft gets the question; a clean one clears
/// straight away.
/// </summary>
public static class NewScenePrompt
{
    public static void Run(
        VisualElement host,
        LanguageStore languageStore,
        DraftStore draftStore,
        Action<Action> saveThen,
        Action clear)
    {
        if (!draftStore.IsDirty)
        {
            clear();
            return;
        }

        var confirm = new ConfirmModal(
            languageStore.Translate("New Scene - Would you like to save the changes on your current scene before clearing?"),
            languageStore.Translate("Yes"),
            languageStore.Translate("No"),
            dismissLabel: languageStore.Translate("Cancel"));
        confirm.Confirmed += () =>
        {
            confirm.RemoveFromHierarchy();
            // The clear step is passed to saveThen as its continuation rather than called here, so
            // clearing waits on the save.
            saveThen(clear);
        };
        confirm.Cancelled += () =>
        {
            confirm.RemoveFromHierarchy();
            clear();
        };
        // Closing the modal without choosing leaves the draft and its dirty state untouched.
        confirm.Dismissed += () => confirm.RemoveFromHierarchy();
        host.Add(confirm);
    }
}
