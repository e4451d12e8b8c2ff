using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // Owned by the panel's root; attached once per element that needs a
    // hover description. Text and content tooltips are attached through
    // separate methods, so each show call knows which shape it presents.
    public sealed class HoverTooltip
    {
        private const long HoverDelayMs = 500L;
        private const float PointerOffset = 14f;

        private readonly VisualElement _root;
        private readonly VisualElement _tooltip;
        private readonly Label _text;
        private IVisualElementScheduledItem _schedule;

        // WorldToLocal needs the real pointer position when the timer fires,
        // so the latest position is remembered on every pointer move.
        private Vector2 _lastPointerWorldPos;

        private Vector2 _anchor;
        private VisualElement _content;

        // The target whose tooltip is queued or showing, so a tooltip never
        // survives the target it was describing.
        private VisualElement _owner;

        public HoverTooltip(VisualElement root)
        {
            _root = root;

            _tooltip = new VisualElement { name = "hover-tooltip", pickingMode = PickingMode.Ignore };
            _tooltip.AddToClassList("hover-tooltip");
            _tooltip.style.display = DisplayStyle.None;

            _text = new Label { pickingMode = PickingMode.Ignore };
            _text.AddToClassList("hover-tooltip__text");
            _tooltip.Add(_text);

            _tooltip.RegisterCallback<GeometryChangedEvent>(_ => Place());
            _root.Add(_tooltip);
        }

        public void Attach(VisualElement target, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            Attach(target, () => text);
        }

        public void Attach(VisualElement target, Func<string> text)
        {
            Register(target, () => ShowText(text()));
        }

        /// <summary>
        /// Content can change between uses, so the callback has to return a
        /// fresh, exclusively-owned element every time. A VisualElement can
        /// only have one parent, so returning a shared instance would yank it
        /// out of whichever tooltip was already showing.
        /// </summary>
        public void AttachContent(VisualElement target, Func<VisualElement> content)
        {
            Register(target, () => ShowContent(content()));
        }

        private void Register(VisualElement target, Action show)
        {
            target.RegisterCallback<PointerEnterEvent>(evt =>
            {
                _lastPointerWorldPos = evt.position;
                Schedule(target, show);
            });

            target.RegisterCallback<PointerMoveEvent>(evt => _lastPointerWorldPos = evt.position);
            target.RegisterCallback<PointerLeaveEvent>(_ => Hide());

            // Without this a target that leaves the panel mid-hover keeps a
            // tooltip that then belongs to nothing and is never dismissed.
            // Pointer leave never fires once the target is gone.
            target.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_owner == target)
                {
                    Hide();
                }
            });
        }

        private void Schedule(VisualElement owner, Action show)
        {
            _schedule?.Pause();
            _owner = owner;
            _schedule = _root.schedule.Execute(show).StartingIn(HoverDelayMs);
        }

        private void ShowText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                Hide();
                return;
            }

            _text.text = text;
            Present(null);
        }

        private void ShowContent(VisualElement content)
        {
            if (content == null)
            {
                Hide();
                return;
            }

            // The content and all its children ignore the pointer, so the
            // tooltip doesn't swallow it from the target underneath.
            content.pickingMode = PickingMode.Ignore;
            content.Query().ForEach(element => element.pickingMode = PickingMode.Ignore);

            Present(content);
        }

        private void Present(VisualElement content)
        {
            _content?.RemoveFromHierarchy();
            _content = content;

            bool hasContent = content != null;
            _tooltip.EnableInClassList("hover-tooltip--bare", hasContent);
            _text.style.display = hasContent ? DisplayStyle.None : DisplayStyle.Flex;
            if (hasContent)
            {
                _tooltip.Add(content);
            }

            _anchor = _root.WorldToLocal(_lastPointerWorldPos);

            _tooltip.style.display = DisplayStyle.Flex;
            _tooltip.BringToFront();
            Place();
        }

        private void Place()
        {
            Vector2 size = _tooltip.layout.size;
            Vector2 rootSize = _root.layout.size;

            float left = _anchor.x + PointerOffset;
            float top = _anchor.y + PointerOffset;

            if (left + size.x > rootSize.x)
            {
                left = Mathf.Max(0f, _anchor.x - PointerOffset - size.x);
            }

            if (top + size.y > rootSize.y)
            {
                top = Mathf.Max(0f, _anchor.y - PointerOffset - size.y);
            }

            _tooltip.style.left = left;
            _tooltip.style.top = top;
        }

        public void Hide()
        {
            _schedule?.Pause();
            _owner = null;
            _tooltip.style.display = DisplayStyle.None;
            _content?.RemoveFromHierarchy();
            _content = null;
        }
    }
}
