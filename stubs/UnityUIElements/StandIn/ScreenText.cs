// Stand-in only (not Unity API): shows a UI Toolkit screen as text and acts on it, for the example and the tests.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UIElements.StandIn
{
    public static class ScreenText
    {
        // One line per shown Label, Button, TextField, Toggle, RadioButton, Slider in tree order, e.g. `Button #login-button "Log in" (disabled)`.
        public static string Describe(VisualElement root)
        {
            var text = new StringBuilder();
            foreach (VisualElement e in Shown(root))
            {
                string line = e switch
                {
                    Button b => $"Button{Name(b)} \"{b.text}\"",
                    Label l => $"Label{Name(l)} \"{l.text}\"",
                    TextField t => $"TextField{Name(t)} \"{t.label}\" = \"{(t.isPasswordField ? new string(t.maskChar, t.value.Length) : t.value)}\"",
                    Toggle t => $"Toggle{Name(t)} \"{t.label ?? t.text}\" = {t.value}",
                    RadioButton r => $"RadioButton{Name(r)} \"{r.label}\" = {r.value}",
                    Slider s => $"Slider{Name(s)} \"{s.label}\" = {s.value} [{s.lowValue}..{s.highValue}]",
                    _ => null
                };
                if (line != null)
                {
                    text.Append(line).Append(e.enabledInHierarchy ? string.Empty : " (disabled)").Append('\n');
                }
            }
            return text.ToString();
        }

        // Focuses (if focusable) and sends a ClickEvent to the first shown, enabled element with that name.
        public static bool Click(VisualElement root, string name)
        {
            VisualElement target = Find(root, name);
            if (target == null)
            {
                return false;
            }
            target.Focus();
            using ClickEvent e = ClickEvent.GetPooled();
            e.target = target;
            e.clickCount = 1;
            target.SendEvent(e);
            return true;
        }

        // Focuses the named TextField and sets its value, which raises a ChangeEvent.
        public static bool Type(VisualElement root, string name, string text)
        {
            if (Find(root, name) is not TextField field || field.isReadOnly)
            {
                return false;
            }
            field.Focus();
            field.value = text;
            return true;
        }

        // Sends a KeyDownEvent to the focused element, or to root when nothing is focused.
        public static void PressKey(VisualElement root, KeyCode key)
        {
            var target = root.focusController?.focusedElement as VisualElement ?? root;
            using KeyDownEvent e = KeyDownEvent.GetPooled(key == KeyCode.Return ? '\n' : '\0', key, EventModifiers.None);
            e.target = target;
            target.SendEvent(e);
        }

        private static VisualElement Find(VisualElement root, string name)
        {
            foreach (VisualElement e in Shown(root))
            {
                if (e.name == name && e.enabledInHierarchy)
                {
                    return e;
                }
            }
            return null;
        }

        private static string Name(VisualElement e) => string.IsNullOrEmpty(e.name) ? string.Empty : " #" + e.name;

        // Tree order, skipping subtrees hidden by display: none (inline or from a style sheet) or visible = false.
        private static IEnumerable<VisualElement> Shown(VisualElement e)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || !e.visible)
            {
                yield break;
            }
            yield return e;
            foreach (VisualElement child in e.HierarchyChildren.ToArray())
            {
                foreach (VisualElement shown in Shown(child))
                {
                    yield return shown;
                }
            }
        }
    }
}
