// STAND-IN for the servers the MIVOVO service hosts: the text channels - chat lines stamped with
// a running number (Seq), their sender's member key (From), whom they mention and when, kept in
// memory with their pictures, edits and reactions, and how far each member has read.

using System.Text.Json;
using System.Text.RegularExpressions;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class HostedServer
{
    private const int MaxText = 4000;
    private const int MaxPictureBytes = 8 * 1024 * 1024;
    private const int MaxPreviewBytes = 512 * 1024;
    private const int MostKeptPerChannel = 500;

    private readonly List<ChatMessage> _history = new();
    private readonly Dictionary<string, StoredPicture> _pictures = new();
    /// <summary>The last Seq handed out: one count for the whole server, so a baseline reads across channels.</summary>
    private long _seq;

    private ChatMessage? Find(string channel, long seq) =>
        _history.FirstOrDefault(h => h.Seq == seq && string.Equals(h.Channel, channel, StringComparison.OrdinalIgnoreCase));

    private void Chat(Conn conn, ChatMessage m, string line)
    {
        var me = conn.Member!;
        if (Channel("text", m.Channel) is not { } channel || !CanView(me, "text", channel))
        {
            Deny(conn, "There's no such channel here.");
            return;
        }

        if (!CanPost(me, channel))
        {
            Deny(conn, $"Your role can't write in #{channel}.");
            return;
        }

        StoredPicture? picture = null;
        using (var raw = JsonDocument.Parse(line))
        {
            if (raw.RootElement.TryGetProperty("Picture", out var sent) && sent.ValueKind == JsonValueKind.Object)
            {
                var full = MivovoState.FromBase64(sent.TryGetProperty("DataBase64", out var d) ? d.GetString() ?? "" : "");
                var preview = MivovoState.FromBase64(sent.TryGetProperty("PreviewBase64", out var p) ? p.GetString() ?? "" : "") ?? [];
                string? problem =
                    !Can(me, PostPictures) ? "Your role can't post pictures here."
                    : full is null || MivovoState.PictureKind(full) is null ? "That isn't a picture."
                    : full.Length > MaxPictureBytes || preview.Length > MaxPreviewBytes ? "That picture is too big."
                    : null;
                if (problem is not null)
                {
                    Deny(conn, problem);
                    return;
                }

                picture = new StoredPicture(MivovoState.NewId(), full!, preview.Length > 0 ? preview : full!, MivovoState.PictureKind(full!)!);
            }
        }

        if (m.Text.Length > MaxText || (picture is null && m.Text.Trim().Length == 0))
        {
            Deny(conn, $"A message is 1 to {MaxText} characters.");
            return;
        }

        Post(me, channel, m.Text, picture, m.ReplyToSeq);
    }

    /// <summary>Puts a message in a channel, for everyone who can see it there.</summary>
    public ChatMessage Post(Member me, string channel, string text, StoredPicture? picture, long? replyTo)
    {
        var message = new ChatMessage
        {
            Type = "chat",
            Channel = channel,
            User = me.Name,
            Color = me.Color,
            Text = text,
            Time = DateTime.UtcNow,
            Seq = ++_seq,
            From = me.Key,
            Mentions = MentionsIn(me, text),
            ReplyTo = replyTo is { } seq && Find(channel, seq) is not null ? seq : null,
        };
        if (picture is not null)
        {
            _pictures[picture.Id] = picture;
            var (w, h) = Size(picture.Full);
            message.Image = new PictureInfo { Id = picture.Id, W = w, H = h, Bytes = picture.Full.Length, Kind = picture.Kind };
        }

        _history.Add(message);
        if (_history.Count(h => h.Channel == channel) > MostKeptPerChannel) _history.Remove(_history.First(h => h.Channel == channel));

        var sent = JsonSerializer.Serialize(message);
        ToEach(m => CanView(m, "text", channel) ? sent : null);

        // Talking is what earns points towards a level.
        me.Points++;
        SendLevels();
        return message;
    }

    /// <summary>Copies a message of this server's into a DM or another channel: its text, its picture, and whose it was.</summary>
    public (string Text, StoredPicture? Picture, string AuthorId)? Original(string accountId, string channel, long seq)
    {
        if (!Members.TryGetValue(accountId, out var me) || Find(channel, seq) is not { } message || !CanView(me, "text", message.Channel)) return null;
        var picture = message.Image is { } image ? _pictures.GetValueOrDefault(image.Id) : null;
        return (message.Text, picture, ByKey(message.From)?.AccountId ?? "");
    }

    /// <summary>For the server list: whether a member has chat here it hasn't read (not its own), and
    /// how many of those messages mention it - as the program's ReadTracker counts them.</summary>
    public (bool Unread, int Mentions) UnreadFor(string accountId)
    {
        if (!Members.TryGetValue(accountId, out var me)) return (false, 0);
        var unread = _history.Where(h => h.From != me.Key && CanView(me, "text", h.Channel)
                                         && h.Seq > Math.Max(me.Baseline, me.ReadUpTo.GetValueOrDefault(h.Channel))).ToList();
        return (unread.Count > 0, unread.Count(h => h.Mentions is { } m && (m.Contains(me.Key) || m.Contains("*"))));
    }

    /// <summary>The member keys a message speaks to: @name, and @everyone or @here for those who may.</summary>
    private List<string> MentionsIn(Member me, string text)
    {
        var mentions = Members.Values
            .Where(m => Regex.IsMatch(text, "@" + Regex.Escape(m.Name) + @"(?![\w])", RegexOptions.IgnoreCase))
            .Select(m => m.Key).ToList();
        if (Can(me, MentionEveryone) && Regex.IsMatch(text, @"@(everyone|here)\b", RegexOptions.IgnoreCase)) mentions.Add("*");
        return mentions;
    }

    /// <summary>Width and height from a PNG, GIF or JPEG header; nought for what can't be read.</summary>
    internal static (int W, int H) Size(byte[] data)
    {
        switch (MivovoState.PictureKind(data))
        {
            case "png" when data.Length >= 24:
                return ((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            case "gif" when data.Length >= 10:
                return (data[6] | (data[7] << 8), data[8] | (data[9] << 8));
            case "jpeg":
                // Segment by segment to the first start-of-frame, which carries the size.
                for (var at = 2; at + 9 < data.Length && data[at] == 0xFF; at += 2 + ((data[at + 2] << 8) | data[at + 3]))
                {
                    if (data[at + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                        return ((data[at + 7] << 8) | data[at + 8], (data[at + 5] << 8) | data[at + 6]);
                }

                break;
        }

        return (0, 0);
    }

    private void SendPicture(Conn conn, string id, string size)
    {
        var picture = _pictures.GetValueOrDefault(id);
        var reply = picture is null
            ? new PictureReplyPayload { Id = id, Missing = true }
            : new PictureReplyPayload { Id = id, Data = Convert.ToBase64String(size == "full" ? picture.Full : picture.Preview) };
        conn.Send(Tell("image_data", reply, size == "full" ? "full" : "preview"));
    }

    /// <summary>Moves a member's read point forward, and tells its other connections too.</summary>
    private void MarkRead(Conn conn, string channel, string upTo)
    {
        var me = conn.Member!;
        if (Channel("text", channel) is not { } kept || !long.TryParse(upTo, out var seq) || seq <= me.ReadUpTo.GetValueOrDefault(kept)) return;
        me.ReadUpTo[kept] = Math.Min(seq, _seq);
        var line = Tell("read_state", new ReadStatePayload { Channels = new() { [kept] = me.ReadUpTo[kept] } });
        foreach (var other in Joined.Where(c => c.Member == me)) other.Send(line);
    }

    private void Edit(Conn conn, string channel, Body q)
    {
        var me = conn.Member!;
        var message = Find(channel, q.Long("Seq"));
        var text = q.Str("Text");
        string? problem =
            message is null ? "That message isn't there any more."
            : message.From != me.Key ? "You can only edit your own messages."
            : !CanPost(me, message.Channel) ? "You can't write in that channel."
            : text.Length > MaxText || (text.Trim().Length == 0 && message.Image is null) ? $"A message is 1 to {MaxText} characters."
            : null;
        if (problem is not null)
        {
            Deny(conn, problem);
            return;
        }

        message!.Text = text;
        message.EditedAt = DateTime.UtcNow;
        message.Mentions = MentionsIn(me, text);
        var line = Tell("message_edited", new MessageEditedPayload { Seq = message.Seq, Text = text, EditedAt = message.EditedAt, Mentions = message.Mentions }, message.Channel);
        ToEach(m => CanView(m, "text", message.Channel) ? line : null);
    }

    private void Delete(Conn conn, string channel, string seq)
    {
        var message = long.TryParse(seq, out var n) ? Find(channel, n) : null;
        if (message is null || (message.From != conn.Member!.Key && !Can(conn.Member, ManageMessages)))
        {
            Deny(conn, message is null ? "That message isn't there any more." : "Your role can't delete other people's messages.");
            return;
        }

        _history.Remove(message);
        if (message.Image is not null) _pictures.Remove(message.Image.Id);
        var line = Say("message_deleted", message.Seq.ToString(), message.Channel);
        ToEach(m => CanView(m, "text", message.Channel) ? line : null);
    }

    /// <summary>Sets one reaction of the member's, or takes it back when it's there already.</summary>
    private void React(Conn conn, string channel, Body q)
    {
        var message = Find(channel, q.Long("Seq"));
        var emoji = q.Str("Emoji");
        if (message is null || emoji.Length is 0 or > 32) return;

        var reactions = message.Reactions ??= new();
        var reaction = reactions.FirstOrDefault(r => r.Emoji == emoji);
        if (reaction is null) reactions.Add(reaction = new ReactionPayload { Emoji = emoji });
        if (!reaction.Keys.Remove(conn.Member!.Key)) reaction.Keys.Add(conn.Member.Key);
        reactions.RemoveAll(r => r.Keys.Count == 0);

        var line = Tell("message_reactions", new MessageReactionsPayload { Seq = message.Seq, Reactions = reactions }, message.Channel);
        ToEach(m => CanView(m, "text", message.Channel) ? line : null);
    }
}
