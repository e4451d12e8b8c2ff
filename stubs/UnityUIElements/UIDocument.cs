// Stand-in for Unity's UnityEngine.UIElements.UIDocument (Unity is not on this machine): a root element on its own panel.
namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        private VisualTreeAsset _visualTreeAsset;

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new TemplateContainer { name = gameObject != null ? gameObject.name + "-container" : "root-container" };
                    _ = new Panel(_root);
                    _visualTreeAsset?.CloneTree(_root);
                }
                return _root;
            }
        }

        // The tree is cloned into the root when the document builds it, and again when the asset changes.
        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_root != null)
                {
                    _root.Clear();
                    value?.CloneTree(_root);
                }
            }
        }
    }
}
