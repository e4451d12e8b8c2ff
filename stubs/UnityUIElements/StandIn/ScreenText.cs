// Stand-in only (not Unity API): shows a UI Toolkit screen as text and acts on it as a user's pointer and keys
// would, for the example and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements.StandIn
{
    public static class ScreenText
    {
        // One numbered line per shown Label, Button, field, Toggle, RadioButton, Slider and each other element a click,
        // pointer, key or change callback listens to, in tree order, e.g. `3 Button #login-button "Log in" (disabled)`.
        // What has neither a name nor a text shows its classes instead: `7 VisualElement .tree-node__row`.
        public static string Describe(VisualElement root)
        {
            var text = new StringBuilder();
            int number = 0;
            foreach (VisualElement e in Lines(root))
            {
                string line = e switch
                {
                    Button b => $"Button{Name(b, b.text)} \"{b.text}\"",
                    Label l => $"Label{Name(l, l.text)} \"{l.text}\"",
                    TextField t => $"TextField{Name(t, t.label)} \"{t.label}\" = \"{(t.isPasswordField ? new string(t.maskChar, t.value.Length) : t.value)}\"",
                    FloatField f => $"FloatField{Name(f, f.label)} \"{f.label}\" = {f.value.ToString(CultureInfo.InvariantCulture)}",
                    Toggle t => $"Toggle{Name(t, t.label ?? t.text)} \"{t.label ?? t.text}\" = {t.value}",
                    RadioButton r => $"RadioButton{Name(r, r.label)} \"{r.label}\" = {r.value}",
                    Slider s => $"Slider{Name(s, s.label)} \"{s.label}\" = {s.value} [{s.lowValue}..{s.highValue}]",
                    _ => e.GetType().Name + Name(e, null)
                };
                text.Append(++number).Append(' ').Append(line).Append(e.enabledInHierarchy ? string.Empty : " (disabled)").Append('\n');
            }
            return text.ToString();
        }

        // The elements Describe shows, in its order: line n is Lines(root)[n - 1].
        public static List<VisualElement> Lines(VisualElement root) =>
            Shown(root).Where(e => e is Label or Button or TextField or FloatField or Toggle or RadioButton or Slider || e.Listens).ToList();

        // A press of the left (0) or right (1) button on the element a name or line number gives: pointer down, up and,
        // for the left, the click, on the element that picks the pointer there (one that ignores it passes it on to its parent).
        public static bool Click(VisualElement root, string target, int button = 0)
        {
            VisualElement e = Find(root, target);
            if (e == null)
            {
                return false;
            }
            e = Picked(e);
            e.Focus();
            Vector2 at = e.worldBound.center;
            Send<PointerDownEvent>(e, at, button, 1 << button);
            Send<PointerUpEvent>(e, at, button, 0);
            if (button == 0)
            {
                Send<ClickEvent>(e, at, button, 0);
            }
            return true;
        }

        // Focuses the field and sets its value (a FloatField's from the text), which raises a ChangeEvent.
        public static bool Type(VisualElement root, string target, string text)
        {
            switch (Find(root, target))
            {
                case TextField field when !field.isReadOnly:
                    field.Focus();
                    field.value = text;
                    return true;
                case FloatField field when !field.isReadOnly && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number):
                    field.Focus();
                    field.value = number;
                    return true;
                default:
                    return false;
            }
        }

        // A key pressed and let go, with the modifiers held, where the focus is (at the root when nothing on the panel has it).
        public static void PressKey(VisualElement root, KeyCode key, EventModifiers modifiers = EventModifiers.None)
        {
            var target = root.focusController?.focusedElement is VisualElement { panel: not null } focused ? focused : root;
            using (KeyDownEvent down = KeyDownEvent.GetPooled(key == KeyCode.Return ? '\n' : '\0', key, modifiers))
            {
                down.target = target;
                target.SendEvent(down);
            }
            using KeyUpEvent up = KeyUpEvent.GetPooled('\0', key, modifiers);
            up.target = target;
            target.SendEvent(up);
        }

        private static List<VisualElement> s_hovered = new List<VisualElement>();

        // Moves the pointer onto the element: a leave for each element it is no longer over, an enter for each it now is, and the move.
        public static bool Hover(VisualElement root, string target)
        {
            VisualElement e = Find(root, target);
            if (e == null)
            {
                return false;
            }
            e = Picked(e);
            Vector2 at = e.worldBound.center;
            var over = new List<VisualElement>();
            for (VisualElement a = e; a != null; a = a.parent)
            {
                over.Insert(0, a);
            }
            foreach (VisualElement left in Enumerable.Reverse(s_hovered).Where(h => h.panel != null && !over.Contains(h)).ToArray())
            {
                Send<PointerLeaveEvent>(left, at, 0, 0);
            }
            foreach (VisualElement entered in over.Where(o => !s_hovered.Contains(o)).ToArray())
            {
                Send<PointerEnterEvent>(entered, at, 0, 0);
            }
            s_hovered = over;
            Send<PointerMoveEvent>(e, at, 0, 0);
            return true;
        }

        // Presses on one element, moves the pointer in small steps to the centre of the other and lets go there. Each move
        // and the release go to the element holding the pointer, else to the one under it.
        public static bool Drag(VisualElement root, string from, string to)
        {
            VisualElement source = Find(root, from);
            VisualElement target = Find(root, to);
            if (source == null || target == null)
            {
                return false;
            }
            source = Picked(source);
            source.Focus();
            Vector2 start = source.worldBound.center;
            Vector2 end = target.worldBound.center;
            Send<PointerDownEvent>(source, start, 0, 1);
            int steps = Math.Max(1, (int)Math.Ceiling(MathF.Sqrt((end - start).sqrMagnitude) / 4f));
            for (int i = 1; i <= steps; i++)
            {
                Vector2 at = start + (end - start) * (i / (float)steps);
                Send<PointerMoveEvent>(Under(root, at), at, 0, 1);
            }
            Send<PointerUpEvent>(Under(root, end), end, 0, 0);
            return true;
        }

        private static void Send<T>(VisualElement target, Vector2 at, int button, int pressedButtons) where T : PointerEventBase<T>, new()
        {
            using T e = PointerEventBase<T>.GetPooled();
            e.target = target;
            e.position = new Vector3(at.x, at.y, 0f);
            e.button = button;
            e.pressedButtons = pressedButtons;
            e.clickCount = button == 0 ? 1 : 0;
            target.SendEvent(e);
        }

        private static VisualElement Picked(VisualElement e)
        {
            while (e.pickingMode == PickingMode.Ignore && e.parent != null)
            {
                e = e.parent;
            }
            return e;
        }

        // The element holding the pointer, else the topmost shown one that picks the pointer at that point.
        private static VisualElement Under(VisualElement root, Vector2 at) =>
            PointerCaptureHelper.Holder(0) as VisualElement ?? Shown(root).LastOrDefault(e => e.pickingMode == PickingMode.Position && e.worldBound.Contains(at)) ?? root;

        // The shown, enabled element with that line number (as Describe numbers them) or, first in tree order, that name.
        private static VisualElement Find(VisualElement root, string target)
        {
            VisualElement found = int.TryParse(target, out int line)
                ? Lines(root).ElementAtOrDefault(line - 1)
                : Shown(root).FirstOrDefault(e => e.name == target && e.enabledInHierarchy);
            return found != null && found.enabledInHierarchy ? found : null;
        }

        private static string Name(VisualElement e, string text) =>
            !string.IsNullOrEmpty(e.name) ? " #" + e.name
            : string.IsNullOrEmpty(text) ? string.Concat(e.Classes.Select(c => " ." + c))
            : string.Empty;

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
