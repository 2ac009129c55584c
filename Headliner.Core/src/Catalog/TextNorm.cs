using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Headliner.Core.Catalog;

/// <summary>
/// Text utilities for catalog search and import matching. Accents are stripped and apostrophes
/// dropped so "dont" ≈ "don't", "heres" ≈ "here's", "cant" ≈ "can't" (the typo and
/// accent tolerance). Apostrophes, typographic apostrophes and backticks are skipped inside a
/// token, so either spelling compiles to the same key.
/// </summary>
public static class TextNorm
{
    /// <summary>Removes diacritics via NFD decomposition: Déjà Vu → Deja Vu; Niño → Nino.</summary>
    public static string StripAccents(string s)
    {
        string decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Lowercased tokens, diacritics removed, punctuation stripped; letters and digits only,
    /// with "&amp;" read as the token "and".</summary>
    public static List<string> Tokens(string s)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        void Flush()
        {
            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        foreach (char raw in StripAccents(s))
        {
            char c = char.ToLowerInvariant(raw);
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
            }
            else if (c is '\'' or '’' or '`')
            {
                // Skip quote separators so "don't" and "dont" meet as one token.
            }
            else if (c == '&')
            {
                Flush();
                tokens.Add("and");
            }
            else
            {
                Flush();
            }
        }

        Flush();
        return tokens;
    }

    /// <summary>Tokens with a single leading article dropped ("The Kinks" ≈ "Kinks"). At most one
    /// leading article is removed.</summary>
    public static List<string> TokensNoArticle(string s)
    {
        List<string> tokens = Tokens(s);
        if (tokens.Count > 1 && Articles.Contains(tokens[0]))
        {
            tokens.RemoveAt(0);
        }
        return tokens;
    }

    /// <summary>Normalized "artist|title" key for de-dup, where a trailing ", The" and a leading
    /// "The" compare equal:
    /// "The Kinks" / "You Really Got Me" and "Kinks, The" / "You Really Got Me" compare equal.</summary>
    public static string SongKey(string artist, string title) =>
        string.Join(' ', TokensNoArticle(DropTrailingArticle(artist)))
        + "|"
        + string.Join(' ', TokensNoArticle(DropTrailingArticle(title)));

    private static string DropTrailingArticle(string s)
    {
        Match m = TrailingArticle.Match(s ?? "");
        return m.Success ? m.Groups[1].Value : s ?? "";
    }

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> differ by at most one edit —
    /// an insertion, deletion, substitution, or adjacent transposition. Catches catalog typos
    /// like "Whisky" for "Whiskey", where normalization leaves these as distinct tokens.
    /// </summary>
    public static bool WithinOneEdit(string a, string b)
    {
        if (a == b) return true;
        int la = a.Length, lb = b.Length;
        if (Math.Abs(la - lb) > 1) return false;

        // Length of the common prefix.
        int p = 0;
        while (p < la && p < lb && a[p] == b[p]) p++;

        if (la == lb)
        {
            // Same length: one substitution (rest identical) or one adjacent transposition.
            if (a.AsSpan(p + 1).SequenceEqual(b.AsSpan(p + 1))) return true;
            return p + 1 < la && a[p] == b[p + 1] && a[p + 1] == b[p]
                && a.AsSpan(p + 2).SequenceEqual(b.AsSpan(p + 2));
        }

        // One is one char longer: a single insertion/deletion leaves identical remainders once
        // the longer word skips its extra character.
        (string longer, string shorter) = la > lb ? (a, b) : (b, a);
        return shorter.AsSpan(p).SequenceEqual(longer.AsSpan(p + 1));
    }

    private static readonly HashSet<string> Articles = new(StringComparer.Ordinal) { "the", "a", "an" };

    // Trailing-article inversion: "Zombie, The" ≡ "The Zombie". A single trailing article set off
    // by a comma counts. A bare trailing " the" with no comma is NOT moved.
    private static readonly Regex TrailingArticle = new(@"^(.*\S)\s*,\s*(the|a|an)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
