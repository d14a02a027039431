using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mivovo.Models;

/// <summary>
/// What shows under a channel or direct message besides its text: the quote of
/// the message it answers, the forwarded mark, and the reaction pills.
/// </summary>
public class MessageExtras
{
    /// <summary>
    /// Set once, and raises no change notice, so set it before the row is shown. Nothing here sets
    /// HasReply back to false.
    /// </summary>
    public bool HasReply { get; private set; }
    public string ReplyAuthor { get; private set; } = "";
    public string ReplyText { get; private set; } = "";
    public bool HasForward => Forwarded != null;
    /// <summary>Where it was forwarded from, worded; null when it wasn't.</summary>
    public string? Forwarded { get; private set; }
    /// <summary>Changes while the message is shown, so the pills follow it.</summary>
    public ObservableCollection<ReactionView> Reactions { get; } = new();

    public void SetReply(string author, string text, bool picture)
    {
        HasReply = true;
        ReplyAuthor = author;
        // A picture adds its mark after two spaces: ("nice", true) gives "nice  🖼 Picture", and
        // ("", true) gives just "🖼 Picture". The text must not be null.
        ReplyText = picture ? (text.Length > 0 ? text + "  " : "") + "🖼 Picture" : text;
    }

    public void SetForward(string? forwarded) => Forwarded = forwarded;

    /// <summary>
    /// Clears and refills the same collection so anything bound to it keeps following. Each Clear
    /// and Add raises its own change.
    /// </summary>
    public void SetReactions(IEnumerable<ReactionView> reactions)
    {
        Reactions.Clear();
        foreach (ReactionView reaction in reactions)
        {
            Reactions.Add(reaction);
        }
    }
}

/// <summary>One reaction pill: the emoji, how many, whether one is yours, and who.</summary>
public class ReactionView
{
    public string Emoji { get; set; } = "";
    public int Count { get; set; }
    public bool Mine { get; set; }
    public string Tip { get; set; } = "";
}
