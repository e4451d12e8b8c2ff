/*
 * Fills the UIDocument's root from a template and returns a router built on its "screen-layer"
 * element. BindUpdateNotice takes that router, so it runs after Initialise.
 */
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Updates;
using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI
{
    public sealed class UiCompositionRoot
    {
        private readonly UIDocument _uiDocument;

        public UiCompositionRoot(UIDocument uiDocument)
        {
            _uiDocument = uiDocument;
        }

        public ScreenRouter Initialise(VisualTreeAsset rootTemplate, NavigationHistory history)
        {
            VisualElement root = _uiDocument.rootVisualElement;
            // Clearing first keeps repeated calls from stacking a second copy of the template.
            root.Clear();

            rootTemplate.CloneTree(root);

            // Q returns the first descendant with this name, so the template must contain it.
            VisualElement screenLayer = root.Q("screen-layer");
            return new ScreenRouter(screenLayer, history);
        }

        public void BindUpdateNotice(UpdateStore updateStore, LanguageStore languageStore, ScreenRouter router, NavigationGuard navigationGuard, SettingsEntryIntent settingsEntry)
        {
            _ = new UpdateNotice(_uiDocument.rootVisualElement, updateStore, languageStore, router, navigationGuard, settingsEntry);
        }
    }
}
