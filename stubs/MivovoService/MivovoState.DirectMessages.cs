// STAND-IN for the MIVOVO service: direct messages, with their pictures, reactions, replies and
// files (uploaded in chunks), kept in memory per pair of accounts.

using Mivovo.Models;

namespace Mivovo.StandIns;

/// <summary>One direct message.</summary>
public sealed class Dm
{
    public string Id { get; init; } = MivovoState.NewId();
    public string FromUserId { get; init; } = "";
    public string Text { get; set; } = "";
    public DateTime SentAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime? EditedAtUtc { get; set; }
    public string? ReplyToId { get; set; }
    public string? Forwarded { get; init; }
    public StoredPicture? Picture { get; init; }
    public StoredFile? File { get; init; }
    public List<DmReactionPayload> Reactions { get; } = new();
}

public sealed record StoredPicture(string Id, byte[] Full, byte[] Preview, string Kind);

public sealed record StoredFile(string Id, string Name, byte[] Data);

/// <summary>Two accounts' messages, and when each of them last read or cleared them.</summary>
public sealed class Conversation
{
    public List<Dm> Messages { get; } = new();
    public Dictionary<string, DateTime> ReadAt { get; } = new();
    public Dictionary<string, DateTime> ClearedAt { get; } = new();

    public IEnumerable<Dm> SeenBy(Account account) =>
        Messages.Where(m => m.SentAtUtc > ClearedAt.GetValueOrDefault(account.Id));
}

/// <summary>A file on its way, chunk by chunk.</summary>
public sealed class Upload
{
    public string Id { get; } = MivovoState.NewId();
    public string OwnerId { get; init; } = "";
    public string ToUserId { get; init; } = "";
    public string Name { get; init; } = "";
    public byte[] Data { get; init; } = [];
    public int Received { get; set; }
}

public sealed partial class MivovoState
{
    private const int MaxDmText = 4000;
    private const int MaxPictureBytes = 8 * 1024 * 1024;
    private const int MaxPreviewBytes = 512 * 1024;
    private const int MaxFileBytes = 25 * 1024 * 1024;
    private const int FileChunkBytes = 512 * 1024;
    private const int MostUploadsAtOnce = 4;
    private const int MostMessagesListed = 200;

    private readonly Dictionary<string, Conversation> _conversations = new();   // "id|id", the lower id first
    private readonly Dictionary<string, Upload> _uploads = new();

    private static string PairKey(Account a, Account b) =>
        string.CompareOrdinal(a.Id, b.Id) < 0 ? a.Id + "|" + b.Id : b.Id + "|" + a.Id;

    private Conversation Conversation(Account a, Account b)
    {
        var key = PairKey(a, b);
        return _conversations.TryGetValue(key, out var conversation) ? conversation : _conversations[key] = new Conversation();
    }

    private static string? Refused(Account me, Account them) =>
        me.Blocked.Contains(them.Id) ? $"You've blocked {them.Username}."
        : them.Blocked.Contains(me.Id) ? $"{them.Username} isn't taking messages from you."
        : null;

