using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Localization
{
    /// <summary>
    /// Translates the visible strings UXML bakes into a VisualTreeAsset — texts, tooltips
    /// and text-field placeholders — in place on a freshly instantiated subtree, so every
    /// screen is covered at once rather than one controller at a time. The next clone of
    /// the asset starts from English again. Nothing is done for English.
    /// </summary>
    public static class UxmlText
    {
        /// <summary>Walks the subtree and translates its visible strings in place.</summary>
        public static void Translate(VisualElement root, LanguageStore languageStore)
        {
            if (languageStore.Language == "en")
            {
                return;
            }

            root.Query<VisualElement>().ForEach(element => TranslateElement(element, languageStore));
        }

        private static void TranslateElement(VisualElement element, LanguageStore languageStore)
        {
            if (!string.IsNullOrEmpty(element.tooltip))
            {
                element.tooltip = languageStore.Translate(element.tooltip);
            }

            if (element is TextElement { text: { Length: > 0 } } text && !IsFieldInput(text))
            {
                text.text = languageStore.Translate(text.text);
            }

            if (element is TextField field && !string.IsNullOrEmpty(field.textEdition.placeholder))
            {
                field.textEdition.placeholder = languageStore.Translate(field.textEdition.placeholder);
            }
        }

        // A field's text is something the player typed. The input's text element sits
        // inside the field's input container, so without this check typed text that
        // happens to match a known phrase would be translated like the prose around it.
        private static readonly string FieldInputClass = TextInputBaseField<string>.inputUssClassName;

        private static bool IsFieldInput(VisualElement element)
        {
            for (var parent = element.parent; parent != null; parent = parent.parent)
            {
                if (parent.ClassListContains(FieldInputClass))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
