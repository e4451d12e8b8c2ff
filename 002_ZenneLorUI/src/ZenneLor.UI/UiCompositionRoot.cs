using VelvoVo.ZenneLor.UI.Components;
using VelvoVo.ZenneLor.UI.Navigation;
using UnityEngine.UIElements;
using VelvoVo.ZenneLor.Core.Updates;

namespace VelvoVo.ZenneLor.UI
{
    // Composition root for the UI layer — assembles the root visual tree and the ScreenRouter
    // that sits on top of its screen layer.
    public sealed class UiCompositionRoot
    {
        private readonly UIDocument _uiDocument;

        public UiCompositionRoot(UIDocument uiDocument)
        {
            _uiDocument = uiDocument;
        }

        // Clones the root UXML into the UIDocument's visual tree, then builds and returns the
        // ScreenRouter over the "screen-layer" element.
        public ScreenRouter Initialise(VisualTreeAsset rootTemplate, NavigationHistory history)
        {
            var root = _uiDocument.rootVisualElement;

            root.Clear();
            rootTemplate.CloneTree(root);

            var screenLayer = root.Q("screen-layer");

            return new ScreenRouter(screenLayer, history);
        }

        // Binds the app-wide update notice, mounted at the document root.
        public void BindUpdateNotice(
            UpdateStore updateStore,
            ScreenRouter router,
            NavigationGuard navigationGuard,
            SettingsEntryIntent settingsEntry)
        {
            new UpdateNotice(
                _uiDocument.rootVisualElement,
                updateStore,
                router,
                navigationGuard,
                settingsEntry);
        }
    }
}
