using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    // A tooltip shared by every hover target under one root, styled like the popups and placed just off the pointer. Attach shows a line of plain text; AttachContent shows a richer element in the tooltip's bare variant.
    public sealed class HoverTooltip
    {
        private const long HoverDelayMs = 500L;
        private const float PointerOffset = 14f;

        private readonly VisualElement _root;
        private readonly VisualElement _tooltip;
        private readonly Label _text;
        private IVisualElementScheduledItem _schedule;
        private Vector2 _lastPointerWorldPos;
        private Vector2 _anchor;
        private VisualElement _content;
        private VisualElement _owner;

        public HoverTooltip(VisualElement root)
        {
            _root = root;

            _tooltip = new VisualElement
            {
                name = "hover-tooltip",
                pickingMode = PickingMode.Ignore,
            };
            _tooltip.AddToClassList("hover-tooltip");
            _tooltip.style.display = DisplayStyle.None;

            _text = new Label { pickingMode = PickingMode.Ignore };
            _text.AddToClassList("hover-tooltip__text");
            _tooltip.Add(_text);

            // The tooltip's size is only known after layout, so it is placed again whenever its geometry changes.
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

        // The content factory is called on every hover.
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
            target.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (ReferenceEquals(_owner, target))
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
            Present(content: null);
        }

        private void ShowContent(VisualElement content)
        {
            if (content == null)
            {
                Hide();
                return;
            }

            content.pickingMode = PickingMode.Ignore;
            content.Query<VisualElement>().ForEach(element => element.pickingMode = PickingMode.Ignore);
            Present(content);
        }

        // Shows either the plain label or the given content, anchored at the pointer's latest position rather than where it was when the hover began.
        private void Present(VisualElement content)
        {
            _content?.RemoveFromHierarchy();
            _content = content;
            var rich = content != null;
            _tooltip.EnableInClassList("hover-tooltip--bare", rich);
            _text.style.display = rich ? DisplayStyle.None : DisplayStyle.Flex;
            if (rich)
            {
                _tooltip.Add(content);
            }

            _anchor = _root.WorldToLocal(_lastPointerWorldPos);
            _tooltip.style.display = DisplayStyle.Flex;
            _tooltip.BringToFront();
            Place();
        }

        // Flips to the pointer's other side when the preferred side would clip the root rather than sliding along it.
        private void Place()
        {
            var size = _tooltip.layout.size;
            var rootSize = _root.layout.size;
            var left = _anchor.x + PointerOffset;
            var top = _anchor.y + PointerOffset;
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

        private void Hide()
        {
            _schedule?.Pause();
            _owner = null;
            _tooltip.style.display = DisplayStyle.None;

            // Rich content is removed so the next hover starts clean.
            _content?.RemoveFromHierarchy();
            _content = null;
        }
    }
}
