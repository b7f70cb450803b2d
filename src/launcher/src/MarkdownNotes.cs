/*
 * Builds an RTF document from release-note Markdown in the box's own font and assigns it to the
 * RichTextBox, with one paragraph per input line.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Elterix.Launcher;

// The Markdown that release notes use: # to ### headings, - and * items, **bold**, plain paragraphs, written into the box as RTF.
internal static class MarkdownNotes
{
    internal static void Render(RichTextBox box, string markdown)
    {
        // RTF \fs counts half-points, so a 9-point font gives 18.
        var size = (int)Math.Round(box.Font.SizeInPoints * 2);
        var rtf = new StringBuilder(@"{\rtf1\ansi{\fonttbl{\f0 ").Append(Escape(box.Font.Name)).Append(@";}}\f0\fs").Append(size).Append(' ');
        foreach (var line in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var heading = Regex.Match(line, @"\A(#{1,3})\s+(.*)\z");
            var item = Regex.Match(line, @"\A\s*[-*]\s+(.*)\z");
            // Headings grow with fewer hashes: at body size 18, # gives 30, ## gives 26 and ###
            // gives 22 half-points.
            if (heading.Success) rtf.Append(@"{\b\fs").Append(size + 16 - 4 * heading.Groups[1].Length).Append(' ').Append(Escape(heading.Groups[2].Value)).Append('}');
            else
            {
                // Splitting on ** puts the text between markers at odd indexes, which are bolded;
                // an unmatched ** bolds the rest of the line.
                var parts = (item.Success ? "• " + item.Groups[1].Value : line).Split(["**"], StringSplitOptions.None);
                for (var index = 0; index < parts.Length; index++)
                    rtf.Append(index % 2 == 1 ? @"{\b " + Escape(parts[index]) + "}" : Escape(parts[index]));
            }
            rtf.Append(@"\par ");
        }
        box.Rtf = rtf.Append('}').ToString();
    }

    private static string Escape(string text)
    {
        var escaped = new StringBuilder();
        foreach (var character in text)
            escaped.Append(character is '\\' or '{' or '}' ? "\\" + character : character > 127 ? $"\\u{(short)character}?" : character.ToString());
        return escaped.ToString();
    }
}
