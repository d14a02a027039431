using System.Text;
using System.Text.RegularExpressions;

namespace Mivovo;

// What a message looks like. People write messages with the little markup
// chat has had for decades:
//
//     **bold**   _italic_   __underline__   ~~strike~~   `code`   ||spoiler||
//
// …and we turn it into pieces of text, each carrying the styles that wrap it.
// Code is kept exactly as written – nothing inside backticks is marked up, which
// is the whole point of backticks when you paste something.
public static class TextFormatting
{
    // One stretch of text with the emphasis it carries.
    public readonly record struct Piece(string Text, Style Style);

    /// <summary>
    /// These are flags because nested spans combine: "**_x_**" gives x as Bold | Italic.
    /// </summary>
    [Flags]
    public enum Style
    {
        None = 0,
        Bold = 1 << 0,
        Italic = 1 << 1,
        Underline = 1 << 2,
        Strike = 1 << 3,
        Code = 1 << 4,
        Spoiler = 1 << 5
    }

    // Tried in this order, so a longer mark wins over a shorter one that starts
    // the same way:
    //
    //   ``` `     code.
    //   ||        spoiler.
    //   ** __ ~~  bold, underline, strikethrough.
    //   * _       italic.
    private static readonly (string Mark, Style Style)[] Marks =
    [
        ("```", Style.Code),
        ("`", Style.Code),
        ("||", Style.Spoiler),
        ("**", Style.Bold),
        ("__", Style.Underline),
        ("~~", Style.Strike),
        ("*", Style.Italic),
        ("_", Style.Italic)
    ];

    // A web address, so a mark in one is never taken as a mark.
    private static readonly Regex WebAddress = new(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

    // A backslash takes the mark that follows it (or a backslash) literally. It has
    // to, or there'd be no way to say one word doesn't fit between two marks.
    private const string Escapable = @"*_~|`\";

    // How deeply marks are followed inside one another.
    private const int MaxDepth = 8;

    // Is there anything in this text worth working through mark by mark? Almost
    // every message is ordinary text, and for those the caller wants back the text
    // untouched.
    public static bool MightHaveFormatting(string text) =>
        text.IndexOfAny(Escapable.ToCharArray()) >= 0;

    // The pieces of `text`, in order; none for empty text. An unclosed or otherwise
    // unmatched mark just stays in the text where you wrote it.
    public static List<Piece> Parse(string text)
    {
        var pieces = new List<Piece>();
        // Null and empty text both give an empty list.
        if (string.IsNullOrEmpty(text))
        {
            return pieces;
        }
        // Any single mark character sends the text through the full parse, even when it ends up as
        // plain text.
        if (!MightHaveFormatting(text))
        {
            pieces.Add(new Piece(text, Style.None));
            return pieces;
        }
        Parse(text, Style.None, pieces, 0);
        // "`a``b`" parses as code spans "a" and "b" and comes back as one Code piece "ab". Empty
        // pieces are dropped, so "```\n```" gives no pieces at all.
        return Merge(pieces);
    }

    // Walk the text, starting a span wherever a mark opens one.
    //
    // Web addresses carry plenty of underscore and tilde characters that mean
    // nothing ( /_layouts/, a.b.c~bak ), so they are skipped before anything else
    // looks at them. Without that, sending a path to someone would italicise half
    // of it.
    private static void Parse(string s, Style style, List<Piece> pieces, int depth)
    {
        // Web addresses first, so nothing inside them is treated as a mark.
        var linkAt = new Dictionary<int, int>();
        foreach (Match link in WebAddress.Matches(s))
        {
            linkAt[link.Index] = link.Length;
        }

        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
            {
                pieces.Add(new Piece(plain.ToString(), style));
                plain.Clear();
            }
        }

        for (var i = 0; i < s.Length;)
        {
            var c = s[i];

            // A backslash takes the mark that follows it (or a backslash) literally.
            if (c == '\\' && i + 1 < s.Length && Escapable.IndexOf(s[i + 1]) >= 0)
            {
                // So "a\*b" comes out as the text "a*b", which is also what Plain returns.
                plain.Append(s[i + 1]);
                i += 2;
                continue;
            }
            // Each nested call scans its own substring for addresses, so an address inside a span
            // is still passed over there.
            if (linkAt.TryGetValue(i, out var length))
            {
                plain.Append(s, i, length);
                i += length;
                continue;
            }

            // Past this depth the text is shown the way it was written.
            if (depth >= MaxDepth || "*_~|`".IndexOf(c) < 0)
            {
                plain.Append(c);
                i++;
                continue;
            }
            var opened = false;
            foreach (var (mark, markStyle) in Marks)
            {
                if (string.CompareOrdinal(s, i, mark, 0, mark.Length) != 0)
                {
                    continue;
                }
                var close = FindClose(s, mark, i);
                if (close < 0)
                {
                    // An unclosed longer mark falls through to the shorter ones: in "**a*" the
                    // first star stays literal and "a" becomes italic.
                    continue;
                }
                var inside = s.Substring(i + mark.Length, close - i - mark.Length);

                // Code spans keep everything inside them exactly as written,
                // including surrounding spaces.
                if (markStyle != Style.Code && string.IsNullOrWhiteSpace(inside))
                {
                    continue;
                }
                Flush();
                if (markStyle == Style.Code)
                {
                    // Only ``` blocks lose their leading and trailing line breaks, so
                    // "```\nx\n```" gives Code "x". Spaces are kept.
                    if (mark == "```" && inside is ['\r', ..] or [.., '\r'] or ['\n', ..] or [.., '\n'])
                    {
                        inside = inside.Trim('\r', '\n');
                    }

                    // Code is left alone, so that marks inside it show as typed.
                    pieces.Add(new Piece(inside, style | Style.Code));
                }
                else
                {
                    // Styles accumulate through nesting. Once depth reaches MaxDepth, the marks
                    // stay as text.
                    Parse(inside, style | markStyle, pieces, depth + 1);
                }
                i = close + mark.Length;
                opened = true;
                break;
            }

            if (!opened)
            {
                plain.Append(c);
                i++;
            }
        }

        Flush();
    }

