using System;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.Core.Scenes;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The confirmation a save may owe the user: the name already belongs to another save
/// in the category. A self-overwrite is no collision: a scene whose own save is already
/// open must be able to save again. The existing record is passed on to proceed, or
/// null when there is none.
/// </summary>
public static class SaveOverwritePrompt
{
    public static void Run(
        VisualElement host,
        LanguageStore languageStore,
        OutfitStore outfits,
        string name,
        SlotAspect category,
        Action<EquippableGroupDto> proceed,
        VisualElement suspendWhilePrompting = null,
        Action cancelled = null,
        DraftStore draft = null)
    {
        var existing = OutfitLookup.FindByName(outfits, name, category);
        if (existing == null)
        {
            proceed(null);
            return;
        }

        // The scene's own save is the one option that never asks.
        var current = draft != null ? OutfitLookup.FindById(outfits, draft.SceneId) : null;
        if (current != null && existing.id == current.id)
        {
            proceed(existing);
            return;
        }

        var section = OutfitContent.SectionTitle(languageStore, category);
        Ask(
            host,
            languageStore,
            languageStore.Translate("A save named “{0}” already exists in {1}. Overwrite it?", name, section),
            () => proceed(existing),
            suspendWhilePrompting,
            cancelled);
    }

    private static void Ask(
        VisualElement host,
        LanguageStore languageStore,
        string message,
        Action confirmed,
        VisualElement suspendWhilePrompting,
        Action cancelled)
    {
        if (suspendWhilePrompting != null) suspendWhilePrompting.style.display = DisplayStyle.None;

        void Restore()
        {
            if (suspendWhilePrompting != null) suspendWhilePrompting.style.display = DisplayStyle.Flex;
        }

        var confirm = new ConfirmModal(
            message,
            languageStore.Translate("Overwrite"),
            languageStore.Translate("Cancel"));
        confirm.Confirmed += () =>
        {
            confirm.RemoveFromHierarchy();
            Restore();
            confirmed();
        };
        confirm.Cancelled += () =>
        {
            confirm.RemoveFromHierarchy();
            Restore();
            cancelled?.Invoke();
        };
        host.Add(confirm);
    }
}
