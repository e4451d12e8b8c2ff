using System;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The popup modals' buttons — .popup-action-btn: a base with an overlay, a frame and a
/// label, each ignoring the pointer so the button takes the click. Darker adds
/// .popup-action-btn--darker.
/// </summary>
public static class PopupButton
{
    public static Button Build(string text, string name, Action onClick, bool darker = false)
    {
        var button = new Button(onClick) { name = name };
        button.AddToClassList("popup-action-btn");
        if (darker) button.AddToClassList("popup-action-btn--darker");

        var core = new VisualElement { pickingMode = PickingMode.Ignore };
        core.AddToClassList("build-btn-base");
        var sheen = new VisualElement { pickingMode = PickingMode.Ignore };
        sheen.AddToClassList("build-btn-overlay");
        core.Add(sheen);
        button.Add(core);

        var frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("build-btn-frame");
        button.Add(frame);

        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("build-btn-label");
        button.Add(label);

        return button;
    }
}
