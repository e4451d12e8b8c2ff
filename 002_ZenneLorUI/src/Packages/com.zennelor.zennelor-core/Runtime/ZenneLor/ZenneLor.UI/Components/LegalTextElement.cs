/*
 * Turns raw legal text into a stack of plain labels, one per block from LegalText.Parse. It
 * records whether any block came out, so the modals can show MissingMessage and keep Confirm
 * disabled.
 */
using VelvoVo.ZenneLor.Core.Legal;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class LegalTextElement : VisualElement
    {
        public const string MissingMessage = "This agreement couldn't be loaded. Please reinstall ZenneLor.";

        public bool HasText { get; }

        public LegalTextElement(string text)
        {
            AddToClassList("legal-text");
            foreach (var block in LegalText.Parse(text))
            {
                // Rich text is off, so markup-like characters in the legal text show as typed.
                var paragraph = new Label(block.Text) { enableRichText = false };
                paragraph.AddToClassList(block.IsHeading ? "legal-heading" : "legal-paragraph");
                if (childCount == 0) paragraph.AddToClassList("legal-text__first");
                Add(paragraph);
            }

            HasText = childCount > 0;
        }
    }
}