    internal static byte[]? FromBase64(string text)
    {
        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The messages I can see in my conversation with someone.</summary>
    private IEnumerable<Dm> Seen(Account me, string withUsername) =>
        ByName(withUsername) is { } them && _conversations.TryGetValue(PairKey(me, them), out var conversation)
            ? conversation.SeenBy(me)
            : [];

    /// <summary>A message I can see in my conversation with someone.</summary>
    private (Conversation? Conversation, Dm? Message) Find(Account me, string withUsername, string id)
    {
        var them = ByName(withUsername);
        if (them is null || !_conversations.TryGetValue(PairKey(me, them), out var conversation))
        {
            return (null, null);
        }

        return (conversation, conversation.SeenBy(me).FirstOrDefault(m => m.Id == id));
    }

    public Outcome SendDm(Account me, Body q)
    {
        var them = ByName(q.Str("ToUsername"));
        if (them is null) return No("There's no one called that.");
        if (them == me) return No("You can't message yourself.");
        if (Refused(me, them) is { } refused) return No(refused);
        var text = q.Str("Text");
        if (text.Length > MaxDmText) return No($"A message can be {MaxDmText} characters at most.");

        StoredPicture? picture = null;
        StoredFile? file = null;
        if (q.Str("PictureBase64") is { Length: > 0 } sent)
        {
            var full = FromBase64(sent);
            var preview = FromBase64(q.Str("PreviewBase64")) ?? [];
            if (full is null || PictureKind(full) is not { } kind) return No("That isn't a picture.");
            if (full.Length > MaxPictureBytes || preview.Length > MaxPreviewBytes) return No("That picture is too big.");
            picture = new StoredPicture(NewId(), full, preview.Length > 0 ? preview : full, kind);
        }
        else if (q.Str("FileUploadId") is { Length: > 0 } uploadId)
        {
            if (!_uploads.TryGetValue(uploadId, out var upload) || upload.OwnerId != me.Id || upload.ToUserId != them.Id)
                return No("That file isn't on its way any more: send it again.");
            if (upload.Received < upload.Data.Length) return No("Not all of that file has arrived yet.");
            _uploads.Remove(uploadId);
            file = new StoredFile(NewId(), upload.Name, upload.Data);
        }
        else if (text.Trim().Length == 0)
        {
            return No("There's nothing to send.");
        }

        var conversation = Conversation(me, them);
        var dm = new Dm { FromUserId = me.Id, Text = text, Picture = picture, File = file };
        if (q.Str("ReplyToId") is { Length: > 0 } replyTo && conversation.SeenBy(me).Any(m => m.Id == replyTo))
        {
            dm.ReplyToId = replyTo;
        }

        conversation.Messages.Add(dm);
        conversation.ReadAt[me.Id] = dm.SentAtUtc;
        return Ok("");
    }

    public Outcome EditDm(Account me, Body q)
    {
        var (_, dm) = Find(me, q.Str("WithUsername"), q.Str("Id"));
        var text = q.Str("Text");
        if (dm is null) return No("That message isn't there any more.");
        if (dm.FromUserId != me.Id) return No("You can only edit your own messages.");
        if (text.Length > MaxDmText) return No($"A message can be {MaxDmText} characters at most.");
        if (text.Trim().Length == 0 && dm.Picture is null && dm.File is null) return No("A message can't be left empty: delete it instead.");
        dm.Text = text;
        dm.EditedAtUtc = DateTime.UtcNow;
        return Ok("");
    }

    public Outcome DeleteDm(Account me, Body q)
    {
        var (conversation, dm) = Find(me, q.Str("WithUsername"), q.Str("Id"));
        if (dm is null) return No("That message isn't there any more.");
        if (dm.FromUserId != me.Id) return No("You can only delete your own messages.");
        conversation!.Messages.Remove(dm);
        return Ok("");
    }

    /// <summary>Clears the conversation for me; the other side keeps theirs.</summary>
    public Outcome DeleteDmConversation(Account me, Body q)
    {
        var them = ByName(q.Str("WithUsername"));
        if (them is null) return No("There's no one called that.");
        Conversation(me, them).ClearedAt[me.Id] = DateTime.UtcNow;
        return Ok("Conversation removed.");
    }

    /// <summary>Sets one reaction of mine, or takes it back when it's there already.</summary>
    public Outcome ReactDm(Account me, Body q)
    {
        var (_, dm) = Find(me, q.Str("WithUsername"), q.Str("Id"));
        var emoji = q.Str("Emoji");
        if (dm is null) return No("That message isn't there any more.");
        if (emoji.Length is 0 or > 32) return No("That isn't an emoji.");

        var reaction = dm.Reactions.FirstOrDefault(r => r.Emoji == emoji);
        if (reaction is null)
        {
            dm.Reactions.Add(reaction = new DmReactionPayload { Emoji = emoji });
        }

        if (!reaction.UserIds.Remove(me.Id))
        {
            reaction.UserIds.Add(me.Id);
        }

        dm.Reactions.RemoveAll(r => r.UserIds.Count == 0);
        return Ok("");
    }

    public DmConversationsPayload DmConversations(Account me)
    {
        var rows = new List<DmConversationInfo>();
        foreach (var (key, conversation) in _conversations)
        {
            var ids = key.Split('|');
            if (!ids.Contains(me.Id) || conversation.SeenBy(me).LastOrDefault() is not { } last
                || ById(ids[0] == me.Id ? ids[1] : ids[0]) is not { } them)
            {
                continue;
            }

            rows.Add(new DmConversationInfo
            {
                Username = them.Username,
                DisplayName = them.DisplayName,
                AvatarBase64 = them.Avatar,
                LastMessageAtUtc = last.SentAtUtc,
                LastMessageFromMe = last.FromUserId == me.Id,
                HasUnread = conversation.SeenBy(me).Any(m => m.FromUserId != me.Id && m.SentAtUtc > conversation.ReadAt.GetValueOrDefault(me.Id)),
            });
        }

        return new DmConversationsPayload { Success = true, Conversations = rows.OrderByDescending(r => r.LastMessageAtUtc).ToList() };
    }

    /// <summary>A conversation's latest messages, which also marks it read, and the limits on what may be sent.</summary>
    public DmMessagesPayload DmMessages(Account me, Body q)
    {
        var them = ByName(q.Str("WithUsername"));
        if (them is null) return new DmMessagesPayload { Message = "There's no one called that." };

        var conversation = Conversation(me, them);
        conversation.ReadAt[me.Id] = DateTime.UtcNow;
        var seen = conversation.SeenBy(me).TakeLast(MostMessagesListed).ToList();
        return new DmMessagesPayload
        {
            Success = true,
            WithUserId = them.Id,
            WithUsername = them.Username,
            WithDisplayName = them.DisplayName,
            WithNameColor = them.NameColor,
            WithAvatarBase64 = them.Avatar,
            YouBlocked = me.Blocked.Contains(them.Id),
            Pictures = true,
            MaxPictureBytes = MaxPictureBytes,
            MaxPreviewBytes = MaxPreviewBytes,
            Files = true,
            MaxFileBytes = MaxFileBytes,
            FileChunkBytes = FileChunkBytes,
            Messages = seen.Select(m => Row(m, conversation, me, q.Bool("IncludePictures"), q.Bool("IncludeFiles"))).ToList(),
        };
    }

    private DirectMessageInfo Row(Dm m, Conversation conversation, Account me, bool pictures, bool files)
    {
        var from = ById(m.FromUserId);
        var quoted = m.ReplyToId is null ? null : conversation.SeenBy(me).FirstOrDefault(r => r.Id == m.ReplyToId);
        return new DirectMessageInfo
        {
            Id = m.Id,
            FromUserId = m.FromUserId,
            FromUsername = from?.Username ?? "",
            FromDisplayName = from?.DisplayName ?? "",
            Text = m.Text,
            SentAtUtc = m.SentAtUtc,
            EditedAtUtc = m.EditedAtUtc,
            Forwarded = m.Forwarded,
            Image = pictures && m.Picture is { } p && HostedServer.Size(p.Full) is var (w, h) ? new PictureInfo { Id = p.Id, W = w, H = h, Bytes = p.Full.Length, Kind = p.Kind } : null,
            File = files && m.File is { } f ? new DmFileInfo { Id = f.Id, Name = f.Name, Size = f.Data.Length } : null,
            Reactions = m.Reactions.Count > 0 ? m.Reactions.Select(r => new DmReactionPayload { Emoji = r.Emoji, UserIds = r.UserIds.ToList() }).ToList() : null,
            ReplyTo = quoted is null ? null : new DmReplyPayload
            {
                Id = quoted.Id,
                FromUserId = quoted.FromUserId,
                Author = ById(quoted.FromUserId)?.DisplayName ?? "",
                Text = quoted.Text,
                Picture = quoted.Picture is not null,
            },
        };
    }

    public PictureReplyPayload DmImage(Account me, Body q)
    {
        var id = q.Str("Id");
        var picture = Seen(me, q.Str("WithUsername")).Select(m => m.Picture).FirstOrDefault(p => p?.Id == id);
        return picture is null
            ? new PictureReplyPayload { Id = id, Missing = true }
            : new PictureReplyPayload { Id = id, Data = Convert.ToBase64String(q.Bool("Full") ? picture.Full : picture.Preview) };
    }

    public DmFileUploadPayload BeginDmFile(Account me, Body q)
    {
        var them = ByName(q.Str("ToUsername"));
        var name = Path.GetFileName(q.Str("Name").Trim());
        var size = q.Long("Size");
        string? problem =
            them is null ? "There's no one called that."
            : them == me ? "You can't send yourself a file."
            : Refused(me, them) is { } refused ? refused
            : name.Length is 0 or > 200 ? "That file needs a name of at most 200 characters."
            : size <= 0 ? "That file is empty."
            : size > MaxFileBytes ? $"A file can be {MaxFileBytes / 1048576} MB at most."
            : _uploads.Values.Count(u => u.OwnerId == me.Id) >= MostUploadsAtOnce ? "Too many files are on their way at once: wait for one to finish."
            : null;
        if (problem is not null) return new DmFileUploadPayload { Message = problem };

        var upload = new Upload { OwnerId = me.Id, ToUserId = them!.Id, Name = name, Data = new byte[size] };
        _uploads[upload.Id] = upload;
        return new DmFileUploadPayload { Ok = true, UploadId = upload.Id, ChunkBytes = FileChunkBytes };
    }

    /// <summary>Takes the next chunk, which has to start where the last one ended.</summary>
    public DmFileUploadPayload DmFileChunk(Account me, Body q)
    {
        var id = q.Str("UploadId");
        if (!_uploads.TryGetValue(id, out var upload) || upload.OwnerId != me.Id)
            return new DmFileUploadPayload { Message = "That file isn't on its way any more: send it again.", UploadId = id };

        var data = FromBase64(q.Str("DataBase64"));
        string? problem =
            data is null || data.Length == 0 ? "That part of the file didn't arrive whole."
            : data.Length > FileChunkBytes ? "That part of the file is too big."
            : q.Long("Offset") != upload.Received ? "That part of the file came out of order."
            : upload.Received + data.Length > upload.Data.Length ? "The file is bigger than it said it was."
            : null;
        if (problem is not null) return new DmFileUploadPayload { Message = problem, UploadId = id };

        data!.CopyTo(upload.Data, upload.Received);
        upload.Received += data.Length;
        return new DmFileUploadPayload { Ok = true, UploadId = id, ChunkBytes = FileChunkBytes };
    }

    public DmFileUploadPayload CancelDmFile(Account me, Body q)
    {
        var id = q.Str("UploadId");
        if (_uploads.TryGetValue(id, out var upload) && upload.OwnerId == me.Id)
        {
            _uploads.Remove(id);
        }

        return new DmFileUploadPayload { Ok = true, UploadId = id, Message = "Cancelled." };
    }

    /// <summary>One chunk of an attached file, from the offset asked for.</summary>
    public DmFileDataPayload DmFile(Account me, Body q)
    {
        var file = Seen(me, q.Str("WithUsername")).Select(m => m.File).FirstOrDefault(f => f?.Id == q.Str("Id"));
        if (file is null) return new DmFileDataPayload { Missing = true };

        var offset = (int)Math.Clamp(q.Long("Offset"), 0, file.Data.Length);
        var count = Math.Min(FileChunkBytes, file.Data.Length - offset);
        return new DmFileDataPayload { Data = Convert.ToBase64String(file.Data, offset, count), Size = file.Data.Length };
    }

    /// <summary>Copies a message - a direct one, or one in a server's channel - into a conversation
    /// or into a server's channel: its text and picture (a file goes to people only), and whose it was.</summary>
    public Outcome Forward(Account me, Body q)
    {
        string text, authorId;
        StoredPicture? picture;
        StoredFile? file = null;
        if (q.Str("FromServerId") is { Length: > 0 } fromServer)
        {
            if (_servers.GetValueOrDefault(fromServer)?.Original(me.Id, q.Str("FromChannel"), q.Long("FromSeq")) is not { } original)
                return No("That message isn't there any more.");
            (text, picture, authorId) = original;
        }
        else
        {
            var (_, dm) = Find(me, q.Str("FromDmWith"), q.Str("FromDmId"));
            if (dm is null) return No("That message isn't there any more.");
            (text, picture, file, authorId) = (dm.Text, dm.Picture, dm.File, dm.FromUserId);
        }

        picture = picture is null ? null : picture with { Id = NewId() };
        if (q.Str("ToServerId") is { Length: > 0 } toServer)
        {
            var server = _servers.GetValueOrDefault(toServer);
            var channel = server?.PostableBy(me.Id).FirstOrDefault(c => string.Equals(c, q.Str("ToChannel"), StringComparison.OrdinalIgnoreCase));
            if (server is null || channel is null) return No("You can't write in that channel.");
            if (file is not null) return No("A file can only be forwarded to a person.");
            server.Post(server.Admit(me), channel, text, picture, null);
            return Ok($"Forwarded to #{channel}.");
        }

        var them = ByName(q.Str("ToUsername"));
        if (them is null || them == me) return No("There's no one like that to forward to.");
        if (Refused(me, them) is { } refused) return No(refused);

        var copy = new Dm
        {
            FromUserId = me.Id,
            Text = text,
            Forwarded = "Forwarded from @" + (ById(authorId)?.Username ?? "someone"),
            Picture = picture,
            File = file is null ? null : file with { Id = NewId() },
        };
        var conversation = Conversation(me, them);
        conversation.Messages.Add(copy);
        conversation.ReadAt[me.Id] = copy.SentAtUtc;
        return Ok($"Forwarded to {them.DisplayName}.");
    }
}
