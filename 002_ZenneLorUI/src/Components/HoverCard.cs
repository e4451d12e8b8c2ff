using System;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// The content the hover tooltip shows for a library item: a name on a
    /// card under a gradient border, with an optional subtitle, picture and
    /// text. The picture is filled by a callback the caller passes.
    /// </summary>
    public sealed class HoverCard : VisualElement
    {
        private readonly Label _name;

        public HoverCard(string name)
        {
            AddToClassList("hover-card");
            style.backgroundImage = new StyleBackground(PanelGradient.FeatureBarBorder());

            VisualElement fill = new VisualElement();
            fill.AddToClassList("popup-card-fill");
            fill.style.backgroundImage = new StyleBackground(PanelGradient.EditPanel());
            Add(fill);

            _name = new Label(name ?? string.Empty);
            _name.AddToClassList("hover-card__name");
            Add(_name);
        }

        /// <summary>Adds a subtitle label and marks the name as having one.
        /// Empty text adds nothing.</summary>
        public void AddSubtitle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _name.AddToClassList("hover-card__name--with-subtitle");
            AddLabel(text, "hover-card__subtitle");
        }

        /// <summary>A framed picture the callback fills. A null callback gets
        /// the frame alone; cover switches the picture's cover style.</summary>
        public void AddPicture(Action<VisualElement> apply, bool cover = false)
        {
            VisualElement picture = new VisualElement();
            picture.AddToClassList("hover-card__picture");
            picture.EnableInClassList("hover-card__picture--cover", cover);
            apply?.Invoke(picture);

            VisualElement frame = new VisualElement();
            frame.AddToClassList("gradient-frame");
            frame.AddToClassList("hover-card__picture-frame");
            picture.Add(frame);

            Add(picture);
        }

        public void AddText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            AddLabel(text, "hover-card__text");
        }

        private void AddLabel(string text, string className)
        {
            Label label = new Label(text);
            label.AddToClassList(className);
            Add(label);
        }
    }
}
