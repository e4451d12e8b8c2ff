using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Legal
{
    /// <summary>
    /// One block of a legal document: a short heading or a paragraph of text, in reading order.
    /// </summary>
    public sealed class LegalTextBlock
    {
        public LegalTextBlock(bool isHeading, string text)
        {
            IsHeading = isHeading;
            Text      = text;
        }

        public bool IsHeading { get; }

        public string Text { get; }
    }

    /// <summary>
    /// Turns the legal documents' plain text into blocks a screen can lay out. Headings are the lines
    /// that start with one to six <c>#</c> and a space; blank lines end a paragraph.
    /// </summary>
    public static class LegalText
    {
        public static IReadOnlyList<LegalTextBlock> Parse(string text)
        {
            var blocks = new List<LegalTextBlock>();
            if (string.IsNullOrWhiteSpace(text)) return blocks;

            var paragraph = new List<string>();
            foreach (string rawLine in text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = rawLine.TrimEnd();
                if (line.Length == 0) { EndParagraph(blocks, paragraph); continue; }

                if (TryReadHeading(line, out string heading))
                {
                    EndParagraph(blocks, paragraph);
                    blocks.Add(new LegalTextBlock(isHeading: true, heading));
                    continue;
                }

                paragraph.Add(line);
            }
            EndParagraph(blocks, paragraph);
            return blocks;
        }

        private static void EndParagraph(List<LegalTextBlock> blocks, List<string> paragraph)
        {
            if (paragraph.Count == 0) return;
            blocks.Add(new LegalTextBlock(isHeading: false, string.Join("\n", paragraph)));
            paragraph.Clear();
        }

        private static bool TryReadHeading(string line, out string heading)
        {
            heading = null;
            int hashes = 0;
            while (hashes < line.Length && line[hashes] == '#') hashes++;
            if (hashes == 0 || hashes > 6 || hashes == line.Length || line[hashes] != ' ') return false;
            heading = line.Substring(hashes).Trim();
            return heading.Length > 0;
        }
    }
}
