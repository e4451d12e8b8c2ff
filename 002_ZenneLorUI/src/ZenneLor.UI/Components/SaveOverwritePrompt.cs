using System;
using VelvoVo.ZenneLor.Contracts.Outfits;
using VelvoVo.ZenneLor.Contracts.Slots;
using VelvoVo.ZenneLor.Core.Outfits;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// A name can only mean one outfit in a category, so saving over an existing one asks
/// first.
/// </summary>
public static class SaveOverwritePrompt
{
    /// <summary>
    /// When a save named <paramref name="name"/> already exists in <paramref name="category"/>,
    /// asks before <paramref name="proceed"/> runs, handing it the save to replace (or
    /// null, brand new). <paramref name="suspendWhilePrompting"/> hides for the duration,
    /// for a flyout the prompt would otherwise render behind.
    /// </summary>
    public static void Run(VisualElement host, OutfitStore outfits,
        string name, SlotAspect category,
        Action<EquippableGroupDto> proceed,
        VisualElement suspendWhilePrompting = null, Action cancelled = null)
    {
        var existing = OutfitLookup.FindByName(outfits, name, category);
        if (existing == null)
        {
            proceed(null);
            return;
        }

        if (suspendWhilePrompting != null)
        {
            suspendWhilePrompting.style.display = DisplayStyle.None;
        }

        var confirm = new ConfirmModal(
            $"A save named “{name}” already exists in {OutfitContent.SectionTitle(category)}. Overwrite it?",
            "Overwrite", "Cancel", false, null);
        void Restore()
        {
            confirm.RemoveFromHierarchy();
            if (suspendWhilePrompting != null)
            {
                suspendWhilePrompting.style.display = DisplayStyle.Flex;
            }
        }
        confirm.Confirmed += () => { Restore(); proceed(existing); };
        confirm.Cancelled += () => { Restore(); cancelled?.Invoke(); };
        host.Add(confirm);
    }
}
