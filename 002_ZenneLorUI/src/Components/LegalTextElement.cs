using System;
using System.Text;
using VelvoVo.ZenneLor.Core.Legal;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Legal text in a column, one Label a block, headings and paragraphs styled apart, so a
/// modal's ScrollView can scroll it. Takes the text rather than fetching it. Words too
/// long to wrap are cut so they wrap like the rest.
/// </summary>
public sealed class LegalTextElement : VisualElement
{
    private const int MaxWordLength = 60;
    private const string BreakAfter = "/-_&?=.,";

    public static readonly string MissingMessage =
        Localizable.Text("This agreement couldn't be loaded. Please reinstall ZenneLor.");

    public LegalTextElement(string text)
    {
        AddToClassList("legal-text");
        foreach (var block in LegalText.Parse(text))
        {
            var label = new Label(BreakLongWords(block.Text)) { enableRichText = false };
            label.AddToClassList(block.IsHeading ? "legal-heading" : "legal-paragraph");
            if (childCount == 0) label.AddToClassList("legal-text__first");
            Add(label);
        }

        HasText = childCount > 0;
    }

    public bool HasText { get; }

    /// <summary>
    /// Cuts words over 60 characters so a long one wraps like the rest. A cut lands after
    /// a punctuation character when one's near the 60.
    /// </summary>
    private static string BreakLongWords(string text)
    {
        var result = new StringBuilder(text.Length);
        var wordStart = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && !char.IsWhiteSpace(text[i])) continue;
            AppendBroken(result, text, wordStart, i - wordStart);
            if (i < text.Length) result.Append(text[i]);
            wordStart = i + 1;
        }

        return result.ToString();
    }

    private static void AppendBroken(StringBuilder result, string text, int start, int length)
    {
        while (length > MaxWordLength)
        {
            var take = MaxWordLength;
            for (var at = start + MaxWordLength - 1; at >= start + 30; at--)
            {
                if (BreakAfter.IndexOf(text[at]) >= 0)
                {
                    take = at - start + 1;
                    break;
                }
            }

            result.Append(text, start, take).Append('\n');
            start += take;
            length -= take;
        }

        result.Append(text, start, length);
    }
}
