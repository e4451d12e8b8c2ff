using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// One row of a PopupMenu. Chosen fires on a left click of an enabled row, after the
/// menu has closed.
/// </summary>
public sealed class PopupMenuItem
{
    /// <summary>A divider in place of a row; the remaining fields are ignored.</summary>
    public static readonly PopupMenuItem Separator = new() { IsSeparator = true };

    public string Label { get; init; }
    public string IconClass { get; init; }
    public bool Enabled { get; init; } = true;

    /// <summary>Left inset that nests the row under the rows above it.</summary>
    public int Indent { get; init; }

    /// <summary>Marks the row the opener's current value; the stylesheet draws the mark.</summary>
    public bool Selected { get; init; }

    public Action Chosen { get; init; }

    public bool IsSeparator { get; private init; }
}

/// <summary>
/// A popup menu of rows: a transparent catcher over root swallows a press anywhere
/// outside the box and closes it, and Escape closes it too.
///
/// The box opens below and to the right of the given position; a box that doesn't fit
/// the side it would open on opens on the other.
/// </summary>
public sealed class PopupMenu
{
    private readonly VisualElement _root;
    private readonly VisualElement _catcher;
    private readonly VisualElement _menu;
    private Vector2 _anchor; // Root coordinates; the box's top-left corner when it fits.

    public PopupMenu(VisualElement root)
    {
        _root = root;

        _catcher = new VisualElement();
        _catcher.AddToClassList("popup-menu-catcher");
        _catcher.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target != _catcher) return;

            evt.StopPropagation();
            Close();
        });

        _menu = new VisualElement { focusable = true };
        _menu.AddToClassList("popup-menu");
        _menu.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;

            evt.StopPropagation();
            Close();
        });

        // The box places itself once layout has run: its size isn't known until it's laid out.
        _menu.RegisterCallback<GeometryChangedEvent>(_ => Place());
        _catcher.Add(_menu);
    }

    public bool IsOpen => _catcher.parent != null;

    /// <summary>Opens the menu at the given world position.</summary>
    public void Show(Vector2 position, IReadOnlyList<PopupMenuItem> items)
    {
        _menu.Clear();
        foreach (var item in items)
            _menu.Add(item.IsSeparator ? BuildSeparator() : BuildRow(item));

        _anchor = _root.WorldToLocal(position);
        _root.Add(_catcher);
        _catcher.BringToFront();
        Place();

        // Takes focus one tick later, out of the opener's input cycle.
        _menu.schedule.Execute(() => _menu.Focus());
    }

    public void Close() => _catcher.RemoveFromHierarchy();

    private VisualElement BuildRow(PopupMenuItem item)
    {
        var row = new VisualElement();
        row.AddToClassList("popup-menu__item");
        if (item.Indent > 0) row.AddToClassList($"popup-menu__item--indent-{item.Indent}");
        row.EnableInClassList("popup-menu__item--selected", item.Selected);

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("popup-menu__icon");
        if (!string.IsNullOrEmpty(item.IconClass)) icon.AddToClassList(item.IconClass);
        row.Add(icon);

        var label = new Label(item.Label) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("popup-menu__label");
        row.Add(label);

        row.SetEnabled(item.Enabled);
        row.RegisterCallback<ClickEvent>(evt =>
        {
            if (!item.Enabled || evt.button != (int)MouseButton.LeftMouse) return;

            Close();
            item.Chosen?.Invoke();
        });

        return row;
    }

    private static VisualElement BuildSeparator()
    {
        var separator = new VisualElement { pickingMode = PickingMode.Ignore };
        separator.AddToClassList("popup-menu__separator");
        return separator;
    }

    private void Place()
    {
        var size = _menu.layout.size;
        var bounds = _root.layout.size;
        var x = _anchor.x;
        var y = _anchor.y;

        // Open right of and below the anchor; where the box doesn't fit that side it opens
        // the other, and where it fits neither it sits flush with the root's near edge.
        if (x + size.x > bounds.x) x = Mathf.Max(0, _anchor.x - size.x);
        if (y + size.y > bounds.y) y = Mathf.Max(0, _anchor.y - size.y);

        _menu.style.left = x;
        _menu.style.top = y;
    }
}
