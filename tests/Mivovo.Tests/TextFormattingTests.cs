/*
 * Checks TextFormatting.Parse, which splits chat text into Pieces of text with a Style, and Plain,
 * which strips the marks. Nested marks combine into one flags value, while code spans, web
 * addresses, escaped marks and lone marks keep their characters.
 */
using static Mivovo.TextFormatting;

namespace Mivovo.Tests;

/// <summary>The chat markup: how a message is cut into styled pieces.</summary>
public class TextFormattingTests
{
    [Fact]
    public void Marks_become_styles_and_nest()
    {
        // ***both*** gives a single piece whose style is Bold | Italic, not two nested pieces.
        Assert.Equal(
            new[] { new Piece("a ", Style.None), new Piece("bold", Style.Bold), new Piece(" and ", Style.None),
                    new Piece("both", Style.Bold | Style.Italic) },
            Parse("a **bold** and ***both***"));
        Assert.Equal(new[] { new Piece("secret", Style.Spoiler), new Piece(" ", Style.None), new Piece("gone", Style.Strike) },
            Parse("||secret|| ~~gone~~"));
    }

    [Fact]
    public void Code_addresses_escapes_and_unmatched_marks_stay_as_written()
    {
        Assert.Equal(new[] { new Piece("x", Style.None), new Piece("*not bold*", Style.Code) }, Parse("x`*not bold*`"));
        // The underscores inside the address don't start italics.
        Assert.Equal(new[] { new Piece("see https://a.b/c_d_e here", Style.None) }, Parse("see https://a.b/c_d_e here"));
        Assert.Equal(new[] { new Piece("*literal*", Style.None) }, Parse(@"\*literal\*"));
        // A lone star with spaces around it and no closing mark stays literal.
        Assert.Equal(new[] { new Piece("2 * 3 = 6", Style.None) }, Parse("2 * 3 = 6"));
    }

    [Fact]
    public void Plain_takes_the_marks_away()
    {
        Assert.Equal("hello there, you", Plain("*hello* __there__, `you`"));
        // Null in gives null out, not an empty string.
        Assert.Null(Plain(null));
    }
}
