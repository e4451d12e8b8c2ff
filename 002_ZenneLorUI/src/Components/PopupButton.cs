using System;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// A popup action button with a framed look: a base with a smoothing overlay,
/// a thin frame strip and the label on top.
/// </summary>
public static class PopupButton
{
    /// <param name="darker">Uses the darker overlay variant.</param>
    public static Button Build(string text, string name, Action onClick, bool darker = false)
    {
        var btn = new Button(onClick) { name = name };
        btn.AddToClassList("popup-action-btn");

        if (darker)
        {
            btn.AddToClassList("popup-action-btn--darker");
        }

        var titleBase = new VisualElement { pickingMode = PickingMode.Ignore };
        titleBase.AddToClassList("build-btn-base");

        var overlay = new VisualElement { pickingMode = PickingMode.Ignore };
        overlay.AddToClassList("build-btn-overlay");
        titleBase.Add(overlay);

        btn.Add(titleBase);

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("build-btn-frame");
        btn.Add(frame);

        var lbl = new Label(text) { pickingMode = PickingMode.Ignore };
        lbl.AddToClassList("build-btn-label");
        btn.Add(lbl);

        return btn;
    }
}
