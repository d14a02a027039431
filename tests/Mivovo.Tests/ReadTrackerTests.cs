/*
 * Checks ReadTracker, which keeps a read position per channel and answers unread and mark-seen
 * questions from it. Each test feeds the tracker ReadStatePayload snapshots through Apply, then
 * queries Position, Unread or MarkSeen. Chat builds chat messages that differ by channel, sequence
 * number, sender and mentions, the fields those queries filter on.
 */
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>The unread markers' rules: what counts as read comes from the server's read_state.</summary>
public class ReadTrackerTests
{
    private static ChatMessage Chat(string channel, long seq, string from = "them", params string[] mentions) =>
        new() { Type = "chat", Channel = channel, Seq = seq, From = from, Mentions = mentions.ToList() };

    [Fact]
    public void Nothing_is_unread_until_the_server_has_said_where_reading_stands()
    {
        var tracker = new ReadTracker();
        // Before any Apply, the tracker reports nothing unread and MarkSeen moves nothing, even
        // though seq 5 lies past any position.
        Assert.Equal((false, 0), tracker.Unread("general", new[] { Chat("general", 5) }, "me"));
        Assert.Equal(0, tracker.MarkSeen("general", new[] { Chat("general", 5) }));
    }

    [Fact]
    public void A_full_snapshot_replaces_what_was_known_and_a_partial_one_only_moves_forward()
    {
        var tracker = new ReadTracker();
        tracker.Apply(new ReadStatePayload { Full = true, Baseline = 2, Channels = new() { ["general"] = 10, ["trade"] = 7 } });
        tracker.Apply(new ReadStatePayload { Channels = new() { ["general"] = 4, ["trade"] = 9 } });
        // Worked numbers: the partial update's 4 for general is below 10 and ignored, its 9 for
        // trade raises 7 to 9, and a channel never named, like other, takes the full snapshot's
        // Baseline of 2.
        Assert.Equal((10, 9, 2), (tracker.Position("general"), tracker.Position("trade"), tracker.Position("other")));

        tracker.Apply(new ReadStatePayload { Full = true, Baseline = 1, Channels = new() { ["trade"] = 3 } });
        // A second full snapshot discards general's 10, so general falls to the new Baseline of 1,
        // and trade takes 3 even though that is lower than before.
        Assert.Equal((1, 3), (tracker.Position("general"), tracker.Position("trade")));
    }

    [Fact]
    public void Unread_counts_others_chat_after_the_read_point_and_the_mentions_of_me_among_it()
    {
        var tracker = new ReadTracker();
        tracker.Apply(new ReadStatePayload { Full = true, Channels = new() { ["general"] = 3 } });
        var messages = new[]
        {
            Chat("general", 2, "them", "me"),            // already read
            Chat("general", 4, "me", "me"),              // my own
            Chat("general", 5, "them", "me"),
            Chat("general", 6, "them", "*"),
            Chat("general", 7, "them", "someone-else"),
            Chat("trade", 9, "them", "me"),              // another channel
            new ChatMessage { Type = "join", Channel = "general", Seq = 8 },
        };
        // With the position at 3, seq 2 is read, seq 4 is my own, and the trade message and the
        // join are skipped, which leaves 5, 6 and 7 unread. Of those, 5 names me and 6 carries
        // "*", so the count is 2, while 7 names someone else.
        Assert.Equal((true, 2), tracker.Unread("general", messages, "me"));
        // Only the read seq 2 and my own seq 4 remain, so nothing is unread.
        Assert.Equal((false, 0), tracker.Unread("general", messages.Take(2), "me"));
    }

    [Fact]
    public void Marking_seen_moves_to_the_newest_message_once_and_a_rename_keeps_the_place()
    {
        var tracker = new ReadTracker();
        tracker.Apply(new ReadStatePayload { Full = true });
        var messages = new[] { Chat("general", 4), Chat("general", 6), Chat("trade", 9) };

        // MarkSeen returns general's newest seq, 6, and ignores trade's 9. A second call returns 0
        // because the position already stands at 6.
        Assert.Equal(6, tracker.MarkSeen("general", messages));
        Assert.Equal(0, tracker.MarkSeen("general", messages));

        tracker.RenameChannel("general", "lobby");
        // RenameChannel carries the position to the new name, and the old name falls back to the
        // Baseline, which is 0 here because the snapshot set none.
        Assert.Equal((6, 0), (tracker.Position("lobby"), tracker.Position("general")));
    }
}
