namespace Headliner.Core.Rotation;

/// <summary>A run of scroller text in one color.</summary>
public readonly record struct ScrollSeg(string Text, int Color = 0,
    bool Bold = false, bool Italic = false, bool Underline = false);

/// <summary>Parses the scroller template into colored segments. T% and A% become
/// the title and artist; a code like &lt;1&gt; (one digit) sets the color for the
/// text after it.</summary>
public static class ScrollerText
{
    public static List<ScrollSeg> Parse(string template, string title = "", string artist = "")
    {
        var segs = new List<ScrollSeg>();
        if (string.IsNullOrEmpty(template)) return segs;
        // Substitution happens before parsing, so a title holding "<3>" also switches color.
        var text = template.Replace("T%", title).Replace("A%", artist);
        var sb = new System.Text.StringBuilder();
        int color = 0;
        void Flush()
        {
            if (sb.Length > 0) { segs.Add(new ScrollSeg(sb.ToString(), color)); sb.Clear(); }
        }
        for (int i = 0; i < text.Length; i++)
        {
            // Needs a full three-character code; a lone "<" or a two-digit code stays as literal
            // text.
            if (text[i] == '<' && i + 2 < text.Length
                && text[i + 1] >= '0' && text[i + 1] <= '9' && text[i + 2] == '>')
            {
                Flush();
                // Color is the digit value 0-9 and carries over into the text after it.
                color = text[i + 1] - '0';
                // Together with the loop's i++, this skips all three characters of the code.
                i += 2;
            }
            else sb.Append(text[i]);
        }
        // Empty runs are never added, so "<1><2>x" gives one segment in color 2.
        Flush();
        return segs;
    }
}
