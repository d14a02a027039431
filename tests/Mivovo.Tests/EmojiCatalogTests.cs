using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>The emoji pack the program ships: which parts of a message are drawn as pictures.</summary>
public class EmojiCatalogTests
{
    [Fact]
    public void An_emoji_is_drawn_as_its_picture_with_or_without_the_presentation_selector()
    {
        // With or without U+FE0F the heart maps to the same picture; plain text pieces carry null.
        Assert.Equal(new (string, string?)[] { ("I ", null), ("\u2764\uFE0F", "2764-fe0f.png"), (" and ", null), ("\u2764", "2764-fe0f.png") },
            EmojiCatalog.Instance.Split("I \u2764\uFE0F and \u2764"));
    }
}
