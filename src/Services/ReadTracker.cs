using System.Collections.Concurrent;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>
/// Knows how far this member has read, per channel, and tells us when a server message has
/// arrived that the member hasn't read yet.
///
/// The numbers come from the server (<see cref="ReadStatePayload"/>) so a second device reads
/// consistently. Until the server has said something, nothing counts as unread.
/// </summary>
public class ReadTracker
{
    private readonly Dictionary<string, long> _upTo = new(StringComparer.Ordinal);
    private long _baseline;

    /// <summary>False until the server has told us where this member has read to.</summary>
    public bool Known { get; private set; }

    public void Reset()
    {
        Known = false;
        _baseline = 0;
        _upTo.Clear();
    }

    public void Apply(ReadStatePayload state)
    {
        // A full snapshot is the server's whole truth: it REPLACES what we think we know,
        // watermarks included. Keeping an old watermark for a channel it didn't mention is how
        // ghost unread rows appear on a second device — the server stores nothing per empty
        // channel, so "didn't mention it" has to mean "read to 0", not "leave it alone".
        if (state.Full) _upTo.Clear();
        _baseline = state.Full ? state.Baseline : Math.Max(_baseline, state.Baseline);
        if (state.Channels != null)
            foreach (var (channel, upTo) in state.Channels)
                _upTo[channel] = state.Full ? upTo : Math.Max(upTo, _upTo.GetValueOrDefault(channel));
        Known = true;
    }

    public void RenameChannel(string oldName, string newName)
    {
        if (_upTo.Remove(oldName, out var upTo)) _upTo[newName] = upTo;
    }

    public long Position(string channel) => Math.Max(_baseline, _upTo.GetValueOrDefault(channel));

    /// <summary>True when the message was sent by this member.</summary>
    public static bool IsFrom(ChatMessage message, string memberKey) =>
        !string.IsNullOrEmpty(memberKey) && message.From == memberKey;

    /// <summary>Someone spoke TO this member — it was tagged, or everyone ("*") was. Never a
    /// message from the member itself.</summary>
    public static bool IsMentionOf(ChatMessage message, string memberKey) =>
        !string.IsNullOrEmpty(memberKey)
        && message.Mentions != null
        && !IsFrom(message, memberKey)
        && (message.Mentions.Contains(memberKey) || message.Mentions.Contains("*"));

    /// <summary>At least one normal chat message after <paramref name="channel"/>'s read position;
    /// Mentions counts the mentions of THIS member among them.</summary>
    public (bool Unread, int Mentions) Unread(
        string channel, IEnumerable<ChatMessage> messages, string myKey)
    {
        if (!Known) return (false, 0);
        var upTo = Position(channel);
        var unread = false;
        var mentions = 0;
        foreach (var m in messages)
            if (m.Seq > upTo && m.Channel == channel && m.Type == "chat" && !IsFrom(m, myKey))
            {
                unread = true;
                if (IsMentionOf(m, myKey)) mentions++;
            }
        return (unread, mentions);
    }

    /// <summary>Moves the read point to the newest message in the channel and says so.
    /// Returns the new position (0 when there was nothing to move to).</summary>
    public long MarkSeen(string channel, IEnumerable<ChatMessage> messages)
    {
        if (!Known) return 0;
        var newest = 0L;
        foreach (var m in messages)
            if (m.Channel == channel && m.Seq > newest) newest = m.Seq;
        if (newest <= Position(channel)) return 0;
        _upTo[channel] = newest;
        return newest;
    }
}
