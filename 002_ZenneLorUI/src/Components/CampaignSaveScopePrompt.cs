using System;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.UI.Navigation;
using VelvoVo.ZenneLor.UI.Screens.Play;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // Asks whether a save while editing goes just to this encounter or to the
    // library. Only asked when there's actually a choice to make: the session
    // edits an encounter's own item. Otherwise the save goes to the library.
    public static class CampaignSaveScopePrompt
    {
        public static void Run(VisualElement host, LanguageStore languageStore, CampaignBuildSession session, Action<bool> proceed)
        {
            if (!session.EditsEncounterItem)
            {
                proceed.Invoke(false);
                return;
            }

            var prompt = new ConfirmModal(
                languageStore.Translate("Save “{0}” just for “{1}”, or in the library, wherever it's used?", session.TargetName, session.EncounterName),
                languageStore.Translate("This encounter"),
                languageStore.Translate("Library"),
                true,
                languageStore.Translate("Cancel"));
            prompt.Confirmed += () =>
            {
                prompt.RemoveFromHierarchy();
                proceed.Invoke(true);
            };
            prompt.Cancelled += () =>
            {
                prompt.RemoveFromHierarchy();
                proceed.Invoke(false);
            };
            prompt.Dismissed += () => prompt.RemoveFromHierarchy();
            host.Add(prompt);
        }
    }
}
