using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// One entry of a <see cref="PopupMenu"/>: a row with an icon and a label, or a
/// separator line.
/// </summary>
public sealed class PopupMenuItem
{
    /// <summary>A separator line in place of a row.</summary>
    public static readonly PopupMenuItem Separator = new() { IsSeparator = true };

    public string Label { get; init; }
    public string IconClass { get; init; }
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// How far the row's icon and label pull in, in the menu's stylesheet steps (its
    /// own indent classes), so nested rows stand apart from their parent rows.
    /// </summary>
    public int Indent { get; init; }

    public Action Chosen { get; init; }

    public bool IsSeparator { get; private init; }
}

/// <summary>
/// A small overlay menu opened from a point on screen (a right-click on a canvas shape,
/// say): a full-screen catcher for outside-click-to-close, with the menu itself
/// placed at the point and flipped/clamped to stay on screen. The catcher is brought to
/// the front of the root when shown.
/// </summary>
public sealed class PopupMenu
{
    readonly VisualElement _root;
    readonly VisualElement _catcher;
    readonly VisualElement _menu;

    // The requested corner in root space; the menu is placed from it again whenever
    // its geometry changes.
    Vector2 _anchor;

    public PopupMenu(VisualElement root)
    {
        _root = root;

        _catcher = new VisualElement();
        _catcher.AddToClassList("popup-menu-catcher");
        _catcher.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target != _catcher)
            {
                return;
            }

            evt.StopPropagation();
            Close();
        });

        _menu = new VisualElement { focusable = true };
        _menu.AddToClassList("popup-menu");

        _menu.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape)
            {
                return;
            }

            evt.StopPropagation();
            Close();
        });

        _menu.RegisterCallback<GeometryChangedEvent>(_ => Place());

        _catcher.Add(_menu);
    }

    public bool IsOpen => _catcher.parent != null;

    /// <summary>Opens the menu with its top-left corner at the screen-space point
    /// (flipped back on screen if the menu would not fit at that point).</summary>
    public void Show(Vector2 position, IReadOnlyList<PopupMenuItem> items)
    {
        _menu.Clear();

        foreach (var item in items)
        {
            _menu.Add(item.IsSeparator ? BuildSeparator() : BuildRow(item));
        }

        _anchor = _root.WorldToLocal(position);
        _root.Add(_catcher);
        _catcher.BringToFront();

        Place();

        _menu.schedule.Execute(() => _menu.Focus());
    }

    public void Close() => _catcher.RemoveFromHierarchy();

    VisualElement BuildRow(PopupMenuItem item)
    {
        var row = new VisualElement();
        row.AddToClassList("popup-menu__item");

        if (item.Indent > 0)
        {
            row.AddToClassList($"popup-menu__item--indent-{item.Indent}");
        }

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("popup-menu__icon");

        if (!string.IsNullOrEmpty(item.IconClass))
        {
            icon.AddToClassList(item.IconClass);
        }

        row.Add(icon);

        var label = new Label(item.Label) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("popup-menu__label");
        row.Add(label);

        row.SetEnabled(item.Enabled);

        row.RegisterCallback<ClickEvent>(evt =>
        {
            if (!item.Enabled || evt.button != (int)MouseButton.LeftMouse)
            {
                return;
            }

            Close();
            item.Chosen?.Invoke();
        });

        return row;
    }

    static VisualElement BuildSeparator()
    {
        var sep = new VisualElement { pickingMode = PickingMode.Ignore };
        sep.AddToClassList("popup-menu__separator");
        return sep;
    }

    void Place()
    {
        Vector2 size = _menu.layout.size;
        Vector2 rootSize = _root.layout.size;

        float left = _anchor.x;
        float top = _anchor.y;

        if (left + size.x > rootSize.x)
        {
            left = Mathf.Max(0, _anchor.x - size.x);
        }

        if (top + size.y > rootSize.y)
        {
            top = Mathf.Max(0, _anchor.y - size.y);
        }

        _menu.style.left = left;
        _menu.style.top = top;
    }
}
