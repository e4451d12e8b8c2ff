// Stand-in for Unity's USS style sheets (Unity is not on this machine): only rules of class selectors that set `display`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    internal sealed class StyleSheet
    {
        private static readonly Regex ClassSelector = new Regex(@"^(\.[-\w]+)+$");

        private readonly List<(string[] Classes, DisplayStyle Display)> _rules = new List<(string[], DisplayStyle)>();

        // Selectors other than `.a`, `.a.b` and properties other than display are skipped.
        public static StyleSheet FromFile(string path)
        {
            var sheet = new StyleSheet();
            string text = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            foreach (Match rule in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                DisplayStyle? display = null;
                foreach (string declaration in rule.Groups[2].Value.Split(';'))
                {
                    string[] pair = declaration.Split(':');
                    if (pair.Length == 2 && pair[0].Trim() == "display" && pair[1].Trim() is "none" or "flex")
                    {
                        display = pair[1].Trim() == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                    }
                }
                foreach (string selector in rule.Groups[1].Value.Split(',').Select(s => s.Trim()))
                {
                    if (display != null && ClassSelector.IsMatch(selector))
                    {
                        sheet._rules.Add((selector.Split('.', StringSplitOptions.RemoveEmptyEntries), display.Value));
                    }
                }
            }
            return sheet;
        }

        // Inline style, else the winning rule (more classes, then later; nearer sheets count as later) of the sheets
        // on the element and its ancestors, else flex.
        public static DisplayStyle Display(VisualElement element)
        {
            StyleEnum<DisplayStyle> inline = element.style.display;
            if (inline.keyword == StyleKeyword.Undefined)
            {
                return inline.value;
            }
            var sheets = new List<StyleSheet>();
            for (VisualElement e = element; e != null; e = e.parent)
            {
                sheets.InsertRange(0, e.StyleSheets ?? new List<StyleSheet>());
            }
            DisplayStyle display = DisplayStyle.Flex;
            int best = 0;
            foreach ((string[] classes, DisplayStyle value) in sheets.SelectMany(s => s._rules))
            {
                if (classes.Length >= best && classes.All(element.ClassListContains))
                {
                    best = classes.Length;
                    display = value;
                }
            }
            return display;
        }
    }
}
