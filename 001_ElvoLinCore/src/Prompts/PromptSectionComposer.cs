/*
 * Renders titled sections as plain text: each title in upper case, followed by its non-blank lines
 * as "- " bullets. A section whose lines are all blank is dropped together with its title, and the
 * final TrimEnd removes the trailing newline.
 */
using System.Text;

namespace ElvoLin.Core.Prompts;

internal static class PromptSectionComposer
{
    public static string ComposeSections(IEnumerable<PromptSection> sections)
    {
        var builder = new StringBuilder();
        foreach (var section in sections)
            AppendSection(builder, section.Title, section.Lines);

        return builder.ToString().TrimEnd();
    }

    private static void AppendSection(StringBuilder builder, string title, IEnumerable<string> lines)
    {
        var filtered = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (filtered.Count == 0)
            return;

        if (builder.Length > 0)
        {
            // This runs only after an earlier section was written, so the output never starts with
            // blank lines and consecutive sections are separated by one empty line.
            builder.AppendLine().AppendLine();
        }

        builder.AppendLine(title.ToUpperInvariant());
        foreach (var line in filtered)
        {
            builder.Append("- ").AppendLine(line);
        }
    }
}
