using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// One block of a legal document: a heading or running text.
    /// </summary>
    public sealed class LegalTextBlock
    {
        public LegalTextBlock(bool isHeading, string text)
        {
            IsHeading = isHeading;
            Text = text;
        }

        /// <summary>True for an ATX heading (<c>text</c> is the heading body, markup removed).</summary>
        public bool IsHeading { get; }

        public string Text { get; }
    }

    /// <summary>
    /// The rendering walk for the joint legal screen's scroll column: the markdown the documents are
    /// written in, read down to the blocks the text widget can show.
    /// </summary>
    public static class LegalText
    {
        /// <summary>
        /// Reads a whole document. Consecutive non-blank lines are joined with <c>\n</c> into one
        /// paragraph (so the documents' line breaks survive as breaks); heading and blank lines end a
        /// paragraph. CRLF and CR line endings are folded, a leading BOM is dropped and trailing
        /// whitespace is trimmed from each line.
        /// </summary>
        public static IReadOnlyList<LegalTextBlock> Parse(string text)
        {
            var blocks = new List<LegalTextBlock>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return blocks;
            }

            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            var paragraph = new List<string>();
            string[] lines = text.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Length == 0)
                {
                    EndParagraph(blocks, paragraph);
                    continue;
                }

                if (TryReadHeading(line, out string heading))
                {
                    EndParagraph(blocks, paragraph);
                    blocks.Add(new LegalTextBlock(true, heading));
                    continue;
                }

                paragraph.Add(line);
            }

            EndParagraph(blocks, paragraph);
            return blocks;
        }

        private static void EndParagraph(List<LegalTextBlock> blocks, List<string> paragraph)
        {
            if (paragraph.Count == 0)
            {
                return;
            }

            blocks.Add(new LegalTextBlock(false, string.Join("\n", paragraph)));
            paragraph.Clear();
        }

        private static bool TryReadHeading(string line, out string heading)
        {
            heading = null;
            int i = 0;
            while (i < line.Length && line[i] == '#')
            {
                i++;
            }

            if (i == 0 || i > 6 || i == line.Length || line[i] != ' ')
            {
                return false;
            }

            heading = line.Substring(i).Trim();
            return heading.Length > 0;
        }
    }
}