    // The index of a mark that closes one that opens at `open`, or -1.
    //
    // Words can surround a mark, they just can't push against it: "*bold*ish" and
    // "*it's bold*" are fine, " * that isn't a mark. And _ inside a word is left
    // alone, so my_file_name_2 isn't italic.
    private static int FindClose(string s, string mark, int open)
    {
        var from = open + mark.Length;
        if (from >= s.Length)
        {
            return -1;
        }
        // "* not this*" opens nothing.
        if (mark is "*" or "_" && char.IsWhiteSpace(s[from]))
        {
            return -1;
        }
        // This applies to a single "_" only. "__" can still open right after a letter.
        if (mark == "_" && open > 0 && char.IsLetterOrDigit(s[open - 1]))
        {
            return -1;
        }
        var searchFrom = from;
        int close;
        do
        {
            // For code marks nothing is skipped: the first matching backtick run closes the span,
            // backslash or not.
            close = mark == "```" || mark == "`" ? s.IndexOf(mark, searchFrom, StringComparison.Ordinal)
                : IndexOutsideCode(s, mark, searchFrom);
            if (close < 0 || close == from)
            {
                // close == from means there is nothing between the marks, as in "****", so nothing
                // opens.
                return close == from ? -1 : close;
            }

            // The run of marks we found, all of it: **bold** must not close at the
            // middle of its own opening pair, or the word between would be eaten.
            if (mark.Length == 2)
            {
                // "~~a~~~" closes at the last two tildes, so the inside is "a~".
                while (close + mark.Length < s.Length && s[close + mark.Length] == mark[0])
                {
                    close++;
                }
            }
            // Here close is greater than from, which is at least 1, so close - 1 is always in
            // range.
            if (mark is "*" or "_" && char.IsWhiteSpace(s[close - 1]))
            {
                searchFrom = close + 1;  // "a * b * c" is two stars, not emphasis
                continue;
            }
            if (mark == "_" && close + 1 < s.Length && char.IsLetterOrDigit(s[close + 1]))
            {
                searchFrom = close + 1;  // i_d doesn't end anything
                continue;
            }
            if (mark == "*" && close + 1 < s.Length && s[close + 1] == '*' || mark == "*" && s[close - 1] == '*')
            {
                searchFrom = close + 1;  // too: it isn't emphasis if it's one of two
                continue;
            }
            break;
        } while (true);
        return close - from > 0 ? close : -1;
    }

    // IndexOf, but skipping any backtick span, web address and backslash escape on the way.
    private static int IndexOutsideCode(string s, string mark, int from)
    {
        // A mark inside a web address closes nothing; one at its very end still can.
        var links = WebAddress.Matches(s).ToDictionary(m => m.Index, m => m.Value.TrimEnd(mark[0]).Length);
        var i = from;
        while (i < s.Length)
        {
            // Unlike Parse, this skips the character after any backslash, escapable or not.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                i += 2;
                continue;
            }
            if (links.TryGetValue(i, out var length))
            {
                i += length;
                continue;
            }
            if (s[i] == '`')
            {
                // A backtick with no partner is passed over as an ordinary character.
                var end = s.IndexOf('`', i + 1);
                if (end > i)
                {
                    i = end + 1;
                    continue;
                }
            }
            if (string.CompareOrdinal(s, i, mark, 0, mark.Length) == 0)
            {
                return i;
            }
            i++;
        }
        return -1;
    }

    private static List<Piece> Merge(List<Piece> pieces)
    {
        var merged = new List<Piece>();
        foreach (var piece in pieces)
        {
            if (piece.Text.Length == 0)
            {
                continue;
            }
            if (merged.Count > 0 && merged[^1].Style == piece.Style)
            {
                merged[^1] = new Piece(merged[^1].Text + piece.Text, piece.Style);
            }
            else
            {
                merged.Add(piece);
            }
        }
        return merged;
    }

    // The same words with the marks taken away, for anywhere that shows a message
    // as a single line: a notification, a button's label. null in, null out.
    public static string? Plain(string? text) =>
        string.IsNullOrEmpty(text) || !MightHaveFormatting(text)
            ? text
            : string.Concat(Parse(text).Select(p => p.Text));
}
